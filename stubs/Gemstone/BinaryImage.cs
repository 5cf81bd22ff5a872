// Stand-in for the Gemstone parsing library: the binary image contract that the ION value types
// implement and the helpers that the cache and journals call. See README.md.
namespace Gemstone.IO.Parsing;

/// <summary>
/// A value that can be written to and read back from a binary image.
/// </summary>
public interface ISupportBinaryImage
{
    /// <summary>
    /// Gets the length of the binary image in bytes.
    /// </summary>
    int BinaryLength { get; }

    /// <summary>
    /// Reads the value from <paramref name="buffer"/> and gives the number of bytes read.
    /// </summary>
    int ParseBinaryImage(byte[] buffer, int startIndex, int length);

    /// <summary>
    /// Writes the value into <paramref name="buffer"/> and gives the number of bytes written.
    /// </summary>
    int GenerateBinaryImage(byte[] buffer, int startIndex);
}

/// <summary>
/// Helpers over <see cref="ISupportBinaryImage"/>.
/// </summary>
public static class BinaryImageExtensions
{
    public static byte[] BinaryImage(this ISupportBinaryImage value)
    {
        byte[] buffer = new byte[value.BinaryLength];
        value.GenerateBinaryImage(buffer, 0);
        return buffer;
    }

    public static void CopyBinaryImageToStream(this ISupportBinaryImage value, Stream stream) =>
        stream.Write(value.BinaryImage());
}
