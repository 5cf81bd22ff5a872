// Stand-in for the Gemstone ION protocol library: reads that the master station offers by handle.
// See README.md.
using Gemstone.IONProtocol.IONClasses;

namespace Gemstone.IONProtocol.IONMasterStationExtensions;

public static class MasterStationExtensions
{
    /// <summary>
    /// Reads the label of the register under <paramref name="handle"/>.
    /// </summary>
    public static Task<IONString> ReadLabelAsync(this IONMasterStation masterStation, ushort handle) =>
        masterStation.GetRegisterClass<IONRegisterClass>(handle).ReadLabelAsync();
}
