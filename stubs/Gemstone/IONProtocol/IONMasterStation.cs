// Stand-in for the ION meter (a device) and the Gemstone master station that talks to it. The
// connection string names a meter image, a JSON file (file=<path>); every read answers from that
// image and from nothing else. See README.md for the image's layout.
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gemstone.Communication;
using Gemstone.IONProtocol.IONClasses;
using Gemstone.IONProtocol.IONStructureTypes;

namespace Gemstone.IONProtocol;

/// <summary>
/// Class of an ION manager, module or register.
/// </summary>
public enum IONClassType : uint
{
    Default,
    Disturbance,
    Disturbance2,
    DisturbanceData,
    DisturbanceData2,
    Transient,
    Setpoint,
    Sag,
    Notification,
    Snapshot,
    IONEventLogModuleManager,
    Waveform,
    Power,
    DataRecorder,
    BoundedIntRegister,
    StringRegister,
    Setup1
}

/// <summary>
/// Method that an <see cref="IONProgram"/> runs on a handle.
/// </summary>
public enum IONMethod
{
    /// <summary>
    /// Reads the class of the handle.
    /// </summary>
    ReadNative
}

/// <summary>
/// One method call on one handle, made by <see cref="IONMasterStation.CreateProgram"/>.
/// </summary>
public class IONProgram(ushort handle, IONMethod method)
{
    public ushort Handle { get; } = handle;

    public IONMethod Method { get; } = method;
}

public enum IONExceptionCode
{
    /// <summary>
    /// The range read holds no value.
    /// </summary>
    RangeError,

    /// <summary>
    /// The device holds nothing under the handle.
    /// </summary>
    InvalidHandle
}

/// <summary>
/// An exception reported by the device.
/// </summary>
public class IONException(IONExceptionCode exceptionCode)
{
    public IONExceptionCode ExceptionCode { get; } = exceptionCode;
}

/// <summary>
/// Thrown when the device answers a request with an exception.
/// </summary>
public class IONApplicationLayerException(IONException ionException, string message) : Exception(message)
{
    public IONException IONException { get; } = ionException;

    internal IONApplicationLayerException(IONExceptionCode code, string message) : this(new IONException(code), message)
    {
    }
}

/// <summary>
/// Connection to one ION meter.
/// </summary>
public class IONMasterStation : IDisposable
{
    private static readonly JsonSerializerOptions s_imageOptions = new() { Converters = { new JsonStringEnumConverter() } };

    private MeterImage? m_image;

    /// <summary>
    /// Gets or sets the connection string: <c>file=&lt;path of the meter image&gt;</c>.
    /// </summary>
    public string? ConnectionString { get; set; }

    public TransportProtocol Protocol { get; set; }

    /// <summary>
    /// Gets or sets the response timeout in milliseconds; the image answers at once.
    /// </summary>
    public int ResponseFrameTimeout { get; set; }

    public int MaxRetries { get; set; }

    public event EventHandler? ConnectionEstablished;

    public event EventHandler<EventArgs<Exception>>? ProcessException;

    internal MeterImage Image => m_image ?? throw new InvalidOperationException("The master station is not connected.");

    /// <summary>
    /// Loads the meter image and raises <see cref="ConnectionEstablished"/>; when the image cannot
    /// be loaded, raises <see cref="ProcessException"/> instead.
    /// </summary>
    public void Connect()
    {
        try
        {
            string path = (ConnectionString ?? "").Split(';')
                .Select(setting => setting.Split('=', 2))
                .Where(setting => setting.Length == 2 && setting[0].Trim().Equals("file", StringComparison.OrdinalIgnoreCase))
                .Select(setting => setting[1].Trim())
                .FirstOrDefault() ?? throw new ArgumentException("The connection string names no meter image (file=<path>).");

            m_image = JsonSerializer.Deserialize<MeterImage>(File.ReadAllText(path), s_imageOptions) ?? throw new InvalidDataException($"The meter image {path} is empty.");
        }
        catch (Exception ex)
        {
            ProcessException?.Invoke(this, new EventArgs<Exception>(ex));
            return;
        }

        ConnectionEstablished?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        m_image = null;
        GC.SuppressFinalize(this);
    }

