/*
 * Polls an ION meter over TCP for waveform log records and joins batches that line up in time and
 * sampling rate into events. Each event is written as a PQDIF file in the destination folder.
 * PollAsync connects and uses the meter's clock to set the end of the time window. It then builds
 * one reader per usable waveform module, replays any unfinished checkpoint journal, and streams
 * record batches, flushing each stitched group through CreatePQDIFRecordAsync. With checkpoint
 * updates on, the new log positions are journaled in the cache folder before they are applied to
 * the readers. If that update is interrupted, CompleteCacheTransactionAsync finishes it on the
 * next run.
 */
using System.Text;
using Gemstone.Communication;
using Gemstone.IO.Parsing;
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONClasses;
using Gemstone.IONProtocol.IONMasterStationExtensions;
using Gemstone.IONProtocol.IONStructureTypes;
using Gemstone.PQDIF.Logical;
using Gemstone.StringExtensions;
using Gemstone.Threading;
using openMIC.SharedAssets;

namespace IONDownloader.Events;

using WaveformRecord = IONWaveformReader.WaveformRecord;

/// <summary>
/// This class handles a polling operation for ION event data.
/// </summary>
public class EventPoller
{
    /// <summary>
    /// Name of the journal inside the cache folder. RunCacheTransactionAsync creates it, and
    /// CompleteCacheTransactionAsync replays and deletes it.
    /// </summary>
    private const string JournalFileName = "event-journal.bin";

    private PollingOptions options;

    /// <summary>
    /// Creates a new <see cref="EventPoller"/>.
    /// </summary>
    /// <param name="PollingOptions">The options used to configure the polling operation.</param>
    public EventPoller(PollingOptions PollingOptions)
    {
        options = PollingOptions;
    }

    #region [ Properties ]

    /// <summary>
    /// These throw only when read, so a missing acronym or folder fails at the first step that
    /// needs it rather than in the constructor.
    /// </summary>
    private string DeviceAcronym => options.DeviceAcronym ?? throw new ArgumentNullException(nameof(options.DeviceAcronym));
    private string DestinationFolder => options.DestinationFolder ?? throw new ArgumentNullException(nameof(options.DestinationFolder));
    private string CacheFolder => options.CacheFolder ?? throw new ArgumentNullException(nameof(options.CacheFolder));

    #endregion

