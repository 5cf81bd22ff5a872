// Stand-in for the Gemstone ION protocol library: the structured values that ION logs hold (log
// records, lists, events and waveforms) and the data stream that the journals store. The binary
// images are this stand-in's own. See README.md.
using Gemstone.IO.Parsing;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// A list of ION values.
/// </summary>
public class IONList(int length) : IIONValue, IEnumerable<IIONValue>
{
    private readonly IIONValue[] m_items = new IIONValue[length];

    public int Length => m_items.Length;

    public IIONValue this[int index]
    {
        get => m_items[index];
        set => m_items[index] = value;
    }

    public IONType Type => IONType.List;

    object IIONValue.Value => this;

    public IEnumerator<IIONValue> GetEnumerator() => ((IEnumerable<IIONValue>)m_items).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// An event log entry.
/// </summary>
public class IONEvent(string? causeValue, string? effectValue) : IIONValue
{
    public string? CauseValue { get; } = causeValue;

    public string? EffectValue { get; } = effectValue;

    public IONType Type => IONType.Event;

    object IIONValue.Value => this;
}

/// <summary>
/// A piece of a recorded waveform.
/// </summary>
public class IONWaveform(double samplingFrequency, IONTime? timeOfFirstPoint, double[]? samplePoints) : IIONValue
{
    /// <summary>
    /// Gets the sampling frequency in hertz.
    /// </summary>
    public double SamplingFrequency { get; } = samplingFrequency;

    public IONTime? TimeOfFirstPoint { get; } = timeOfFirstPoint;

    public double[]? SamplePoints { get; } = samplePoints;

    public IONType Type => IONType.Waveform;

    object IIONValue.Value => this;
}

/// <summary>
/// One record of an ION log: its position, its timestamp and the value logged.
/// </summary>
public class IONLogRecord : ISupportBinaryImage
{
    public IONLogRecord()
    {
        Timestamp = DateTime.MinValue;
    }

    internal IONLogRecord(IONUInt logPosition, IONTime timestamp, IIONValue? logValue)
    {
        LogPosition = logPosition;
        Timestamp = timestamp;
        LogValue = logValue;
    }

    public IONUInt LogPosition { get; private set; }

    public IONTime Timestamp { get; private set; }

    public IIONValue? LogValue { get; private set; }

    public int BinaryLength => Image().Length;

    public int ParseBinaryImage(byte[] buffer, int startIndex, int length) =>
        IONBinary.Parse(buffer, startIndex, length, reader =>
        {
            LogPosition = reader.ReadUInt32();
            Timestamp = new DateTime(reader.ReadInt64());
            LogValue = IONBinary.Read(reader);
        });

    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        byte[] image = Image();
        image.CopyTo(buffer, startIndex);
        return image.Length;
    }

    private byte[] Image() =>
        IONBinary.Image(writer =>
        {
            writer.Write(LogPosition.Value);
            writer.Write(Timestamp.Value.Ticks);
            IONBinary.Write(writer, LogValue);
        });
}

/// <summary>
/// The records returned by one log read.
/// </summary>
public class IONLogArray
{
    private readonly IONLogRecord[] m_records;

    public IONLogArray(int length)
    {
        m_records = new IONLogRecord[length];
    }

    internal IONLogArray(IONLogRecord[] records)
    {
        m_records = records;
    }

    public int Length => m_records.Length;

    public IONLogRecord this[int index] => m_records[index];
}

/// <summary>
/// A data stream that carries one value, its key data.
/// </summary>
public class IONDataStream : ISupportBinaryImage
{
    public IIONValue? KeyData { get; set; }

    public IONList KeyDataList => KeyData as IONList ?? throw new InvalidOperationException("The data stream holds no list.");

    /// <summary>
    /// Gets or sets the length of the stream's image; when set, a parse reads no further.
    /// </summary>
    public ushort DataStreamLength { get; set; }

    public int BinaryLength => Image().Length;

    public int ParseBinaryImage(byte[] buffer, int startIndex, int length) =>
        IONBinary.Parse(buffer, startIndex, DataStreamLength > 0 ? Math.Min(length, DataStreamLength) : length, reader => KeyData = IONBinary.Read(reader));

    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        byte[] image = Image();
        image.CopyTo(buffer, startIndex);
        return image.Length;
    }

    private byte[] Image() => IONBinary.Image(writer => IONBinary.Write(writer, KeyData));
}
