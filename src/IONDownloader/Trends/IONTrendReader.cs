using Gemstone.IONProtocol;
using IONStructureTypes = Gemstone.IONProtocol.IONStructureTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IONDownloader.Trends;

/// <summary>
/// Reads ION trend records from a data recorder log.
/// </summary>
public class IONTrendReader
{
    #region [ Members ]

    // Fields
    private readonly string m_logLabel;
    private readonly IONUIntArray m_inputHandles;
    private readonly IONLogReader m_logReader;

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Creates a new <see cref="IONTrendReader"/> that reads from the specified data recorder log.
    /// </summary>
    /// <param name="logLabel">Label of the data recorder.</param>
    /// <param name="InputHandles">Input handles from the data recorder configuration.</param>
    /// <param name="DataRecorderLogReader">Data recorder log reader.</param>
    public IONTrendReader(string logLabel, IONUIntArray InputHandles, IONLogReader DataRecorderLogReader)
    {
        m_logLabel = logLabel;
        m_inputHandles = InputHandles;
        m_logReader = DataRecorderLogReader;
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets the label of the data recorder log being read.
    /// </summary>
    public string LogLabel => m_logLabel;

    /// <summary>
    /// Gets the number of records that have been downloaded by this reader.
    /// </summary>
    public int RecordsDownloaded => m_logReader.RecordsDownloaded;

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Returns an asynchronous enumerable of all trend records from the beginning of the log.
    /// </summary>
    /// <returns>An asynchronous enumerable of <see cref="TrendRecord"/>.</returns>
    public IAsyncEnumerable<TrendRecord> ReadAllAsync() =>
        m_logReader.ReadAllAsync().Select(ToTrendRecord).Where(HasPoints);

    /// <summary>
    /// Returns an asynchronous enumerable of trend records starting from the specified log record position.
    /// </summary>
    /// <param name="position">The log record number to start reading from.</param>
    /// <returns>An asynchronous enumerable of <see cref="TrendRecord"/>.</returns>
    public IAsyncEnumerable<TrendRecord> ReadFromAsync(IONUInt position) =>
        m_logReader.ReadFromAsync(position).Select(ToTrendRecord).Where(HasPoints);

    /// <summary>
    /// Returns an asynchronous enumerable of trend records starting from the specified log time.
    /// </summary>
    /// <param name="timestamp">The log time to start reading from.</param>
    /// <returns>An asynchronous enumerable of <see cref="TrendRecord"/>.</returns>
    public IAsyncEnumerable<TrendRecord> ReadFromAsync(IONTime timestamp) =>
        m_logReader.ReadFromAsync(timestamp).Select(ToTrendRecord).Where(HasPoints);

    /// <summary>
    /// Reads trend records starting from the last checkpoint.
    /// If no checkpoint is available, only records the current log position as the checkpoint.
    /// </summary>
    public IAsyncEnumerable<TrendRecord> ReadFromCheckpointAsync() =>
        m_logReader.Checkpoint != null
            ? ReadFromAsync(m_logReader.Checkpoint.Value)
            : ReadFromNoCheckpointAsync();

    /// <summary>
    /// Updates the last processed position checkpoint.
    /// </summary>
    /// <param name="checkpoint">The log record number reached.</param>
    public Task UpdateCheckpointAsync(IONUInt checkpoint) =>
        m_logReader.UpdateCheckpointAsync(checkpoint, 0);

    /// <summary>
    /// Runs when no checkpoint exists: it stores the current log position and yields nothing, so a
    /// first run skips the log's history and later runs resume from this point.
    /// </summary>
    private async IAsyncEnumerable<TrendRecord> ReadFromNoCheckpointAsync()
    {
        // The position must be read before it is written, since the checkpoint records where the
        // log stands right now.
        IONUInt position = await m_logReader.ReadLogPositionAsync();
        await m_logReader.UpdateCheckpointAsync(position, 0);

        // The sequence is empty by design; the caller gets records only on a later call, once the
        // checkpoint is set.
        yield break;
    }

    private TrendRecord ToTrendRecord(IONLogReader.LogRecord record)
    {
        // Every data recorder record must carry a list of values; any other shape stops the whole
        // enumeration with an exception.
        IONStructureTypes.IONList valueList = record.IONRecord.LogValue as IONStructureTypes.IONList
            ?? throw new InvalidOperationException("Log record from data recorder does not contain a list of values");

        IONTime timestamp = record.IONRecord.Timestamp;
        // Zip pairs input handles with values by index and stops at the shorter sequence, so extra
        // handles or extra values are dropped. Non-numeric values are filtered out after pairing,
        // so each point keeps the handle of its own position. For example, with handles [10, 11,
        // 12] and values [1.5, "text", 3], points are made for handles 10 and 12 only.
        IONTrendPoint[] trendPoints =
            m_inputHandles.Zip(valueList, (input, value) => new { input, timestamp, value })
            .Where(obj => IsNumeric(obj.value))
            .Select(obj => new IONTrendPoint(obj.input, obj.timestamp, ToNumeric(obj.value)))
            .ToArray();

        // The log position travels with the record so the caller can pass it to
        // UpdateCheckpointAsync after processing it.
        return new TrendRecord(this, timestamp, trendPoints, record.IsFromCache, record.IONRecord.LogPosition);
    }

    /// <summary>
    /// Records whose values are all non-numeric are skipped, and so they are never handed to the
    /// caller for checkpointing.
    /// </summary>
    private bool HasPoints(TrendRecord record) => record.TrendPoints.Length != 0;

    /// <summary>
    /// Must accept exactly the types that ToNumeric converts; a type accepted here but not there
    /// would throw during enumeration.
    /// </summary>
    internal static bool IsNumeric(IIONValue value) =>
        value switch
        {
            IONBool => true,
            IONInt => true,
            IONUInt => true,
            IONFloat => true,
            IONNumeric => true,
            _ => false
        };

    /// <summary>
    /// Each case depends on a conversion from the matched type to IONNumeric; any unmatched type
    /// throws.
    /// </summary>
    internal static IONNumeric ToNumeric(IIONValue value) =>
        value switch
        {
            IONBool boolValue => boolValue,
            IONInt intValue => intValue,
            IONUInt uintValue => uintValue,
            IONFloat floatValue => floatValue,
            IONNumeric numericValue => numericValue,
            _ => throw new ArgumentOutOfRangeException(nameof(value))
        };

    #endregion

    #region [ Child Classes ]

    /// <summary>
    /// Trend record
    /// </summary>
    public class TrendRecord
    {
        // Fields
        private readonly IONTrendReader m_source;
        private readonly IONTime m_timestamp;
        private readonly IONTrendPoint[] m_trendPoints;
        private readonly bool m_isFromCache;
        private readonly IONUInt m_logPosition;

        /// <summary>
        /// Initializes a new <see cref="TrendRecord" /> of the specified <paramref name="timestamp" />.
        /// </summary>
        /// <param name="source">Source of the trend.</param>
        /// <param name="timestamp">The timestamp of the trend record.</param>
        /// <param name="trendPoints">Trend values.</param>
        /// <param name="isFromCache">Indicates whether the record was read from the local cache.</param>
        /// <param name="logPosition">Position of the record in the ION log.</param>
        public TrendRecord(IONTrendReader source, IONTime timestamp, IONTrendPoint[] trendPoints, bool isFromCache, IONUInt logPosition)
        {
            m_source = source;
            m_timestamp = timestamp;
            m_trendPoints = trendPoints;
            m_isFromCache = isFromCache;
            m_logPosition = logPosition;
        }

        /// <summary>
        /// The source of the trend.
        /// </summary>
        public IONTrendReader Source => m_source;

        /// <summary>
        /// The timestamp of the trend record.
        /// </summary>
        public IONTime Timestamp => m_timestamp;

        /// <summary>
        /// The measured values.
        /// </summary>
        public IONTrendPoint[] TrendPoints => m_trendPoints;

        /// <summary>
        /// The position of the record in the ION log.
        /// </summary>
        public IONUInt LogPosition => m_logPosition;

        /// <summary>
        /// Gets a bool that indicates whether the record was read from the local cache rather
        /// than directly from the downloaded log data.
        /// </summary>
        public bool IsFromCache => m_isFromCache;
    }

    #endregion
}
