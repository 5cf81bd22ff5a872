// Stand-in for the Gemstone ION protocol library: the ION value types as the downloader uses them,
// and the binary image of each, which the log cache and the journals store. See README.md.
using System.Globalization;
using Gemstone.IO.Parsing;
using Gemstone.IONProtocol.IONStructureTypes;

namespace Gemstone.IONProtocol;

/// <summary>
/// Kind of an ION value; also the tag of the value in a binary image.
/// </summary>
public enum IONType : byte
{
    Boolean = 1,
    Int,
    UInt,
    Float,
    String,
    List,
    Event,
    Waveform,
    Numeric
}

/// <summary>
/// A value read from an ION device.
/// </summary>
public interface IIONValue
{
    IONType Type { get; }

    object Value { get; }
}

/// <summary>
/// A value that a register holds natively.
/// </summary>
public interface IIONNativeType : IIONValue
{
}

/// <summary>
/// An unsigned integer, such as a handle or a log position. Its binary image is big-endian,
/// <see cref="BinaryLength"/> bytes long (4 unless set).
/// </summary>
public struct IONUInt : IIONValue, ISupportBinaryImage
{
    private int m_binaryLength;

    public IONUInt(uint value)
    {
        Value = value;
    }

    public uint Value { get; private set; }

    public int BinaryLength
    {
        readonly get => m_binaryLength == 0 ? 4 : m_binaryLength;
        set => m_binaryLength = value;
    }

    public readonly IONType Type => IONType.UInt;

    readonly object IIONValue.Value => Value;

    public static IONUInt OfLength(int binaryLength) => new() { BinaryLength = binaryLength };

    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        if (length < BinaryLength)
            throw new ArgumentOutOfRangeException(nameof(length), $"An IONUInt image needs {BinaryLength} bytes, got {length}.");

        uint value = 0;

        for (int i = 0; i < BinaryLength; i++)
            value = value << 8 | buffer[startIndex + i];

        Value = value;
        return BinaryLength;
    }

    public readonly int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        for (int i = 0; i < BinaryLength; i++)
            buffer[startIndex + i] = (byte)(Value >> 8 * (BinaryLength - 1 - i));

        return BinaryLength;
    }

    public override readonly string ToString() => Value.ToString(CultureInfo.InvariantCulture);

    public static implicit operator uint(IONUInt value) => value.Value;

    public static implicit operator IONUInt(uint value) => new(value);
}

/// <summary>
/// A signed integer.
/// </summary>
public readonly struct IONInt(int value) : IIONValue
{
    public int Value { get; } = value;

    public IONType Type => IONType.Int;

    object IIONValue.Value => Value;
}

/// <summary>
/// A floating-point number.
/// </summary>
public readonly struct IONFloat(double value) : IIONValue
{
    public double Value { get; } = value;

    public IONType Type => IONType.Float;

    object IIONValue.Value => Value;
}

/// <summary>
/// A boolean.
/// </summary>
public readonly struct IONBool(bool value) : IIONValue
{
    public bool Value { get; } = value;

    public IONType Type => IONType.Boolean;

    object IIONValue.Value => Value;

    public static explicit operator bool(IONBool value) => value.Value;
}

/// <summary>
/// A string.
/// </summary>
public sealed class IONString(string value) : IIONNativeType
{
    public string Value { get; } = value;

    public IONType Type => IONType.String;

    object IIONValue.Value => Value;

    public override string ToString() => Value;

    public static implicit operator string(IONString value) => value.Value;

    public static implicit operator IONString(string value) => new(value);
}

/// <summary>
/// A numeric register value: a boolean, integer or floating-point value.
/// </summary>
public sealed class IONNumeric(IIONValue value) : IIONNativeType
{
    public IONType Type => IONType.Numeric;

    public object Value => value.Value;

    public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";

    public static implicit operator IONNumeric(IONBool value) => new(value);

    public static implicit operator IONNumeric(IONInt value) => new(value);

    public static implicit operator IONNumeric(IONUInt value) => new(value);

    public static implicit operator IONNumeric(IONFloat value) => new(value);
}

/// <summary>
/// A point in time on the meter's clock. Converts from <see cref="DateTime"/> implicitly; equality
/// and ordering follow the time.
/// </summary>
public sealed class IONTime(DateTime value) : IEquatable<IONTime>
{
    public DateTime Value { get; } = value;

    public DateTime ToDateTime() => Value;

    public bool Equals(IONTime? other) => other is not null && Value == other.Value;

    public override bool Equals(object? obj) => Equals(obj as IONTime);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString("o", CultureInfo.InvariantCulture);

    public static implicit operator IONTime(DateTime value) => new(value);

    public static explicit operator DateTime(IONTime value) => value.Value;

    /// <summary>
    /// Gives the time as ticks.
    /// </summary>
    public static explicit operator ulong(IONTime value) => (ulong)value.Value.Ticks;

    public static TimeSpan operator -(IONTime left, IONTime right) => left.Value - right.Value;

