// Stand-in for the Gemstone PQDIF library: the compression settings of a container record. The
// readable stand-in writer only prints them. See README.md.
namespace Gemstone.PQDIF.Physical;

public enum CompressionStyle
{
    None,
    RecordLevel
}

public enum CompressionAlgorithm
{
    None,
    Zlib
}