    /// <summary>
    /// Performs a polling operation.
    /// </summary>
    /// <returns>A <see cref="Task"/> that represents the polling operation.</returns>
    public async Task PollAsync()
    {
        IONMasterStation masterStation = new()
        {
            ConnectionString = options.IONConnectionString,
            Protocol = TransportProtocol.Tcp,
            ResponseFrameTimeout = options.EventPollerTimeout,
            MaxRetries = options.EventPollerMaxRetries
        };

        // Completed by ConnectionEstablished, or faulted by the first exception raised before
        // that. Awaiting it turns an asynchronous connection failure into an exception inside
        // PollAsync.
        TaskCompletionSource<object?> connected = TaskCompletionSourceFactory.CreateNew<object?>();

        masterStation.ConnectionEstablished += (_, _) =>
        {
            connected.TrySetResult(null);
        };

        // Once the connection task has completed, exceptions are only logged and polling goes on.
        // Before that, they fail the connection await instead.
        masterStation.ProcessException += async (_, args) =>
        {
            Exception ex = args.Argument;

            if (connected.Task.IsCompleted)
            {
                string message = options.LogFullStackTrace ? ex.ToString() : ex.Message;
                await Program.LogAsync($"ERROR: Exception raised by master station: {message}", useLocalTime: true);
            }
            else
            {
                // TrySetException, since the connection may complete between the check and here.
                connected.TrySetException(ex);
            }
        };

        // Set once, by the first batch from the reader, by the end of the read, or in the finally
        // block after a throw; the seek progress task stops reporting when it is set. pingTask
        // starts completed, so awaiting it is harmless when no progress task was started.
        TaskCompletionSource<object?> readStartedPromise = TaskCompletionSourceFactory.CreateNew<object?>();
        Task pingTask = Task.CompletedTask;

        try
        {
            try
            {
                masterStation.Connect();
                await connected.Task;
            }
            catch (Exception ex)
            {
                LogFunctions.LogConnectionFailure(ex.Message);
                
                // In test mode the failure has already been logged, so the method returns instead
                // of rethrowing.
                if (options.TestConnection)
                    return;

                throw;
            }

            LogFunctions.LogConnectionSuccess($"Connected to ION meter \"{options.DeviceAcronym}\"");

            if (options.TestConnection)
                return;

            DateTime ionTime = await masterStation.QueryCurrentTimeAsync();
            // The window ends ten seconds before the meter's own clock, or at DownloadBefore if
            // that is earlier. For example, meter time 12:00:00 with DownloadBefore 13:00:00 gives
            // 11:59:50, while DownloadBefore 11:00:00 gives 11:00:00.
            DateTime pollingTarget = ionTime - TimeSpan.FromSeconds(10);

            if (options.DownloadBefore < pollingTarget)
                pollingTarget = options.DownloadBefore;

            // An empty or inverted window means there is nothing to read, so the method logs the
            // range and returns.
            if (options.DownloadAfter >= pollingTarget)
            {
                string startTime = options.DownloadAfter.ToString("yyyy-MM-dd HH:mm:ss");
                string endTime = pollingTarget.ToString("yyyy-MM-dd HH:mm:ss");
                await Program.LogAsync($"Cannot download data between {startTime} and {endTime}).", useLocalTime: true);
                return;
            }

            await Program.LogAsync("Identifying waveform readers on the device...");
            // Passed to every channel inserted by the data source builder below.
            bool isYMeter = await IsYMeterAsync(masterStation);
            IAsyncEnumerable<IONWaveformReader> waveformReaders = GetWaveformReadersAsync(masterStation);
            List<IONWaveformReader> readerList = await waveformReaders.ToListAsync();
            WaveformReaderCollection waveformReaderCollection = new(readerList);

            // Must run before any reading, so that an interrupted checkpoint update is applied
            // first and the readers start from the positions recorded with the last written file.
            await CompleteCacheTransactionAsync(readerList);

            // We're constructing the observation record within the writing loop so that we don't create the observation
            // before it is known that there are waveforms to write within the window --- otherwise, we'd have to delete
            // the observation in situations where there are no waveforms in the window, which is awkward.
            Lazy<DataSourceRecord> dataSourceFactory = new(() =>
            {
                DataSourceBuilder dataSourceBuilder = new(DeviceAcronym);

                foreach (IONWaveformReader waveformReader in readerList)
                    dataSourceBuilder.InsertWaveformChannel(waveformReader.InputName, waveformReader.InputLabel, isYMeter);

                return dataSourceBuilder.DataSource;
            });

            const string seekMessage = "Locating the starting point of the query...";

            // Progress is reported only when seeking to DownloadAfter without a checkpoint. The
            // task sums WaveformsDownloaded across all readers every 2.5 seconds until the first
            // batch arrives or the read ends.
            if (!options.StartFromCheckpoint && options.DownloadAfter > DateTime.MinValue)
            {
                await Program.LogAsync(seekMessage);
                pingTask = Task.Run(async () =>
                {
                    string prefix = "[Event]";
                    TimeSpan delay = TimeSpan.FromSeconds(2.5);

                    if (!options.StartFromCheckpoint && options.DownloadAfter > DateTime.MinValue)
                        prefix += $" (Seek {options.DownloadAfter:yyyy-MM-dd})";

                    // The first report waits up to 2.5 seconds. If reading starts sooner, the loop
                    // is skipped and only the total is logged.
                    await Task.WhenAny(readStartedPromise.Task, Task.Delay(delay));

                    while (!readStartedPromise.Task.IsCompleted)
                    {
                        int waveformsDownloaded = readerList.Sum(reader => reader.WaveformsDownloaded);
                        await Program.LogAsync($"{prefix} Downloaded {waveformsDownloaded:N0} waveforms so far...");

                        await Task.WhenAny(readStartedPromise.Task, Task.Delay(delay));
                    }

                    int totalDownloaded = readerList.Sum(reader => reader.WaveformsDownloaded);
                    await Program.LogAsync($"{prefix} Total waveforms downloaded: {totalDownloaded:N0}");
                });
            }

            List<WaveformRecord[]> stitchedRecords = new();

            IAsyncEnumerable<WaveformRecord[]> waveformRecords;

            // Selects the starting point: the stored checkpoints if requested, else a seek to
            // DownloadAfter, else the whole log.
            if (options.StartFromCheckpoint)
                waveformRecords = waveformReaderCollection.ReadFromCheckpointAsync();
            else if (options.DownloadAfter > DateTime.MinValue)
                waveformRecords = waveformReaderCollection.ReadFromAsync(options.DownloadAfter);
            else
                waveformRecords = waveformReaderCollection.ReadAllAsync();

            await foreach (WaveformRecord[] records in waveformRecords)
            {
                // TrySetResult returns true only the first time. The progress task is therefore
                // stopped and awaited once, and its final total is logged before the reading
                // message.
                if (readStartedPromise.TrySetResult(null))
                {
                    await pingTask;
                    await Program.LogAsync("Reading waveforms from the device...");
                }

                // Empty batches neither extend nor close the pending group.
                if (records.Length == 0)
                    continue;

                // Break on the first record that occurs after our time window
                if (records[0].Waveform.TimeOfFirstPoint > pollingTarget)
                {
                    // If the pending group would continue into this out-of-window batch, it is
                    // discarded rather than written. An event that runs past the target is
                    // therefore not written in part.
                    if (stitchedRecords.Count > 0 && CanBeStitched(stitchedRecords[^1], records))
                        stitchedRecords.Clear();

                    break;
                }

                // A batch that does not continue the pending group closes it. The group is
                // flattened in batch order and written, and this batch starts a new group.
                // Otherwise the batch is simply appended.
                if (stitchedRecords.Count > 0 && !CanBeStitched(stitchedRecords[^1], records))
                {
                    List<WaveformRecord> list = stitchedRecords
                        .SelectMany(arr => arr)
                        .ToList();
            
                    // Groups whose first waveform precedes DownloadAfter are dropped, so an event
                    // that started before the window is never written.
                    if (list[0].Waveform.TimeOfFirstPoint >= options.DownloadAfter)
                        await CreatePQDIFRecordAsync(dataSourceFactory.Value, list);

                    stitchedRecords.Clear();
                    stitchedRecords.Add(records);
                }
                else
                {
                    stitchedRecords.Add(records);
                }
            }

            // If the flag is still unset after the loop, the reader produced no batches at all.
            if (readStartedPromise.TrySetResult(null))
            {
                await pingTask;
                await Program.LogAsync("No waveforms found.");
                return;
            }

            // Flushes the last group, which ended because the data ran out rather than because the
            // window ended.
            if (stitchedRecords.Count > 0)
            {
                List<WaveformRecord> list = stitchedRecords
                    .SelectMany(arr => arr)
                    .ToList();
                
                // The same DownloadAfter check as inside the loop.
                if (list[0].Waveform.TimeOfFirstPoint >= options.DownloadAfter)
                    await CreatePQDIFRecordAsync(dataSourceFactory.Value, list);
            }
        }
        finally
        {
            // Ends the seek progress reports when the read threw before the first set.
            if (readStartedPromise.TrySetResult(null))
                await pingTask;

            // Runs on every path, including test-mode returns and exceptions.
            masterStation.Dispose();
        }
    }

