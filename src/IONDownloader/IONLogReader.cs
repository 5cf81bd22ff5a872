/*
 * Reads a device log through a local cache, querying the device only for positions the cache lacks
 * and saving every downloaded record back into it. The current log position and the rollover value
 * are each read once per reader through Lazy tasks that all methods share, so every read treats
 * the log as a snapshot ending just before that position. Positions run from zero up to the
 * rollover value inclusive and then wrap, so all offset arithmetic goes through the two
 * ComputePositionAsync overloads. The first valid record, found once by a device query, anchors
 * full reads, the timestamp search, the record count and cache pruning.
 */
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONClasses;
using Gemstone.IONProtocol.IONStructureTypes;

namespace IONDownloader;

/// <summary>
/// Provides methods for reading log records from an IONLogClass instance.
/// </summary>
public class IONLogReader
{
    /// <summary>
    /// Counts every record returned by device queries, including the first-record lookup, but never
    /// cache hits; it is changed and read only through Interlocked.
    /// </summary>
    private int m_recordsDownloaded;

    /// <summary>
    /// Initializes a new instance of the <see cref="IONLogReader"/> class.
    /// </summary>
    public IONLogReader(IONLogClass log, IONLogCache cache)
    {
        Log = log;
        Cache = cache;

        // Lazy defaults to thread-safe execution, so concurrent callers await one shared device
        // read.
        LazyPositionTask = new Lazy<Task<IONUInt>>(async () =>
        {
            return await Log.ReadPositionAsync();
        });

        LazyRolloverTask = new Lazy<Task<IONUInt>>(async () =>
        {
            return await Log.ReadRolloverAsync();
        });

        // Find first valid record by querying the record range ahead of Log position
        LazyFirstRecordTask = new Lazy<Task<IONLogRecord?>>(async () =>
        {
            // Example with rollover 1000 and position 950: start wraps to 49 and the range ends at
            // 949, the position just before the current one.
            IONUInt position = await LazyPositionTask.Value, start = await ComputePositionAsync(position, 100), end = await ComputePositionAsync(position, -1);
            IONRange range = new(start, end);
            IONLogArray records = await QueryRecordsAsync(range);

            // Null when the device returns nothing; full reads, timestamp reads and pruning then
            // end without doing anything.
            return records.Length > 0 ? records[0] : null;
        });
    }

    /// <summary>
    /// Gets the saved checkpoint for the current log.
    /// </summary>
    public IONUInt? Checkpoint => Cache.FetchCheckpoint();

    /// <summary>
    /// Gets the number of records read from the log file.
    /// </summary>
    public int RecordsDownloaded => Interlocked.CompareExchange(ref m_recordsDownloaded, 0, 0);

    private IONLogClass Log { get; }

    private IONLogCache Cache { get; }

    private Lazy<Task<IONUInt>> LazyPositionTask { get; }

    private Lazy<Task<IONUInt>> LazyRolloverTask { get; }

    private Lazy<Task<IONLogRecord?>> LazyFirstRecordTask { get; }

    /// <summary>
    /// Reads all records from the current log position.
    /// </summary>
    /// <returns>A collection of log records read from the current log position.</returns>
    public async IAsyncEnumerable<LogRecord> ReadAllAsync()
    {
        IONLogRecord? firstRecord = await LazyFirstRecordTask.Value;

        if (firstRecord is null)
            yield break;
        
        // Read all records starting from first known record
        await foreach (LogRecord record in ReadFromAsync(firstRecord.LogPosition))
            yield return record;
    }