    public bool TryGetManagerClass(IONClassType classType, [NotNullWhen(true)] out IONManagerClass? manager)
    {
        ManagerImage? image = Image.Managers.FirstOrDefault(candidate => candidate.ClassType == classType);
        manager = image is null ? null : new IONManagerClass(image);
        return manager is not null;
    }

    /// <summary>
    /// Gives the class object for a handle; nothing is read until one of its reads is called.
    /// </summary>
    public T GetRegisterClass<T>(IONUInt handle) where T : IONRegisterClass, new() =>
        new() { Station = this, Handle = handle };

    public IONProgram CreateProgram(ushort handle, IONMethod method) => new(handle, method);

    public Task<IIONValue> ExecuteProgramAsync(IONProgram program) =>
        program.Method switch
        {
            IONMethod.ReadNative => Task.FromResult<IIONValue>((IONUInt)(uint)FindRegister(program.Handle).ClassType),
            _ => throw new NotSupportedException($"Method {program.Method} is not supported.")
        };

    public Task<DateTime> QueryCurrentTimeAsync() => Task.FromResult(Image.Time);

    internal RegisterImage FindRegister(uint handle) =>
        Image.Registers.FirstOrDefault(register => register.Handle == handle) ?? throw InvalidHandle(handle);

    internal LogImage FindLog(uint handle) =>
        Image.Logs.FirstOrDefault(log => log.Handle == handle) ?? throw InvalidHandle(handle);

    private static IONApplicationLayerException InvalidHandle(uint handle) =>
        new(IONExceptionCode.InvalidHandle, $"The meter holds nothing under handle 0x{handle:X}.");
}

#region [ Meter image ]

internal sealed class MeterImage
{
    public DateTime Time { get; set; }
    public List<ManagerImage> Managers { get; set; } = [];
    public List<RegisterImage> Registers { get; set; } = [];
    public List<LogImage> Logs { get; set; } = [];
}

internal sealed class ManagerImage
{
    public IONClassType ClassType { get; set; }
    public string Label { get; set; } = "";
    public List<ModuleImage> Modules { get; set; } = [];
}

internal sealed class ModuleImage
{
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public uint[] SetupHandles { get; set; } = [];
    public uint[] InputHandles { get; set; } = [];
    public uint[] OutputHandles { get; set; } = [];
}

internal sealed class RegisterImage
{
    public uint Handle { get; set; }
    public IONClassType ClassType { get; set; }
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public JsonElement Value { get; set; }
}

internal sealed class LogImage
{
    public uint Handle { get; set; }

    /// <summary>
    /// Position of the next record to be written.
    /// </summary>
    public uint Position { get; set; }

    /// <summary>
    /// Largest position before the log wraps to 0.
    /// </summary>
    public uint Rollover { get; set; }

    public List<RecordImage> Records { get; set; } = [];
}

internal sealed class RecordImage
{
    public uint Position { get; set; }
    public DateTime Timestamp { get; set; }
    public WaveformImage? Waveform { get; set; }
    public EventImage? Event { get; set; }
    public List<JsonElement>? Values { get; set; }

    public IONLogRecord ToLogRecord()
    {
        IIONValue? value = null;

        if (Waveform is not null)
            value = new IONWaveform(Waveform.SamplingFrequency, Waveform.TimeOfFirstPoint, Waveform.SamplePoints);
        else if (Event is not null)
            value = new IONEvent(Event.Cause, Event.Effect);
        else if (Values is not null)
        {
            IONList list = new(Values.Count);

            for (int i = 0; i < Values.Count; i++)
                list[i] = ToValue(Values[i]);

            value = list;
        }

        return new IONLogRecord(Position, Timestamp, value);
    }

    /// <summary>
    /// Numbers become floats, strings strings and booleans booleans.
    /// </summary>
    internal static IIONValue ToValue(JsonElement element) =>
        element.ValueKind switch
        {
            JsonValueKind.String => new IONString(element.GetString()!),
            JsonValueKind.True or JsonValueKind.False => new IONBool(element.GetBoolean()),
            _ => new IONFloat(element.GetDouble())
        };
}

internal sealed class WaveformImage
{
    public double SamplingFrequency { get; set; }
    public DateTime TimeOfFirstPoint { get; set; }
    public double[] SamplePoints { get; set; } = [];
}

internal sealed class EventImage
{
    public string? Cause { get; set; }
    public string? Effect { get; set; }
}

#endregion
