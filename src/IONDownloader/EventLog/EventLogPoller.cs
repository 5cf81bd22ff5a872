/*
 * Connects to an ION meter over TCP, finds an event log module that answers position and rollover
 * reads, and streams its event records into a text file that is then moved into the destination
 * folder. PollAsync waits for the connection through a TaskCompletionSource fed by the master
 * station's events. It then bounds the download window by the meter's clock minus ten seconds, or
 * by the configured end if that is earlier. GetEventLogReaderAsync walks the event log module
 * manager's modules and wraps the first valid one in a cache-backed reader. When a start time is
 * set, a background task reports seek progress until the first record arrives.
 */
using Gemstone.Communication;
using Gemstone.IO;
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONClasses;
using Gemstone.StringExtensions;
using Gemstone.Threading;
using openMIC.SharedAssets;

namespace IONDownloader.EventLog;

public class EventLogPoller
{
    private PollingOptions Options;
    
    public EventLogPoller(PollingOptions PollingOptions)
    {
        Options = PollingOptions;
    }

    /// <summary>
    /// Throws when the option is unset, but it is only read after the download loop, so a missing
    /// folder surfaces once all records have already been read.
    /// </summary>
    private string DestinationFolder => Options.DestinationFolder ?? throw new ArgumentNullException("DestinationFolder");