    public static bool operator ==(IONTime? left, IONTime? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(IONTime? left, IONTime? right) => !(left == right);

    public static bool operator <(IONTime left, IONTime right) => left.Value < right.Value;

    public static bool operator >(IONTime left, IONTime right) => left.Value > right.Value;

    public static bool operator <=(IONTime left, IONTime right) => left.Value <= right.Value;

    public static bool operator >=(IONTime left, IONTime right) => left.Value >= right.Value;
}

/// <summary>
/// A list of handles.
/// </summary>
public class IONUIntArray : IEnumerable<IONUInt>
{
    private readonly IONUInt[] m_values;

    public IONUIntArray(int length)
    {
        m_values = new IONUInt[length];
    }

    internal IONUIntArray(IEnumerable<uint> values)
    {
        m_values = values.Select(value => (IONUInt)value).ToArray();
    }

    public int Length => m_values.Length;

    public IONUInt this[int index] => m_values[index];

    public IEnumerator<IONUInt> GetEnumerator() => ((IEnumerable<IONUInt>)m_values).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// A range of log positions, both ends included.
/// </summary>
public class IONRange(IONUInt start, IONUInt end)
{
    public IONUInt Start { get; } = start;

    public IONUInt End { get; } = end;
}

/// <summary>
/// Writes and reads ION values as tagged binary images.
/// </summary>
internal static class IONBinary
{
    internal static byte[] Image(Action<BinaryWriter> write)
    {
        using MemoryStream stream = new();

        using (BinaryWriter writer = new(stream))
            write(writer);

        return stream.ToArray();
    }

    internal static int Parse(byte[] buffer, int startIndex, int length, Action<BinaryReader> read)
    {
        using BinaryReader reader = new(new MemoryStream(buffer, startIndex, length));
        read(reader);
        return (int)reader.BaseStream.Position;
    }

    internal static void Write(BinaryWriter writer, IIONValue? value)
    {
        writer.Write((byte)(value?.Type ?? 0));

        switch (value)
        {
            case null:
                break;
            case IONBool boolValue:
                writer.Write(boolValue.Value);
                break;
            case IONInt intValue:
                writer.Write(intValue.Value);
                break;
            case IONUInt uintValue:
                writer.Write(uintValue.Value);
                break;
            case IONFloat floatValue:
                writer.Write(floatValue.Value);
                break;
            case IONString stringValue:
                writer.Write(stringValue.Value);
                break;
            case IONList list:
                writer.Write(list.Length);

                foreach (IIONValue item in list)
                    Write(writer, item);

                break;
            case IONEvent eventValue:
                WriteNullable(writer, eventValue.CauseValue);
                WriteNullable(writer, eventValue.EffectValue);
                break;
            case IONWaveform waveform:
                writer.Write(waveform.SamplingFrequency);
                writer.Write(waveform.TimeOfFirstPoint?.Value.Ticks ?? -1L);
                writer.Write(waveform.SamplePoints?.Length ?? -1);

                foreach (double point in waveform.SamplePoints ?? [])
                    writer.Write(point);

                break;
            default:
                throw new NotSupportedException($"No binary image for ION values of type {value.Type}.");
        }
    }

    internal static IIONValue? Read(BinaryReader reader)
    {
        byte type = reader.ReadByte();

        switch ((IONType)type)
        {
            case 0:
                return null;
            case IONType.Boolean:
                return new IONBool(reader.ReadBoolean());
            case IONType.Int:
                return new IONInt(reader.ReadInt32());
            case IONType.UInt:
                return new IONUInt(reader.ReadUInt32());
            case IONType.Float:
                return new IONFloat(reader.ReadDouble());
            case IONType.String:
                return new IONString(reader.ReadString());
            case IONType.List:
            {
                IONList list = new(reader.ReadInt32());

                for (int i = 0; i < list.Length; i++)
                    list[i] = Read(reader)!;

                return list;
            }
            case IONType.Event:
                return new IONEvent(ReadNullable(reader), ReadNullable(reader));
            case IONType.Waveform:
            {
                double samplingFrequency = reader.ReadDouble();
                long ticks = reader.ReadInt64();
                int count = reader.ReadInt32();
                double[]? points = count < 0 ? null : Enumerable.Range(0, count).Select(_ => reader.ReadDouble()).ToArray();
                return new IONWaveform(samplingFrequency, ticks < 0 ? null : new DateTime(ticks), points);
            }
            default:
                throw new InvalidDataException($"Unknown ION value type {type} in binary image.");
        }
    }

    private static void WriteNullable(BinaryWriter writer, string? value)
    {
        writer.Write(value is not null);

        if (value is not null)
            writer.Write(value);
    }

    private static string? ReadNullable(BinaryReader reader) =>
        reader.ReadBoolean() ? reader.ReadString() : null;
}

/// <summary>
/// A class of the device that has a name.
/// </summary>
public interface IIONClass
{
    Task<IONString> ReadNameAsync();
}
