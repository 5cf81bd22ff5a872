/*
 * Adds a log read that returns an empty log array instead of failing when the device answers with
 * a range error, so callers can read a log without first checking whether it holds any values.
 */
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONClasses;
using Gemstone.IONProtocol.IONStructureTypes;

namespace IONDownloader;

/// <summary>
/// Defines extensions for the <see cref="IONLogClass"/>.
/// </summary>
public static class IONLogClassExtensions
{
    /// <summary>
    /// Safely reads log values within the specified <see cref="IONRange"/> from a valid <see cref="IONLogClass"/> instance, even when the specified range is empty.
    /// </summary>
    /// <param name="log">ION Log to read.</param>
    /// <param name="range">Range of log indices to read.</param>
    /// <returns>Log records for the specified range wrapped in a task that can be awaited to get results.</returns>
    public static async Task<IONLogArray> ReadValueSafeAsync(this IONLogClass log, IONRange range)
    {
        try
        {
            // Only a range error is caught here; every other application-layer or transport
            // exception still reaches the caller.
            return await log.ReadValueAsync(range);
        }
        catch (IONApplicationLayerException ex) when (ex.IONException.ExceptionCode == IONExceptionCode.RangeError)
        {
            // When no values are in a log, an input range error is thrown using the index for our "null" instance of an IONUInt.
            // This handles the exception, and provides an empty instance of an IONLogArray.
            return new IONLogArray(0);
        }
    }
}