    /// <summary>
    /// Groups the waveforms by input label into one observation. It returns without writing a file
    /// or moving checkpoints when the observation has no channel instances.
    /// </summary>
    private async Task CreatePQDIFRecordAsync(DataSourceRecord dataSource, List<WaveformRecord> stitchedWaveforms)
    {
        ObservationBuilder observationBuilder = new(dataSource);

        foreach (IGrouping<string, WaveformRecord> inputGrouping in stitchedWaveforms.GroupBy(record => record.InputLabel))
        {
            IEnumerable<IONWaveform> waveforms = inputGrouping.Select(record => record.Waveform);
            observationBuilder.InsertWaveforms(inputGrouping.Key, waveforms);
        }

        ObservationRecord observation = observationBuilder.Observation;

        if (!observation.ChannelInstances.Any())
            return;

        {
            // Writing to a temporary file and moving it means the destination only ever receives a
            // complete file. File.Delete does nothing once the move has succeeded, and it removes
            // the partial file if the write or move threw.
            string tempPath = Path.GetTempFileName();
            
            try
            {
                // The file name comes from the naming expression and the observation's StartTime.
                // An existing file with the same name is overwritten by the move.
                string fileName = options.EventFileNamingExpression.Interpolate(new { observation.StartTime });
                
                await using (LogicalWriter writer = new(tempPath))
                {
                    // Create the container record that tells us what compression will be used.
                    // If you write your data without a container record, you can read your data
                    // from the resulting file, but the file will have no compression, and you
                    // won't be able to write other data to it without running the risk of
                    // corrupting it.
                    ContainerRecord containerRecord = ContainerRecord.CreateContainerRecord();
                    containerRecord.FileName = fileName;
                    containerRecord.CompressionStyle = Gemstone.PQDIF.Physical.CompressionStyle.RecordLevel;
                    containerRecord.CompressionAlgorithm = Gemstone.PQDIF.Physical.CompressionAlgorithm.Zlib;
                    await writer.WriteAsync(containerRecord);

                    await writer.WriteAsync(observation, writeChildRecords: true);
                }

                string destinationFolder = DestinationFolder;
                Directory.CreateDirectory(destinationFolder);
                string filePath = Path.Combine(destinationFolder, fileName);
                File.Move(tempPath, filePath, overwrite: true);

                LogFunctions.LogDownloadedFile(filePath);
                await Program.LogAsync($"[Event] {stitchedWaveforms.Count:N0} waveforms written to {fileName}");
            }
            finally
            {
                File.Delete(tempPath);
            }
        }

        // Checkpoints move only after the file is in place. A failure while writing therefore
        // leaves the readers where they were, and the event is read again on the next run.
        if (options.UpdateCheckpoint)
        {
            // GroupBy keeps input order, so Last picks each source's latest record in this event.
            List<WaveformRecord> checkpointRecords = stitchedWaveforms
                .GroupBy(waveform => waveform.Source)
                .Select(grouping => grouping.Last())
                .ToList();

            await RunCacheTransactionAsync(checkpointRecords);
        }
    }