    /// <summary>
    /// Reads records starting at the specified position.
    /// </summary>
    /// <param name="position">Position to start from.</param>
    /// <returns>An asynchronous enumerable containing the log records.</returns>
    public async IAsyncEnumerable<LogRecord> ReadFromAsync(IONUInt position)
    {
        int offset = 0;
        // Records written after this position was first read are not part of this enumeration.
        IONUInt maxPosition = await LazyPositionTask.Value;

        while (true)
        {
            IONUInt recordPosition = await ComputePositionAsync(position, offset);

            // Only equality is tested, so the walk can wrap past the rollover value and still stop
            // at the current position.
            if ((uint)recordPosition == (uint)maxPosition)
                yield break;

            // Fetch next record from cache or, otherwise, from the device...
            LogRecord? logRecord = await GetRecordAsync(recordPosition);

            // Null means the device had nothing from this position up to the current one.
            if (logRecord is null)
                yield break;

            yield return logRecord;

            // Continue from the position actually reported by the record
            if ((uint)recordPosition != (uint)logRecord.IONRecord.LogPosition)
            {
                position = logRecord.IONRecord.LogPosition;
                offset = 1;
                continue;
            }

            offset++;
        }
    }

    /// <summary>
    /// Reads records based on log timestamp.
    /// </summary>
    /// <param name="timestamp">Timestamp to search for.</param>
    /// <returns>Log record where timestamp exists or is exceeded.</returns>
    public async IAsyncEnumerable<LogRecord> ReadFromAsync(IONTime timestamp)
    {
        IONLogRecord? firstRecord = await LazyFirstRecordTask.Value;

        if (firstRecord is null)
            yield break;

        // The search runs over offsets from the first record, from 0 up to this count.
        uint high = await ComputeCountAsync();
        uint low = 0;
        uint mid = high / 2;

        // Check for timestamp that exists in binary search
        while (low != mid)
        {
            IONUInt position = await ComputePositionAsync(firstRecord.LogPosition, mid);
            LogRecord? logRecord = await GetRecordAsync(position);

            // mid only moves down here and never drops below low, so the loop still ends.
            if (logRecord is null)
            {
                // Log record has been corrupted; seek toward low
                mid--;
                continue;
            }

            if ((ulong)logRecord.IONRecord.Timestamp != (ulong)timestamp)
            {
                // Move low or high toward mid to satisfy log timestamp
                if ((ulong)timestamp < (ulong)logRecord.IONRecord.Timestamp)
                    high = mid;
                else if ((ulong)timestamp > (ulong)logRecord.IONRecord.Timestamp)
                    low = mid;

                // Example with count 10: mid 5, then 7 if the target is later, then 6 if the
                // record at 7 is later; low 5 and high 7 then give mid 6, and the loop ends once
                // mid equals low.
                mid = low + (high - low) / 2;
            }
            else
            {
                break;
            }
        }

        IONUInt startPosition = await ComputePositionAsync(firstRecord.LogPosition, mid);

        await foreach (LogRecord logRecord in ReadFromAsync(startPosition))
        {
            // Records at or before the timestamp are skipped, so only strictly later records are
            // yielded.
            if ((ulong)logRecord.IONRecord.Timestamp <= (ulong)timestamp)
                continue;

            yield return logRecord;
        }
    }

    /// <summary>
    /// Reads the log position from device.
    /// </summary>
    /// <returns>Current position of the log.</returns>
    public async Task<IONUInt> ReadLogPositionAsync()
    {
        return await LazyPositionTask.Value;
    }

    /// <summary>
    /// Updates the saved checkpoint.
    /// </summary>
    /// <param name="position">Arbitrary position to be updated.</param>
    /// <param name="offset">Offset from position to store checkpoint.</param>
    public async Task UpdateCheckpointAsync(IONUInt position, int offset = 0)
    {
        // Uses the signed overload, so a negative offset can place the checkpoint before the given
        // position, wrapping below zero.
        IONUInt checkpoint = await ComputePositionAsync(position, offset);
        Cache.SaveCheckpoint(checkpoint);
    }

