/*
 * Creates one text log per device run in the polling destination folder, named from the local
 * start time to the second and the device acronym. It then appends messages that carry a local
 * timestamp with milliseconds unless the caller opts out, and disposing flushes and closes the
 * file once.
 */
namespace CommonDownloaderComponents;

internal sealed class InstrumentationLog : IAsyncDisposable
{
    public const string FileNameTemplate = "{0}-InstrumentationLog.txt";

    private readonly StreamWriter m_logFile;
    private bool m_disposed;

    public InstrumentationLog(IPollingOptions pollingOptions)
    {
        ArgumentNullException.ThrowIfNull(pollingOptions);

        string destinationFolder = pollingOptions.DestinationFolder ?? throw new NullReferenceException("DestinationFolder is undefined");

        string prefix = $"{DateTime.Now:yyyy-MM-dd_HH.mm.ss}_{pollingOptions.DeviceAcronym}";
        string fileName = string.Format(FileNameTemplate, prefix);
        string fileLogPath = Path.Combine(destinationFolder, fileName);

        // File.CreateText overwrites an existing file, so two logs for the same device started
        // within the same second share one name and the later one replaces the earlier.
        m_logFile = File.CreateText(fileLogPath);
    }

    public async ValueTask DisposeAsync()
    {
        if (m_disposed)
            return;

        try
        {
            await m_logFile.FlushAsync();
            await m_logFile.DisposeAsync();
        }
        finally
        {
            // This is set in finally so that a failed flush or close is not retried by a later
            // dispose.
            m_disposed = true;
        }
    }

    public Task WriteLineAsync(string message, bool includeDateTimePrefix = true) =>
        m_logFile.WriteLineAsync(PrefixDateTime(message, includeDateTimePrefix));

    public Task WriteAsync(string message, bool includeDateTimePrefix = true) =>
        m_logFile.WriteAsync(PrefixDateTime(message, includeDateTimePrefix));

    private static string PrefixDateTime(string message, bool includeDateTimePrefix)
    {
        if (!includeDateTimePrefix)
            return message;

        return $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}: {message}";
    }
}