    /// <summary>
    /// Yields one reader per waveform module. The module's first input handle supplies the channel
    /// name and label, and its first output handle is the waveform log. Modules whose log fails the
    /// probe below are skipped. Each reader's cache is keyed by the module label, with characters
    /// that are invalid in file names replaced by underscores.
    /// </summary>
    private async IAsyncEnumerable<IONWaveformReader> GetWaveformReadersAsync(IONMasterStation masterStation)
    {
        if (!masterStation.TryGetManagerClass(IONClassType.Waveform, out IONManagerClass? manager))
            yield break;
        
        IONModuleClass[] waveformModules = await manager.GetModuleClassesAsync();

        foreach (IONModuleClass waveformModule in waveformModules)
        {
            string moduleLabel = await waveformModule.ReadLabelAsync();

            // Get the input handles to be able to read
            // the name and label of the register class
            IONUIntArray inputHandles = await waveformModule.ReadInputHandlesAsync();
            IONNumericArrayClass manualInput = masterStation.GetRegisterClass<IONNumericArrayClass>(inputHandles.First());
            string inputName = await manualInput.ReadNameAsync();
            string inputLabel = await manualInput.ReadLabelAsync();
                
            // Get the output handles to be able to
            // access the waveform log class
            IONUIntArray outputHandles = await waveformModule.ReadOutputHandlesAsync();
            IONLogClass waveformLog = masterStation.GetRegisterClass<IONLogClass>(outputHandles.First());

            if (!await IsWaveformLogValidAsync(waveformLog))
                continue;

            string safeModuleLabel = moduleLabel.ReplaceInvalidFileNameCharacters('_');
            IONLogCache cache = new(CacheFolder, safeModuleLabel);
            IONLogReader logReader = new(waveformLog, cache);
            await logReader.PruneCacheAsync();

            yield return new IONWaveformReader(inputName, inputLabel, logReader);
        }
    }

