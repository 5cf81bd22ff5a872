/*
 * Downloads trend data from an ION meter over TCP and writes one compressed PQDIF file per
 * calendar day of records into the destination folder. PollAsync connects, reads the meter clock,
 * and builds a trend reader for each accessible data recorder module whose inputs map to known
 * channels. It then replays any checkpoint journal left by an interrupted run, streams record
 * batches, and cuts a file whenever the day changes. After each file is written,
 * RunCacheTransactionAsync can journal and apply new reader checkpoints, and
 * CompleteCacheTransactionAsync replays that journal on the next poll. The channel map is shared
 * state that gains entries during reader discovery as labels are resolved to input handles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Gemstone;
using Gemstone.IO.Parsing;
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONClasses;
using Gemstone.IONProtocol.IONMasterStationExtensions;
using Gemstone.IONProtocol.IONStructureTypes;
using Gemstone.PQDIF.Logical;
using Gemstone.PQDIF.Physical;
using Gemstone.StringExtensions;
using Gemstone.Threading;
using openMIC.SharedAssets;

namespace IONDownloader.Trends;

/// <summary>
/// ChannelMap is keyed by ION input handle and LabelMap by register label; LabelMap fills in
/// handles that ChannelMap lacks. The dictionary passed as ChannelMap is the same object this class
/// adds entries to.
/// </summary>
public class TrendPoller(Dictionary<uint, TrendChannelMapping> ChannelMap, Dictionary<string, TrendChannelMapping> LabelMap, PollingOptions PollingOptions)
{
    private readonly Dictionary<uint, TrendChannelMapping> m_channelMap = ChannelMap;
    private readonly Dictionary<string, TrendChannelMapping> m_labelMap = LabelMap;
    private readonly PollingOptions m_pollingOptions = PollingOptions;

    private const string JournalFileName = "trend-journal.bin";

    /// <summary>
    /// These properties check the option on each access, so a missing value only throws at the
    /// point where it is first needed.
    /// </summary>
    private string DeviceAcronym => m_pollingOptions.DeviceAcronym ?? throw new ArgumentNullException("DeviceAcronym");
    private string DestinationFolder => m_pollingOptions.DestinationFolder ?? throw new ArgumentNullException("DestinationFolder");
    private string CacheFolder => m_pollingOptions.CacheFolder ?? throw new ArgumentNullException("CacheFolder");

    public async Task PollAsync()
    {
        using IONMasterStation masterStation = new()
        {
            ConnectionString = m_pollingOptions.IONConnectionString!,
            Protocol = Gemstone.Communication.TransportProtocol.Tcp,
            ResponseFrameTimeout = m_pollingOptions.TrendPollerTimeout,
            MaxRetries = m_pollingOptions.TrendPollerMaxRetries
        };

        // Assigned before the handlers are subscribed; both local functions capture it to link the
        // connection events to the awaited connect.
        TaskCompletionSource<object?> connected;

        void ConnectionHandler(object? sender, EventArgs args)
        {
            connected.TrySetResult(null);
        }

        // Before the connection completes, an exception fails the pending connect so the await
        // below throws. Afterwards it is only logged, with or without the stack trace depending on
        // options.
        async void MasterStationException(object? sender, EventArgs<Exception> args)
        {
            Exception ex = args.Argument;

            if (connected.Task.IsCompleted)
            {
                string message = m_pollingOptions.LogFullStackTrace ? ex.ToString() : ex.Message;
                await Program.LogAsync($"ERROR: Exception raised by master station: {message}", true);
            }
            else
            {
                connected.TrySetException(ex);
            }
        }

        connected = new TaskCompletionSource<object?>();
        masterStation.ConnectionEstablished += ConnectionHandler;
        masterStation.ProcessException += MasterStationException;

        try
        {
            masterStation.Connect();
            // Completes on ConnectionEstablished or rethrows the exception passed to
            // TrySetException, which is logged as a connection failure and propagated.
            await connected.Task;
        }
        catch (Exception ex)
        {
            LogFunctions.LogConnectionFailure(ex.Message);
            throw;
        }

        LogFunctions.LogConnectionSuccess($"Connected to ION meter \"{m_pollingOptions.DeviceAcronym}\"");

        // The meter's own clock, not the local clock, anchors the download range.
        DateTime meterTime = await masterStation.QueryCurrentTimeAsync();
        // All readers are discovered before checkpoint recovery so the journal's labels can be
        // matched against them.
        List<IONTrendReader> readerList = await GetTrendReadersAsync(masterStation).ToListAsync();
        TrendReaderCollection trendReaders = new(readerList);

        // If there was a system crash while updating the cache,
        // runs the last interrupted cache transaction to completion.
        await CompleteCacheTransactionAsync(readerList);

        // Set the end of the download range to 10s ago to account for the current trend file,
        // which is always slightly behind the system time.
        DateTime pollingTarget = meterTime - TimeSpan.FromSeconds(10.0D);

        // The end of the range is the earlier of meter time minus 10 s and DownloadBefore. With a
        // meter time of 12:00:00 the target is 11:59:50, or 11:00:00 if DownloadBefore is
        // 11:00:00.
        if (m_pollingOptions.DownloadBefore < pollingTarget)
            pollingTarget = m_pollingOptions.DownloadBefore;

        // User time selection is outside the range of available data,
        // so there is nothing to download.
        if (m_pollingOptions.DownloadAfter >= pollingTarget)
        {
            string start = m_pollingOptions.DownloadAfter.ToString("yyyy-MM-dd HH:mm:ss");
            string end = pollingTarget.ToString("yyyy-MM-dd HH:mm:ss");

            await Program.LogAsync($"Cannot download data between {start} and {end}).", true);
            return;
        }

        // Built only when the first file is written, after discovery has added label-resolved
        // handles to the map. Mappings are ordered by Order, grouped by channel name in first-seen
        // order, then by ValueTypeID. CreatePQDIFRecordAsync inserts channel data in this same
        // order.
        Lazy<DataSourceRecord> dataSourceFactory = new(() =>
        {
            DataSourceBuilder builder = new(DeviceAcronym);

            foreach (TrendChannelMapping mapping in m_channelMap.Values
                     .OrderBy(mapping => mapping.Order)
                     .GroupBy(mapping => mapping.QuantityDefinition.ChannelName)
                     .SelectMany(grouping => grouping.OrderBy(mapping => mapping.QuantityDefinition.ValueTypeID)))
                builder.InsertTrendChannel(mapping.QuantityDefinition);

            return builder.DataSource;
        });

        // Completed when the first batch arrives, which stops the seek progress reports.
        TaskCompletionSource<object?> readStartedPromise = Gemstone.Threading.TaskCompletionSourceFactory.CreateNew<object?>();
        Task pingTask = Task.CompletedTask;

        // Progress is reported only while seeking to a DownloadAfter time; checkpoint and full
        // reads start without a seek.
        if (!m_pollingOptions.StartFromCheckpoint && m_pollingOptions.DownloadAfter > DateTime.MinValue)
        {
            await Program.LogAsync("Locating the starting point of the query...");

            async Task PingTask()
            {
                string prefix = "[Trend]";
                TimeSpan delay = TimeSpan.FromSeconds(2.5);

                if (!m_pollingOptions.StartFromCheckpoint && m_pollingOptions.DownloadAfter > DateTime.MinValue)
                {
                    string start = m_pollingOptions.DownloadAfter.ToString("yyyy-MM-dd");
                    prefix += $" (Seek {start})";
                }

                // Waits up to 2.5 s or until reading starts. Each pass through the loop then logs
                // the running sum of RecordsDownloaded across all readers.
                await Task.WhenAny(readStartedPromise.Task, Task.Delay(delay));

                while (!readStartedPromise.Task.IsCompleted)
                {
                    int count = readerList.Sum(reader => reader.RecordsDownloaded);
                    await Program.LogAsync($"{prefix} Downloaded {count:N0} trend records so far...");
                    await Task.WhenAny(readStartedPromise.Task, Task.Delay(delay));
                }

                int totalCount = readerList.Sum(reader => reader.RecordsDownloaded);
                await Program.LogAsync($"{prefix} Total trend records downloaded: {totalCount:N0}");
            }

            pingTask = Task.Run(PingTask);
        }

        List<IONTrendReader.TrendRecord> stitchedRecords = new();

        // Precedence is checkpoint first, then the DownloadAfter time, otherwise the whole log.
        IAsyncEnumerable<IONTrendReader.TrendRecord[]> ReadRecordsAsync()
        {
            if (m_pollingOptions.StartFromCheckpoint)
                return trendReaders.ReadFromCheckpointAsync();

            if (m_pollingOptions.DownloadAfter > DateTime.MinValue)
                return trendReaders.ReadFromAsync((IONTime)m_pollingOptions.DownloadAfter);

            return trendReaders.ReadAllAsync();
        }

        try
        {
            await foreach (IONTrendReader.TrendRecord[] records in ReadRecordsAsync())
            {
                // TrySetResult succeeds only once, so this block runs on the first batch only. It
                // waits for the ping task to log its final total before announcing the read.
                if (readStartedPromise.TrySetResult(null))
                {
                    await pingTask;
                    await Program.LogAsync("Reading trend data from the device...");
                }

                if (records.Length == 0)
                    continue;

                // The first record's timestamp decides the whole batch: whether to stop, skip, or
                // which day it belongs to.
                IONTime timestamp = records[0].Timestamp;

                // We have reached the last trend file that we need to download.
                if ((DateTime)timestamp > pollingTarget)
                    break;

                // Don't download anything that the user has requested we skip.
                if ((DateTime)timestamp < m_pollingOptions.DownloadAfter)
                    continue;

                // Batches are stitched together while they fall on the same day as the first trend
                // point already collected.
                if (!stitchedRecords.Any())
                {
                    stitchedRecords.AddRange(records);
                    continue;
                }

                // Null when the collected records hold no points. The date comparison then fails
                // and the set is flushed; CreatePQDIFRecordAsync returns early for an empty set.
                DateTime? stitchedRecordsDate = stitchedRecords
                    .SelectMany(record => record.TrendPoints)
                    .Select(point => (DateTime?)point.Timestamp.ToDateTime().Date)
                    .FirstOrDefault();

                if (timestamp.ToDateTime().Date == stitchedRecordsDate)
                {
                    stitchedRecords.AddRange(records);
                    continue;
                }

                // A batch on a new day closes the previous day's file, and the batch then starts
                // the next set.
                await CreatePQDIFRecordAsync(dataSourceFactory.Value, stitchedRecords);

                stitchedRecords.Clear();
                stitchedRecords.AddRange(records);
            }
        }
        catch
        {
            // Ends the seek progress reports when the read threw before the first batch.
            if (readStartedPromise.TrySetResult(null))
                await pingTask;

            throw;
        }

        // Succeeding here means no batch ever arrived, so nothing was read.
        if (readStartedPromise.TrySetResult(null))
        {
            await pingTask;
            await Program.LogAsync("No trend data found.");
            return;
        }

        // Writes the final day, including when the loop stopped at the polling target.
        if (stitchedRecords.Any())
            await CreatePQDIFRecordAsync(dataSourceFactory.Value, stitchedRecords);
    }

    /// <summary>
    /// Turns one day's records into an observation, writes it through a temp file, and then
    /// optionally journals and applies checkpoints. Returning early skips the checkpoint update.
    /// </summary>
    private async Task CreatePQDIFRecordAsync(DataSourceRecord dataSource, List<IONTrendReader.TrendRecord> stitchedRecords)
    {
        List<IONTrendPoint> queriedPoints = stitchedRecords.SelectMany(record => record.TrendPoints).ToList();

        if (!queriedPoints.Any())
            return;

        // Rounds to the nearest whole minute since midnight, with midpoints going to even.
        // 10:04:29.6 and 10:04:30 both give 10:04:00, while 10:05:30 gives 10:06:00.
        static DateTime Round(DateTime timestamp)
        {
            DateTime date = timestamp.Date;
            TimeSpan timeOfDay = timestamp - date;
            double minutes = Math.Round(timeOfDay.TotalMinutes);
            return date.AddMinutes(minutes);
        }

        ObservationBuilder builder = new(dataSource, null);
        // The observation starts at midnight of the first point's date.
        DateTime observationStartTime = queriedPoints[0].Timestamp.ToDateTime().Date;

        // Points from input handles missing from the channel map are dropped; the rest are sorted
        // by the mapping's Order.
        IEnumerable<IGrouping<uint, IONTrendPoint>> pointsByHandle = queriedPoints.GroupBy(point => (uint)point.InputHandle);

        IEnumerable<(List<IONTrendPoint> Points, PQDIFTrendQuantity QuantityDefinition, double ConversionFactor, int Order)> pointMappings = pointsByHandle
            .Select((List<IONTrendPoint> Points, PQDIFTrendQuantity QuantityDefinition, double ConversionFactor, int Order)? (IGrouping<uint, IONTrendPoint> grouping) =>
            {
                if (!m_channelMap.TryGetValue(grouping.Key, out TrendChannelMapping? mapping))
                    return null;

                return (Points: grouping.ToList(), mapping.QuantityDefinition, mapping.ConversionFactor, mapping.Order);
            })
            .Where(pointMapping => pointMapping is not null)
            .Select(pointMapping => pointMapping!.Value)
            .OrderBy(pointMapping => pointMapping.Order);

        // Handles that share a channel name form one channel. Its instances go in by ValueTypeID,
        // matching the data source order built in PollAsync.
        foreach (IGrouping<string, (List<IONTrendPoint> Points, PQDIFTrendQuantity QuantityDefinition, double ConversionFactor, int Order)> grouping in pointMappings.GroupBy(pointMapping => pointMapping.QuantityDefinition.ChannelName))
        {
            // Rounding then Distinct merges the points of every handle in the channel onto one
            // sorted minute-resolution time axis.
            List<DateTime> timestamps = grouping
                .SelectMany(pointMapping => pointMapping.Points)
                .Select(point => point.Timestamp.ToDateTime())
                .Select(Round)
                .Distinct()
                .OrderBy(timestamp => timestamp)
                .ToList();

            IEnumerable<(List<IONTrendPoint> Points, PQDIFTrendQuantity QuantityDefinition, double ConversionFactor, int Order)> channelInstances = grouping
                .OrderBy(pointMapping => pointMapping.QuantityDefinition.ValueTypeID);

            // The channel's timestamps are inserted before its value series.
            builder.InsertTrendingTimestamps(observationStartTime, grouping.Key, timestamps);

            foreach ((List<IONTrendPoint> points, PQDIFTrendQuantity quantityDefinition, double conversionFactor, _) in channelInstances)
                builder.InsertTrendingData(quantityDefinition, points, conversionFactor);
        }

        ObservationRecord observation = builder.Observation;

        // No file is written, and no checkpoint is advanced, when no mapped channel produced data.
        if (!observation.ChannelInstances.Any())
            return;

        // PQDIF must have at least one valid quantity measurement.

        string tempPath = Path.GetTempFileName();

        try
        {
            // The file name comes from the naming expression, interpolated with the observation's
            // StartTime.
            string fileName = m_pollingOptions.TrendFileNamingExpression.Interpolate(new { observation.StartTime });

            // Writing to a temp path keeps partial files out of the destination folder. The writer
            // must be disposed, and so flushed, before the move.
            await using (LogicalWriter writer = new(tempPath))
            {
                ContainerRecord container = ContainerRecord.CreateContainerRecord();
                container.FileName = fileName;
                container.CompressionStyle = CompressionStyle.RecordLevel;
                container.CompressionAlgorithm = CompressionAlgorithm.Zlib;

                await writer.WriteAsync(container);
                await writer.WriteAsync(observation, true);
            } // Flush writer

            string folder = DestinationFolder;
            Directory.CreateDirectory(folder);

            string destPath = Path.Combine(folder, fileName);

            // Overwrites any existing file with the same name in the destination.
            File.Move(tempPath, destPath, true);

            LogFunctions.LogDownloadedFile(destPath);
            await Program.LogAsync($"[Trend] {queriedPoints.Count:N0} points written to {fileName}");
        }
        finally
        {
            // Ensure that the temporary output file is always deleted.
            // If all goes as planned, it won't exist because it was moved.
            File.Delete(tempPath);
        }

        if (m_pollingOptions.UpdateCheckpoint)
        {
            // The first record from each source in this day's set supplies that source's new
            // checkpoint position.
            List<IONTrendReader.TrendRecord> checkpointRecords = stitchedRecords
                .GroupBy(trendRecord => trendRecord.Source)
                .Select(grouping => grouping.First())
                .ToList();

            await RunCacheTransactionAsync(checkpointRecords);
        }
    }

    /// <summary>
    /// Yields a reader for each data recorder module that has trending enabled, has at least one
    /// mapped input, and has a readable log. Along the way it adds label-resolved handles to the
    /// channel map.
    /// </summary>
    private async IAsyncEnumerable<IONTrendReader> GetTrendReadersAsync(IONMasterStation masterStation)
    {
        if (!masterStation.TryGetManagerClass(IONClassType.DataRecorder, out IONManagerClass? dataRecorderManager))
            yield break;

        foreach (IONModuleClass dataRecorderModule in await dataRecorderManager.GetModuleClassesAsync())
        {
            IONUIntArray inputHandles = await dataRecorderModule.ReadInputHandlesAsync();
            bool trendingEnabled;

            // The 17th input handle acts as an enable flag. If it is absent or zero, trending
            // counts as enabled; otherwise its boolean register is read.
            if (inputHandles.Length <= 16 || (uint)inputHandles[16] == 0U)
            {
                trendingEnabled = true;
            }
            else
            {
                IONBooleanClass inputHandle17 = masterStation.GetRegisterClass<IONBooleanClass>(inputHandles[16]);
                trendingEnabled = (bool)await inputHandle17.ReadValueAsync();
            }

            if (!trendingEnabled)
                continue;

            // Zero handles and already-mapped handles skip the label read. A resolved label adds
            // the handle to the channel map, so later modules do not read that label again.
            foreach (IONUInt handle in inputHandles)
            {
                if ((uint)handle == 0U || m_channelMap.ContainsKey((uint)handle))
                    continue;

                string label = (string)await masterStation.ReadLabelAsync((ushort)handle.Value);

                if (m_labelMap.TryGetValue(label, out TrendChannelMapping? mapping))
                    m_channelMap.Add((uint)handle, mapping);
            }

            // If no mapped trend channel is found,
            // move on to the next module.

            if (!inputHandles.Any(handle => m_channelMap.ContainsKey((uint)handle)))
                continue;

            IONUIntArray outputHandles = await dataRecorderModule.ReadOutputHandlesAsync();
            // The module's first output handle is treated as its log register.
            IONLogClass dataRecorderLog = masterStation.GetRegisterClass<IONLogClass>(outputHandles.First());

            static async ValueTask<bool> VerifyLogAccessAsync(IONLogClass dataRecorderLog)
            {
                try
                {
                    // Attempt to read the newest record to verify that the log is accessible.

                    IONUInt position = await dataRecorderLog.ReadPositionAsync();
                    IONUInt rollover = await dataRecorderLog.ReadRolloverAsync();
                    // The probe reads the entry at position minus one, for example 119 for
                    // position 120. When the position is 0, the rollover value is used as the
                    // offset instead.
                    IONUInt recordOffset = (uint)position > 0U ? (IONUInt)((uint)position - 1U) : rollover;
                    IONRange range = new(recordOffset, recordOffset);

                    _ = await dataRecorderLog.ReadValueAsync(range);
                    return true;
                }
                catch (IONApplicationLayerException)
                {
                    // Only application-layer errors mark the log as inaccessible; any other
                    // exception propagates out of discovery.
                    return false;
                }
            }

            if (!await VerifyLogAccessAsync(dataRecorderLog))
                continue;

            // The DataRecorder manager class has seen cases where it reports
            // some valid output channels that are in fact inaccessible,
            // which does not trigger enough of an error for us to indicate this.
            // To deal with this, we skip these entirely.

            string logLabel = (string)await dataRecorderModule.ReadLabelAsync();

            // Each log gets its own cache named by its label under the cache folder, pruned before
            // the reader is handed out.
            IONLogCache cache = new(CacheFolder, logLabel);

            IONLogReader logReader = new IONLogReader(dataRecorderLog, cache);

            await logReader.PruneCacheAsync();
            yield return new IONTrendReader(logLabel, inputHandles, logReader);
        }
    }

    /// <summary>
    /// Writes a journal of new checkpoints, applies them to the readers, then deletes the journal.
    /// A run that stops midway leaves the journal for CompleteCacheTransactionAsync.
    /// </summary>
    private async Task RunCacheTransactionAsync(List<IONTrendReader.TrendRecord> checkpointRecords)
    {
        // Labels and positions are interleaved. Two records give four elements: label A, position
        // A, label B, position B.
        IONList checkpointList = new(checkpointRecords.Count * 2);

        for (int i = 0; i < checkpointRecords.Count; i++)
        {
            IONTrendReader.TrendRecord record = checkpointRecords[i];
            IONString label = (IONString)record.Source.LogLabel;
            IONUInt checkpoint = record.LogPosition;

            checkpointList[i * 2] = label;
            checkpointList[i * 2 + 1] = checkpoint;
        }

        IONDataStream dataStream = new();
        dataStream.KeyData = checkpointList;

        string destPath = Path.Combine(CacheFolder, JournalFileName);
        // The journal is written under a temp name and then moved into place, so the journal path
        // only ever holds a fully written file.
        string tempPath = destPath + '~';

        byte[] dataImage = dataStream.BinaryImage();
        File.WriteAllBytes(tempPath, dataImage);
        File.Move(tempPath, destPath);

        foreach (IONTrendReader.TrendRecord record in checkpointRecords)
            await record.Source.UpdateCheckpointAsync(record.LogPosition);

        // Deleted only after every checkpoint update has finished.
        File.Delete(destPath);
    }

    /// <summary>
    /// Reapplies the checkpoints from a leftover journal to readers with matching log labels. Any
    /// failure is logged, and the journal is deleted either way, so a bad journal does not block
    /// later polls.
    /// </summary>
    private async Task CompleteCacheTransactionAsync(List<IONTrendReader> readerList)
    {
        string journalPath = Path.Combine(CacheFolder, JournalFileName);

        if (!File.Exists(journalPath))
            return;

        try
        {
            byte[] dataImage = File.ReadAllBytes(journalPath);
            IONDataStream dataStream = new() { DataStreamLength = (ushort)dataImage.Length };
            int bytesParsed = dataStream.ParseBinaryImage(dataImage, 0, dataImage.Length);

            // The parse must consume the whole file; a shorter parse counts as a corrupt journal.
            if (bytesParsed != dataImage.Length)
                throw new Exception("Parsed byte count does not match journal size.");

            IONList checkpointList = dataStream.KeyDataList;

            // An odd count would break the label and position pairing read below.
            if (checkpointList.Length % 2 != 0)
                throw new Exception("Detected odd number of elements in checkpoint list.");

            List<(string Label, IONUInt Checkpoint)> checkpoints = [];

            for (int i = 0; i < checkpointList.Length; i += 2)
            {
                if (checkpointList[i] is not IONString label)
                    throw new Exception($"Error parsing journal file: expected label, got {checkpointList[i].Type}");

                if (checkpointList[i + 1] is not IONUInt checkpoint)
                    throw new Exception($"Error parsing journal file: expected checkpoint, got {checkpointList[i + 1].Type}");

                checkpoints.Add(((string)label, checkpoint));
            }

            // A label can match several readers, and all of them are updated; labels with no
            // current reader are skipped.
            ILookup<string, IONTrendReader> readerLookup = readerList.ToLookup(reader => reader.LogLabel);

            foreach ((string label, IONUInt checkpoint) in checkpoints)
            {
                IEnumerable<IONTrendReader> readers = readerLookup[label];

                if (!readers.Any())
                    continue;

                foreach (IONTrendReader reader in readers)
                    await reader.UpdateCheckpointAsync(checkpoint);
            }
        }
        catch (Exception ex)
        {
            await Program.LogAsync(new StringBuilder().AppendLine("Failed to close transaction; deleting journal file.").Append(ex).ToString(), false, true, true);
        }
        finally
        {
            File.Delete(journalPath);
        }
    }
}
