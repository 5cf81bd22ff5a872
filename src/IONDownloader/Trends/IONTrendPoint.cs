using Gemstone.IONProtocol;

namespace IONDownloader.Trends;

/// <summary>
/// One value that a data recorder logged for one of its inputs.
/// </summary>
public class IONTrendPoint(IONUInt inputHandle, IONTime timestamp, IONNumeric value)
{
    public IONUInt InputHandle { get; } = inputHandle;
    public IONTime Timestamp { get; } = timestamp;
    public IONNumeric Value { get; } = value;
}
