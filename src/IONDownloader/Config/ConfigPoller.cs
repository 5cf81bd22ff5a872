/*
 * Connects to an ION meter over TCP, collects the setup registers of each supported module class
 * on the device, and writes them as one text file to the destination folder. Connection success or
 * failure arrives through master-station events that complete a single TaskCompletionSource, which
 * PollAsync awaits. GetConfigReadersAsync yields one IONConfigReader for each listed manager class
 * the device has. Each reader is advanced until it finishes, and then their sections are written
 * to a temp file that is moved into place.
 */
using CommonDownloaderComponents;
using Gemstone.Communication;
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONClasses;
using Gemstone.StringExtensions;
using Gemstone.Threading;
using static openMIC.SharedAssets.LogFunctions;

namespace IONDownloader.Config;

public class ConfigPoller
{
    /// <summary>
    /// The order of this array sets the order of reader sections in the output file.
    /// </summary>
    private static IONClassType[] ConfigModules { get; } =
    [
        IONClassType.Default,
        IONClassType.Disturbance,
        IONClassType.Disturbance2,
        IONClassType.DisturbanceData,
        IONClassType.DisturbanceData2,
        IONClassType.Transient,
        IONClassType.Setpoint,
        IONClassType.Sag,
        IONClassType.Notification,
        IONClassType.Snapshot
    ];

    private PollingOptions PollingOptions { get; }
    /// <summary>
    /// Reading this property throws ArgumentNullException when the option is null, so a missing
    /// acronym fails at first use, not at construction.
    /// </summary>
    private string DeviceAcronym => PollingOptions.DeviceAcronym ?? throw new ArgumentNullException(nameof(DeviceAcronym));
    private string DestinationFolder => PollingOptions.DestinationFolder ?? throw new ArgumentNullException(nameof(DestinationFolder));

    public ConfigPoller(PollingOptions pollingOptions)
    {
        PollingOptions = pollingOptions;
    }

    public async Task PollAsync()
    {
        using IONMasterStation masterStation = new()
        {
            ConnectionString = PollingOptions.IONConnectionString,
            Protocol = TransportProtocol.Tcp,
            ResponseFrameTimeout = PollingOptions.ConfigPollerTimeout,
            MaxRetries = PollingOptions.ConfigPollerMaxRetries,
        };

        TaskCompletionSource<object> connected = TaskCompletionSourceFactory.CreateNew<object>();
        masterStation.ConnectionEstablished += (_, _) => connected.TrySetResult(null);

        // This handler serves two roles: before the connection completes, an exception fails the
        // connection task; after that, it is only logged.
        masterStation.ProcessException += async (_, args) =>
        {
            Exception exception = args.Argument;

            // Once the connection task has completed, exceptions are only logged. TrySetException,
            // since the connection may complete between the check and the set.
            if (connected.Task.IsCompleted)
            {
                string details = PollingOptions.LogFullStackTrace ? exception.ToString() : exception.Message;
                await Program.LogAsync($"ERROR: Exception raised by master station: {details}", true);
            }
            else
            {
                connected.TrySetException(exception);
            }
        };

        try
        {
            masterStation.Connect();
            // Completes when ConnectionEstablished fires, or rethrows the exception passed to
            // TrySetException by the handler above.
            await connected.Task;
        }
        catch (Exception exception) when (!PollingOptions.TestConnection)
        {
            LogConnectionFailure(exception.Message);
            throw; // Log error, then rethrow exception since we're not testing.
        }
        catch (Exception exception)
        {
            LogConnectionFailure(exception.Message);
            return; // Just log error
        }
        LogConnectionSuccess($"Connected to ION meter \"{DeviceAcronym}\"");
        
        await Program.LogAsync("Identifying module config readers on the device...");
        List<IONConfigReader> readerList = await GetConfigReadersAsync(masterStation).ToListAsync();
        // Readers start Pending, and the inner loop drives each one to Finished, so this body runs
        // once when there is at least one reader. With no readers, no file is written.
        while (readerList.Any(r => r.IsActive || r.IsPending))
        {
            await Program.LogAsync("Reading Config from the device...");

            foreach (IONConfigReader reader in readerList)
            {
                while (reader.IsActive || reader.IsPending)
                {
                    await reader.AdvanceAsync();
                }
            }

            // GetTempFileName creates an empty file, which File.CreateText then overwrites.
            string tempPath = Path.GetTempFileName();

            try
            {
                string fileName = PollingOptions.ConfigFileNamingExpression.Interpolate(new { NowUtc = DateTime.UtcNow });

                using (StreamWriter fileWriter = File.CreateText(tempPath))
                {
                    foreach (IONConfigReader reader in readerList)
                    {
                        // string.Join calls each section's ToString, giving a bracketed header
                        // followed by name=value lines. The newline appended here separates this
                        // reader's block from the next one.
                        await fileWriter.WriteAsync($"{string.Join(Environment.NewLine, reader.CompletedConfig)}{Environment.NewLine}");
                    }
                }

                string directory = DestinationFolder;
                Directory.CreateDirectory(directory);

                string filePath = Path.Combine(directory, fileName);
                // Overwrite is true, so a file with the same interpolated name is replaced.
                File.Move(tempPath, filePath, true);

                LogDownloadedFile(filePath);
                // A section's Length is its value count. For example, two readers with sections of
                // 3 and 5 values log "8 registers from 2 readers".
                await Program.LogAsync($"[Config] {readerList.Sum(reader => reader.CompletedConfig.Sum(section => section.Length)):N0} registers from {readerList.Count:N0} readers written to {fileName}");
            }
            finally
            {
                // After a successful move the temp path no longer exists, and File.Delete does not
                // throw for a missing file. It only removes the temp file when writing or moving
                // failed.
                File.Delete(tempPath);
            }
        }
    }

    private static async IAsyncEnumerable<IONConfigReader> GetConfigReadersAsync(IONMasterStation masterStation)
    {
        foreach (IONClassType moduleID in ConfigModules)
        {
            // Class types the device does not expose produce no reader.
            if (!masterStation.TryGetManagerClass(moduleID, out IONManagerClass? moduleManager))
                continue;

            string label = (string)await moduleManager.ReadLabelAsync();
            yield return new IONConfigReader(masterStation, moduleManager, label);
        }
    }
}
