// Stand-in for the Gemstone communication library: the transport choice that the pollers set on
// IONMasterStation. The meter stand-in reads an image file, so the value is only stored.
namespace Gemstone.Communication;

/// <summary>
/// Transport used to reach a device.
/// </summary>
public enum TransportProtocol
{
    Tcp
}
