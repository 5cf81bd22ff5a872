/*
 * Wraps a generic ION log reader so that each log record comes out as an event record, keeping its
 * timestamp, cache origin and log position. Read methods return lazy async sequences mapped
 * through ToEventLog, and the checkpoint methods forward to the underlying reader.
 */
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONStructureTypes;
using System.Linq;

namespace IONDownloader.EventLog;

public class IONEventLogReader
{
    public class EventLogRecord
    {
        public EventLogRecord(IONEventLogReader source, IONTime timestamp, IONEvent eventLog, bool isFromCache, IONUInt logPosition)
        {
            Source = source;
            Timestamp = timestamp;
            EventLog = eventLog;
            IsFromCache = isFromCache;
            LogPosition = logPosition;
        }

        public IONEventLogReader Source { get; }
        public IONEvent EventLog { get; }

        public IONTime Timestamp { get; }
        
        public bool IsFromCache { get; }
        
        public IONUInt LogPosition { get; }
    }
    
    private IONLogReader LogReader;

    public IONEventLogReader(IONLogReader EventLogReader)
    {
        LogReader = EventLogReader;
    }

    /// <summary>
    /// Counted by the underlying reader; the poller samples it for its progress lines.
    /// </summary>
    public int EventLogsDownloaded => LogReader.RecordsDownloaded;

    public IAsyncEnumerable<EventLogRecord> ReadAllAsync() =>
        LogReader.ReadAllAsync()
            .Select(ToEventLog);

    public IAsyncEnumerable<EventLogRecord> ReadFromAsync(IONUInt position) => 
        LogReader.ReadFromAsync(position).Select(ToEventLog);

    public IAsyncEnumerable<EventLogRecord> ReadFromAsync(IONTime timestamp) => 
        LogReader.ReadFromAsync(timestamp).Select(ToEventLog);

    /// <summary>
    /// With no saved checkpoint, the current log position becomes the checkpoint and nothing is
    /// yielded, so a first run reads no history.
    /// </summary>
    public IAsyncEnumerable<EventLogRecord> ReadFromCheckpointAsync() => 
        LogReader.Checkpoint is { } position ? 
            ReadFromAsync(position) :
            ReadFromNoCheckpointAsync();

    /// <summary>
    /// Stored with offset 1, whereas the no-checkpoint path stores the current position with offset
    /// 0.
    /// </summary>
    public Task UpdateCheckpointAsync(IONUInt checkpoint) => 
        LogReader.UpdateCheckpointAsync(checkpoint, offset: 1);

    /// <summary>
    /// As an async iterator, its body runs only when enumerated, so the checkpoint is written only
    /// if a caller iterates the sequence.
    /// </summary>
    private async IAsyncEnumerable<EventLogRecord> ReadFromNoCheckpointAsync()
    {
        IONUInt position = await LogReader.ReadLogPositionAsync();
        await LogReader.UpdateCheckpointAsync(position, offset: 0);
        yield break;
    }

    /// <summary>
    /// Throws when a record's value is not an IONEvent, which ends any enumeration in progress.
    /// </summary>
    private EventLogRecord ToEventLog(IONLogReader.LogRecord record)
    {
        if (record.IONRecord.LogValue is not IONEvent eventLog)
            throw new InvalidOperationException($"Log record from event log does not contain an event log (type: {record.IONRecord.LogValue?.Type})");

        return new EventLogRecord(this, record.IONRecord.Timestamp, eventLog, record.IsFromCache, record.IONRecord.LogPosition);
    }
}