    /// <summary>
    /// Probes the log's position and rollover registers. An ION application-layer error marks the
    /// log as unusable, while any other exception propagates to the caller.
    /// </summary>
    private static async ValueTask<bool> IsWaveformLogValidAsync(IONLogClass waveformLog)
    {
        try
        {
            await waveformLog.ReadPositionAsync();
            await waveformLog.ReadRolloverAsync();
            return true;
        }
        catch (IONApplicationLayerException)
        {
            return false;
        }
    }

    /// <summary>
    /// Two batches stitch only if they have the same length and the same sources in the same order.
    /// Timing is then checked on the first pair of waveforms only.
    /// </summary>
    private bool CanBeStitched(WaveformRecord[] previousRecords, WaveformRecord[] nextRecords)
    {
        if (previousRecords.Length == 0 || nextRecords.Length == 0)
            return false;

        if (previousRecords.Length != nextRecords.Length)
            return false;

        if (!previousRecords.Zip(nextRecords, (prev, next) => prev.Source == next.Source).All(b => b))
            return false;

        return CanBeStitched(previousRecords[0].Waveform, nextRecords[0].Waveform);
    }

    /// <summary>
    /// The next waveform must start no later than the previous start plus its span plus
    /// WaveformStitchingThreshold sample periods. The frequencies must also differ by less than
    /// WaveformStitchingSamplingTolerance. For example, with 1001 samples at 1000 Hz the span is 1
    /// s, and a threshold of 2 allows 0.002 s. A next start 1.001 s later gives a mismatch of 0.001
    /// s, so the batches stitch. Any overlap gives a negative mismatch, which always passes.
    /// </summary>
    private bool CanBeStitched(IONWaveform previousWaveform, IONWaveform nextWaveform)
    {
        static double AsDouble(IConvertible convertible) => Convert.ToDouble(convertible);

        double previousFrequency = AsDouble(previousWaveform.SamplingFrequency);
        double nextFrequency = AsDouble(nextWaveform.SamplingFrequency);

        if (Math.Abs(previousFrequency - nextFrequency) >= options.WaveformStitchingSamplingTolerance)
            return false;

        // Without sample points the span cannot be computed, so the batches are never stitched.
        if (previousWaveform.SamplePoints is null)
            return false;

        int sampleCount = previousWaveform.SamplePoints.Length;
        double previousWaveformDuration = (sampleCount - 1) / previousFrequency;
        long durationInTicks = (long)Math.Round(previousWaveformDuration * TimeSpan.TicksPerSecond);
        DateTime expectedTimeOfFirstPoint = previousWaveform.TimeOfFirstPoint.ToDateTime().AddTicks(durationInTicks);
        TimeSpan timestampMismatch = nextWaveform.TimeOfFirstPoint - expectedTimeOfFirstPoint;
        return timestampMismatch.TotalSeconds <= options.WaveformStitchingThreshold / previousFrequency;
    }

    private async Task RunCacheTransactionAsync(List<WaveformRecord> checkpointRecords)
    {
        string journalPath = Path.Combine(CacheFolder, JournalFileName);

        // Labels and positions alternate in the list. Two records give four entries: label0,
        // position0, label1, position1.
        IONList list = new(length: checkpointRecords.Count * 2);

        for (int i = 0; i < checkpointRecords.Count; i++)
        {
            WaveformRecord record = checkpointRecords[i];
            IONString label = (IONString)record.InputLabel;
            IONUInt checkpoint = record.LogPosition;

            list[i * 2] = label;
            list[i * 2 + 1] = checkpoint;
        }

        // Write journal to file
        IONDataStream dataStream = new()
        {
            KeyData = list
        };

        // The journal is written under a temporary name and then moved. A journal under the real
        // name is therefore always complete, and it stays there until every source checkpoint has
        // been updated.
        string tempPath = journalPath + '~';
        byte[] bytes = dataStream.BinaryImage();
        File.WriteAllBytes(tempPath, bytes);
        File.Move(tempPath, journalPath);

        foreach (WaveformRecord checkpointRecord in checkpointRecords)
            await checkpointRecord.Source.UpdateCheckpointAsync(checkpointRecord.LogPosition);

        // Deleted only after all updates succeed. An exception before this point leaves the
        // journal for CompleteCacheTransactionAsync to replay.
        File.Delete(journalPath);
    }

