using CommonDownloaderComponents;
using IONDownloader.Config;
using IONDownloader.EventLog;
using IONDownloader.Events;
using IONDownloader.Trends;
using Microsoft.Extensions.Configuration;

namespace IONDownloader;

/// <summary>
/// Downloads the config, event log, waveform events and trends of one ION meter.
/// </summary>
public static class Program
{
    private static InstrumentationLog? s_instrumentationLog;

    /// <summary>
    /// Binds <see cref="PollingOptions"/> from the command line and runs the pollers one after
    /// another; gives 0 when all ran and 1 when one threw.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        PollingOptions options = new();
        new ConfigurationBuilder().AddCommandLine(args).Build().Bind(options);

        try
        {
            Directory.CreateDirectory(options.DestinationFolder);

            if (options.EnableInstrumentationLog)
                s_instrumentationLog = new InstrumentationLog(options);

            await new ConfigPoller(options).PollAsync();

            if (options.DownloadEventData)
            {
                await new EventLogPoller(options).PollAsync();
                await new EventPoller(options).PollAsync();
            }

            if (options.DownloadTrendingData)
            {
                List<TrendChannelMapping> mappings = await TrendChannelMapping.ReadMappingsAsync(options.TrendChannelMappingFile).ToListAsync();
                Dictionary<uint, TrendChannelMapping> channelMap = mappings.Where(mapping => mapping.Handle is not null).ToDictionary(mapping => (uint)mapping.Handle!.Value);
                Dictionary<string, TrendChannelMapping> labelMap = mappings.SelectMany(mapping => mapping.Labels, (mapping, label) => (mapping, label)).ToDictionary(pair => pair.label, pair => pair.mapping);
                await new TrendPoller(channelMap, labelMap, options).PollAsync();
            }

            return 0;
        }
        catch (Exception ex)
        {
            await LogAsync(options.LogFullStackTrace ? ex.ToString() : ex.Message, logConsole: false, logException: true);
            return 1;
        }
        finally
        {
            if (s_instrumentationLog is not null)
                await s_instrumentationLog.DisposeAsync();

            s_instrumentationLog = null;
        }
    }

    /// <summary>
    /// Writes a message to the instrumentation log when one is open (<paramref name="log"/>), as a
    /// timestamped line to standard output (<paramref name="logConsole"/>) and to standard error
    /// (<paramref name="logException"/>); console lines carry local time when
    /// <paramref name="useLocalTime"/>, else UTC.
    /// </summary>
    public static async Task LogAsync(string message, bool log = true, bool logConsole = true, bool logException = false, bool useLocalTime = false)
    {
        string line = $"[{(useLocalTime ? DateTime.Now : DateTime.UtcNow):yyyy-MM-dd HH:mm:ss.fff}] {message}";

        if (logConsole)
            await Console.Out.WriteLineAsync(line);

        if (logException)
            await Console.Error.WriteLineAsync(line);

        if (log && s_instrumentationLog is not null)
            await s_instrumentationLog.WriteLineAsync(message);
    }

    /// <inheritdoc cref="LogAsync"/>
    public static void Log(string message, bool log = true, bool logConsole = true, bool logException = false, bool useLocalTime = false) =>
        LogAsync(message, log, logConsole, logException, useLocalTime).GetAwaiter().GetResult();
}
