using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONStructureTypes;

namespace IONDownloader.Events;

/// <summary>
/// Represents a reader for reading waveforms from an ION waveform log file.
/// </summary>
public class IONWaveformReader
{
    private readonly string m_inputName;
    private readonly string m_inputLabel;
    /// <summary>
    /// The name and label are only copied onto each record, while this reader does all log access
    /// and checkpoint storage.
    /// </summary>
    private readonly IONLogReader m_logReader;

    /// <summary>
    /// Creates a new instance of the <see cref="IONWaveformReader"/> class.
    /// </summary>
    public IONWaveformReader(string inputName, string inputLabel, IONLogReader WaveformLogReader)
    {
        m_inputName = inputName;
        m_inputLabel = inputLabel;
        m_logReader = WaveformLogReader;
    }

    /// <summary>
    /// Represents a waveform record.
    /// </summary>
    public class WaveformRecord
    {
        /// <summary>
        /// Creates a new instance of the <see cref="WaveformRecord"/> class.
        /// </summary>
        public WaveformRecord(IONWaveformReader source, IONWaveform waveform, bool isFromCache, string inputName, string inputLabel, IONUInt logPosition)
        {
            // Source points back at the producing reader, so a consumer holding only the record
            // can still reach UpdateCheckpointAsync.
            Source = source;
            Waveform = waveform;
            IsFromCache = isFromCache;
            InputName = inputName;
            InputLabel = inputLabel;
            LogPosition = logPosition;
        }

        /// <summary>
        /// The reader that read the waveform.
        /// </summary>
        public IONWaveformReader Source { get; }

        /// <summary>
        /// The waveform.
        /// </summary>
        public IONWaveform Waveform { get; }

        /// <summary>
        /// Determines if the waveform was read from a cache.
        /// </summary>
        public bool IsFromCache { get; }

        /// <summary>
        /// The name of the input that produced the waveform.
        /// </summary>
        public string InputName { get; }

        /// <summary>
        /// The label of the input that produced the waveform.
        /// </summary>
        public string InputLabel { get; }

        /// <summary>
        /// Gets the log position of the waveform.
        /// </summary>
        public IONUInt LogPosition { get; }
    }


    /// <summary>
    /// The name of the input that produced the waveform.
    /// </summary>
    public string InputName => m_inputName;

    /// <summary>
    /// The label of the input that produced the waveform.
    /// </summary>
    public string InputLabel => m_inputLabel;

    /// <summary>
    /// The number of waveforms downloaded so far in the history file.
    /// </summary>
    public int WaveformsDownloaded => m_logReader.RecordsDownloaded;

    /// <summary>
    /// Reads all waveforms in the log file.
    /// </summary>
    public IAsyncEnumerable<WaveformRecord> ReadAllAsync() => m_logReader.ReadAllAsync().Select(ToWaveform);

    /// <summary>
    /// Asynchronously reads waveforms in the log file starting from the specified log position.
    /// </summary>
    public IAsyncEnumerable<WaveformRecord> ReadFromAsync(IONUInt position) => m_logReader.ReadFromAsync(position).Select(ToWaveform);

    /// <summary>
    /// Asynchronously reads waveforms in the log file starting from the specified timestamp.
    /// </summary>
    public IAsyncEnumerable<WaveformRecord> ReadFromAsync(IONTime timestamp) => m_logReader.ReadFromAsync(timestamp).Select(ToWaveform);

    /// <summary>
    /// Asynchronously reads waveforms in the log file starting from the checkpoint.
    /// </summary>
    public IAsyncEnumerable<WaveformRecord> ReadFromCheckpointAsync() => m_logReader.Checkpoint is { } checkpoint ? ReadFromAsync(checkpoint) : ReadFromNoCheckpointAsync();

    /// <summary>
    /// Marks a waveform as downloaded by updating the checkpoint to the waveform's log position.
    /// </summary>
    /// <param name="checkpoint">
    /// The <see cref="IONUInt"/> value of the checkpoint log position you want to update to.
    /// </param>
    public Task UpdateCheckpointAsync(IONUInt checkpoint) => m_logReader.UpdateCheckpointAsync(checkpoint, 1);

    /// <summary>
    /// Runs only when the log reader holds no checkpoint. It saves the log's current position as
    /// the checkpoint and then yields nothing, so the first pass returns no waveforms and later
    /// calls resume from that saved position. Because the method is an async iterator, none of this
    /// runs until the sequence is enumerated. If nobody enumerates it, no checkpoint is saved.
    /// </summary>
    private async IAsyncEnumerable<WaveformRecord> ReadFromNoCheckpointAsync()
    {
        // When called, this method will read from existing "local" checkpoint which is null, so we need to then
        // read the waveform log's current position and update the checkpoint to that position before starting
        // reading waveform log from the current position (this will result in no waveforms being read)

        IONUInt currentLogPosition = await m_logReader.ReadLogPositionAsync();

        // With no new checkpoint saved since RTDMS was last running, set checkpoint to start at "now"

        await m_logReader.UpdateCheckpointAsync(currentLogPosition, 0);

        // Ends the sequence with no items, even though a position has just been read and saved.
        yield break;
    }

    /// <summary>
    /// Shared projection for all three read paths. The records it builds are tagged with this
    /// reader's input name and label.
    /// </summary>
    private WaveformRecord ToWaveform(IONLogReader.LogRecord record)
    {
        // Every record from the waveform log must carry an IONWaveform. A null or other value type
        // fails the whole enumeration rather than being skipped, and the message reports the type
        // it found.
        if (record.IONRecord.LogValue is not IONWaveform waveform)
            throw new InvalidOperationException($"Log record from waveform log does not contain a waveform (type: {record.IONRecord.LogValue?.Type})");

        // Records keep the log position of their source record, so a caller can pass it to
        // UpdateCheckpointAsync after handling the waveform.
        return new WaveformRecord(this, waveform, record.IsFromCache, InputName, InputLabel, record.IONRecord.LogPosition);
    }
}