    // If the journal contains a transaction that did not complete, complete it on next run
    private async Task CompleteCacheTransactionAsync(List<IONWaveformReader> readerList)
    {
        // Rejects the journal if the parse does not consume every byte, if the list has an odd
        // length, or if any element has the wrong type. Each checkpoint is applied to every reader
        // with a matching input label, and labels with no reader are skipped. Any failure is
        // logged, and the journal is deleted either way, so a bad journal is never retried.
        string journalPath = Path.Combine(CacheFolder, JournalFileName);

        // If we don't have a journal file, we don't have a transaction to complete
        if (!File.Exists(journalPath))
            return;

        try
        {
            // Read the journal file
            byte[] journalBytes = File.ReadAllBytes(journalPath);

            IONDataStream dataStream = new()
            {
                DataStreamLength = (ushort)journalBytes.Length
            };

            int byteCount = dataStream.ParseBinaryImage(journalBytes, 0, journalBytes.Length);

            if (byteCount != journalBytes.Length)
                throw new Exception("Parsed byte count does not match journal size.");

            IONList ionList = dataStream.KeyDataList;

            if (ionList.Length % 2 != 0)
                throw new Exception("Detected odd number of elements in checkpoint list.");

            List<(string Label, IONUInt Checkpoint)> checkpointList = [];

            for (int i = 0; i < ionList.Length; i += 2)
            {
                IONString label = ionList[i] is IONString str
                    ? str
                    : throw new Exception($"Error parsing journal file: expected label, got {ionList[i].Type}");

                IONUInt checkpoint = ionList[i + 1] is IONUInt uInt
                    ? uInt
                    : throw new Exception($"Error parsing journal file: expected checkpoint, got {ionList[i + 1].Type}");

                checkpointList.Add((label, checkpoint));
            }
            
            ILookup<string, IONWaveformReader> readerLookup = readerList
                .ToLookup(reader => reader.InputLabel);

            foreach ((string label, IONUInt checkpoint) in checkpointList)
            {
                IEnumerable<IONWaveformReader> readers = readerLookup[label];

                if (!readers.Any())
                    continue;

                foreach (IONWaveformReader reader in readers)
                    await reader.UpdateCheckpointAsync(checkpoint);
            }
        }
        catch (Exception ex)
        {
            await Program.LogAsync(
                new StringBuilder()
                    .AppendLine("Failed to close transaction; deleting journal file.")
                    .Append(ex)
                    .ToString(),
                logException: true);
        }
        finally
        {
            File.Delete(journalPath);
        }
    }

    /// <summary>
    /// Returns the result for the first power module that has at least one setup handle. Its first
    /// setup handle is read as a string, and the result is true unless that string starts with
    /// "35S". With no power manager, or no module with setup handles, the method logs that the
    /// register was not found and returns false.
    /// </summary>
    private static async Task<bool> IsYMeterAsync(IONMasterStation masterStation)
    {
        if (masterStation.TryGetManagerClass(IONClassType.Power, out IONManagerClass? manager))
        {
            IONModuleClass[] powerModules = await manager.GetModuleClassesAsync();

            foreach (IONModuleClass powerModule in powerModules)
            {
                IONUIntArray setupHandles = await powerModule.ReadSetupHandlesAsync();

                if (setupHandles.Length >= 1)
                {
                    IONUInt voltsmodeHandle = setupHandles[0];
                    IONString voltsmodeRegister = await masterStation.GetRegisterClass<IONStringClass>(voltsmodeHandle).ReadValueAsync();

                    await Program.LogAsync($"VoltsMode Register: {voltsmodeRegister}");

                    return !voltsmodeRegister.ToString().StartsWith("35S");
                }
            }
        }

        await Program.LogAsync("VoltsMode Register not found!");

        return false;
    }
}