    /// <summary>
    /// Removes invalid records from cache.
    /// </summary>
    public async Task PruneCacheAsync()
    {
        IONLogRecord? firstRecord = await LazyFirstRecordTask.Value;

        if (firstRecord is null)
            return;

        IONUInt position = await LazyPositionTask.Value;

        // The first record is saved again after Prune so that it is in the cache afterwards.
        Cache.Prune(firstRecord, position);
        Cache.SaveRecord(firstRecord);
    }

    private async Task<LogRecord?> GetRecordAsync(IONUInt recordPosition)
    {
        // A cache hit avoids any device query and marks the result as coming from the cache.
        IONLogRecord? record = Cache.FetchRecord(recordPosition);

        if (record is not null)
            return new LogRecord(record, true);

        IONUInt maxPosition = await LazyPositionTask.Value;
        // Querying up to the current position lets the device return a later record if this one is
        // missing; QueryRecordsAsync caches every record returned, so the following positions are
        // usually cache hits.
        IONRange range = new(recordPosition, maxPosition);
        IONLogArray records = await QueryRecordsAsync(range);

        return records.Length > 0 ? new LogRecord(records[0], false) : null;
    }

    private async Task<IONLogArray> QueryRecordsAsync(IONRange range)
    {
        IONLogArray records = await Log.ReadValueSafeAsync(range);

        // Counted before caching, so a record is counted even if it was already cached.
        Interlocked.Add(ref m_recordsDownloaded, records.Length);

        for (int i = 0; i < records.Length; i++)
            Cache.SaveRecord(records[i]);

        return records;
    }

    private async Task<uint> ComputeCountAsync()
    {
        IONLogRecord? firstRecord = await LazyFirstRecordTask.Value;

        if (firstRecord is null)
            return 0;

        IONUInt start = firstRecord.LogPosition, end = await LazyPositionTask.Value, rollover = await LazyRolloverTask.Value;

        // Example with rollover 1000, start 600 and end 500: the wrapped branch gives 400 + 500 =
        // 900.
        return (uint)start > (uint)end ? (uint)rollover - (uint)start + (uint)end : (uint)end - (uint)start;
    }

    private async Task<IONUInt> ComputePositionAsync(IONUInt position, uint offset)
    {
        IONUInt rollover = await LazyRolloverTask.Value;
        // Example with rollover 1000, position 990 and offset 20: 10 is less than 20, so the
        // result wraps to 20 - 11 = 9.
        return (IONUInt)((uint)rollover - (uint)position < (uint)offset ? (uint)offset - ((uint)rollover - (uint)position + 1) : (uint)position + (uint)offset);
    }

    private async Task<IONUInt> ComputePositionAsync(IONUInt position, int offset)
    {
        IONUInt rollover = await LazyRolloverTask.Value;

        if (offset >= 0)
        {
            return (IONUInt)((uint)rollover - (uint)position < (uint)offset ? (uint)offset - ((uint)rollover - (uint)position + 1) : (uint)position + (uint)offset);
        }

        // Example with position 0 and offset -1: 0 is less than 1, so the result is rollover - 0,
        // the rollover value itself.
        return (IONUInt)((uint)position < (uint)(-offset) ? (uint)rollover - ((uint)(-offset) - (uint)position - 1) : (uint)position - (uint)(-offset));
    }

    /// <summary>
    /// Represents a log record with information about its source.
    /// </summary>
    public class LogRecord
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogRecord"/> class.
        /// </summary>
        /// <param name="ionRecord">The record to store.</param>
        /// <param name="isFromCache">Indicates if record is from cache.</param>
        public LogRecord(IONLogRecord ionRecord, bool isFromCache)
        {
            // IsFromCache is true only when the record was found in the cache before any device
            // query.
            IONRecord = ionRecord;
            IsFromCache = isFromCache;
        }

        /// <summary>
        /// Gets the IONRecord for this log entry.
        /// </summary>
        public IONLogRecord IONRecord { get; }

        /// <summary>
        /// Gets a value indicating whether the record is from cache.
        /// </summary>
        public bool IsFromCache { get; }
    }
}