    /// <summary>
    /// Read inside GetEventLogReaderAsync once a valid log is found, so an unset cache folder
    /// throws before any record is read.
    /// </summary>
    private string CacheFolder => Options.CacheFolder ?? throw new ArgumentNullException("CacheFolder");

    
    public async Task PollAsync()
    {
        using IONMasterStation masterStation = new()
        {
            ConnectionString = Options.IONConnectionString,
            Protocol = TransportProtocol.Tcp,
            ResponseFrameTimeout = Options.EventLogPollerTimeout,
            MaxRetries = Options.EventLogPollerMaxRetries
        };
        
        TaskCompletionSource<object> connected = TaskCompletionSourceFactory.CreateNew<object>();
        // TrySetResult, so a connection established again, or after a failure, does not throw.
        masterStation.ConnectionEstablished += (_, _) => connected.TrySetResult(null);
        // Before the connection is up, an exception fails the connection wait so the try below
        // rethrows it; afterwards it is only logged.
        masterStation.ProcessException += async (_, args) =>
        {
            Exception ex = args.Argument;

            if (connected.Task.IsCompleted)
            {
                string message = Options.LogFullStackTrace ? ex.ToString() : ex.Message;
                await Program.LogAsync($"ERROR: Exception raised by master station: {message}", log: true, logConsole: true);
                return;
            }

            connected.TrySetException(ex);
        };

        try
        {
            masterStation.Connect();
            await connected.Task;
        }
        catch (Exception ex)
        {
            // In test-connection mode a failure is logged and the method returns normally;
            // otherwise the exception propagates to the caller.
            LogFunctions.LogConnectionFailure(ex.Message);
            if (Options.TestConnection)
                return;
            throw;
        }

        LogFunctions.LogConnectionSuccess($"Connected to ION meter \"{Options.DeviceAcronym}\"");
        if (Options.TestConnection)
            return;
        
        DateTime currentTime = await masterStation.QueryCurrentTimeAsync();
        // Example: a meter clock of 12:00:10 gives a target of 12:00:00, and a DownloadBefore of
        // 11:00:00 would lower it to 11:00:00.
        DateTime pollingTarget = currentTime - TimeSpan.FromSeconds(10.0D);
        
        if (Options.DownloadBefore < pollingTarget)
            pollingTarget = Options.DownloadBefore;
        
        // An empty or inverted window, such as DownloadAfter equal to the target, is logged and
        // nothing is read from the log.
        if (Options.DownloadAfter >= pollingTarget)
        {
            string start = Options.DownloadAfter.ToString("yyyy-MM-dd HH:mm:ss");
            string end = pollingTarget.ToString("yyyy-MM-dd HH:mm:ss");
            await Program.LogAsync($"Cannot download data between {start} and {end}).", log: true, logConsole: true);
            return;
        }
        
        await Program.LogAsync("Identifying event log reader on the device...", logConsole: true);
        
        
        IONEventLogReader? eventLogReader = await GetEventLogReaderAsync(masterStation);

        if (eventLogReader == null)
        {
            await Program.LogAsync("No valid event log reader found on the device.", log: true, logConsole: true);
            return;
        }

        // DateTime.MinValue means no start time, so the whole log is read; otherwise the reader
        // seeks to DownloadAfter.
        IAsyncEnumerable<IONEventLogReader.EventLogRecord> GetEventLogRecordEnumerable()
        {
            if (Options.DownloadAfter > DateTime.MinValue)
                return eventLogReader.ReadFromAsync((IONTime)Options.DownloadAfter);

            return eventLogReader.ReadAllAsync();
        }
        
        // Logs the running download count every 2.5 seconds until readStartedPromise completes,
        // then logs one final total.
        async Task ReportProgressPeriodically(TaskCompletionSource<object> readStartedPromise)
        {
            string prefix = "[EventLog]";
            TimeSpan interval = TimeSpan.FromSeconds(2.5);

            if (Options.DownloadAfter > DateTime.MinValue)
                prefix += $" (Seek {Options.DownloadAfter:yyyy-MM-dd})";

            // The first wait lets a seek that finishes within one interval complete without any
            // progress line.
            await Task.WhenAny(readStartedPromise.Task, Task.Delay(interval));

            while (!readStartedPromise.Task.IsCompleted)
            {
                int count = eventLogReader.EventLogsDownloaded;
                await Program.LogAsync($"{prefix} Downloaded {count:N0} waveforms so far...", logConsole: true);
                await Task.WhenAny(readStartedPromise.Task, Task.Delay(interval));
            }
            
            int total = eventLogReader.EventLogsDownloaded;
            await Program.LogAsync($"{prefix} Total waveforms downloaded: {total:N0}", logConsole: true);
        }
        
        // Completed by the first record received, or once the read ends without one, which ends
        // the seek progress reports.
        TaskCompletionSource<object> readStartedPromise = TaskCompletionSourceFactory.CreateNew<object>();
        // Stays completed when no start time is set, so awaiting it later returns at once.
        Task pingTask = Task.CompletedTask;
        
        if (Options.DownloadAfter > DateTime.MinValue)
        {
            await Program.LogAsync("Locating the starting point of the query...", logConsole: true);
            pingTask = Task.Run(() => ReportProgressPeriodically(readStartedPromise));
        }
        
        // Records go to a temp file first, so the destination file only appears after the read has
        // finished.
        string tempPath = Path.GetTempFileName();
        try
        {
            string fileName = Options.EventLogFileNamingExpression.Interpolate(new { NowUtc = DateTime.UtcNow });
            int eventLogCount = 0;

            using (StreamWriter fileWriter = File.CreateText(tempPath))
            {
                await foreach (IONEventLogReader.EventLogRecord eventLogRecord in GetEventLogRecordEnumerable())
                {
                    // Succeeds only for the first record; awaiting pingTask lets the progress
                    // total print before the reading message.
                    if (readStartedPromise.TrySetResult(null))
                    {
                        await pingTask;
                        await Program.LogAsync("Reading event logs from the device...", logConsole: true);
                    }
                    
                    // The loop stops at the first record past the target, so any later record is
                    // not written even if a following one is older.
                    if (eventLogRecord.Timestamp > pollingTarget)
                        break;

                    await fileWriter.WriteLineAsync(ToString(eventLogRecord));
                    eventLogCount++;
                }
            }
                        
            // Create the destination folder if it does not already exist.
            string destinationFolder = DestinationFolder;
            Directory.CreateDirectory(destinationFolder);
            
            // Move the EventLog into the destination folder.
            string destinationPath = Path.Combine(destinationFolder, fileName);
            // Overwrite replaces an existing file of the same name, for example when the naming
            // expression yields the same name twice.
            File.Move(tempPath, destinationPath, overwrite: true);
            LogFunctions.LogDownloadedFile(destinationPath);
            await Program.LogAsync($"[EventLog] {eventLogCount:N0} event logs written to {fileName}", logConsole: true);
        }
        finally
        {
            // Ends the seek progress reports when no record arrived or the read threw.
            if (readStartedPromise.TrySetResult(null))
                await pingTask;

            // After a successful move the temp path no longer exists, and File.Delete does not
            // throw for a missing file.
            File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Produces "[dd-MM-yyyy HH:mm.ss.fff] effect caused by cause", with "Unknown" standing in for
    /// a missing cause or effect.
    /// </summary>
    private static string ToString(IONEventLogReader.EventLogRecord record)
    {
        string start = record.Timestamp.ToDateTime().ToString("dd-MM-yyyy HH:mm.ss.fff");
        string cause = record.EventLog.CauseValue.ToNonNullString("Unknown");
        string effect = record.EventLog.EffectValue.ToNonNullString("Unknown");
        return $"[{start}] {effect} caused by {cause}";
    }

    /// <summary>
    /// Returns null when the meter has no event log module manager or no module passes
    /// IsEventLogValidAsync. Only the first output handle of each module is checked. The cache is
    /// pruned before the reader is returned.
    /// </summary>
    private async Task<IONEventLogReader?> GetEventLogReaderAsync(IONMasterStation masterStation)
    {
        if (!masterStation.TryGetManagerClass(IONClassType.IONEventLogModuleManager, out IONManagerClass? manager))
            return null;

        foreach (IONModuleClass module in await manager.GetModuleClassesAsync())
        {
            IONUIntArray outputHandles = await module.ReadOutputHandlesAsync();
            IONEventLogClass eventLog = masterStation.GetRegisterClass<IONEventLogClass>(outputHandles[0]);
            
            if (await IsEventLogValidAsync(eventLog))
            {
                IONLogCache cache = new IONLogCache(CacheFolder, "EventLogModule");
                IONLogReader eventLogReader = new IONLogReader(eventLog, cache);
                await eventLogReader.PruneCacheAsync();
                return new IONEventLogReader(eventLogReader);
            }
        }

        return null;
    }

    /// <summary>
    /// An IONApplicationLayerException from either read marks the log as unusable; any other
    /// exception propagates.
    /// </summary>
    internal static async ValueTask<bool> IsEventLogValidAsync(IONEventLogClass eventLog)
    {
        try
        {
            await eventLog.ReadPositionAsync();
            await eventLog.ReadRolloverAsync();
            return true;
        }
        catch (IONApplicationLayerException)
        {
            return false;
        }
    }
}
