// Stand-in for the Gemstone ION protocol library: the manager, module and register classes of an
// ION meter, answering from the meter image that IONMasterStation loaded. See README.md.
using System.Text.Json;
using Gemstone.IONProtocol.IONStructureTypes;

namespace Gemstone.IONProtocol.IONClasses;

/// <summary>
/// A manager of the meter: a class of modules.
/// </summary>
public class IONManagerClass
{
    private readonly ManagerImage m_image;

    internal IONManagerClass(ManagerImage image)
    {
        m_image = image;
    }

    public IONClassType ClassType => m_image.ClassType;

    public Task<IONString> ReadLabelAsync() => Task.FromResult<IONString>(m_image.Label);

    public Task<IONModuleClass[]> GetModuleClassesAsync() =>
        Task.FromResult(m_image.Modules.Select(module => new IONModuleClass(module)).ToArray());
}

/// <summary>
/// A module of the meter, with its setup, input and output handles.
/// </summary>
public class IONModuleClass
{
    private readonly ModuleImage m_image;

    internal IONModuleClass(ModuleImage image)
    {
        m_image = image;
    }

    public Task<IONString> ReadNameAsync() => Task.FromResult<IONString>(m_image.Name);

    public Task<IONString> ReadLabelAsync() => Task.FromResult<IONString>(m_image.Label);

    public Task<IONUIntArray> ReadSetupHandlesAsync() => Task.FromResult(new IONUIntArray(m_image.SetupHandles));

    public Task<IONUIntArray> ReadInputHandlesAsync() => Task.FromResult(new IONUIntArray(m_image.InputHandles));

    public Task<IONUIntArray> ReadOutputHandlesAsync() => Task.FromResult(new IONUIntArray(m_image.OutputHandles));
}

/// <summary>
/// A register of the meter, found by its handle. Reads of a handle that the meter does not hold
/// throw <see cref="IONApplicationLayerException"/>.
/// </summary>
public class IONRegisterClass : IIONClass
{
    internal IONMasterStation Station { get; init; } = null!;

    internal IONUInt Handle { get; init; }

    private protected RegisterImage Register => Station.FindRegister(Handle);

    public Task<IONString> ReadNameAsync() => Task.FromResult<IONString>(Register.Name);

    public Task<IONString> ReadLabelAsync() => Task.FromResult<IONString>(Register.Label);
}

public class IONNumericVariableClass : IONRegisterClass
{
    public Task<IONNumeric> ReadValueAsync() =>
        Task.FromResult(new IONNumeric(RecordImage.ToValue(Register.Value)));
}

public class IONNumericBoundedClass : IONNumericVariableClass
{
}

public class IONNumericArrayClass : IONRegisterClass
{
}

public class IONStringClass : IONRegisterClass
{
    public Task<IONString> ReadValueAsync() => Task.FromResult(ReadString(Register.Value));

    internal static IONString ReadString(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();
}

public class IONEnumeratedClass : IONRegisterClass
{
    public Task<IONString> ReadValueAsync() => Task.FromResult(IONStringClass.ReadString(Register.Value));
}

public class IONBooleanClass : IONRegisterClass
{
    public Task<IONBool> ReadValueAsync() => Task.FromResult(new IONBool(Register.Value.GetBoolean()));
}

/// <summary>
/// A log of the meter.
/// </summary>
public class IONLogClass : IONRegisterClass
{
    private LogImage Log => Station.FindLog(Handle);

    public Task<IONUInt> ReadPositionAsync() => Task.FromResult<IONUInt>(Log.Position);

    public Task<IONUInt> ReadRolloverAsync() => Task.FromResult<IONUInt>(Log.Rollover);

    /// <summary>
    /// Gives the records whose positions lie from the range's start to its end inclusive, wrapping
    /// past the rollover to 0 when the start is after the end; throws a range error when there is
    /// none.
    /// </summary>
    public Task<IONLogArray> ReadValueAsync(IONRange range)
    {
        LogImage log = Log;
        uint start = range.Start, end = range.End;

        bool InRange(uint position) => start <= end ? start <= position && position <= end : start <= position || position <= end;
        ulong Distance(uint position) => position >= start ? position - start : (ulong)log.Rollover + 1 - start + position;

        IONLogRecord[] records = log.Records
            .Where(record => InRange(record.Position))
            .OrderBy(record => Distance(record.Position))
            .Select(record => record.ToLogRecord())
            .ToArray();

        if (records.Length == 0)
            throw new IONApplicationLayerException(IONExceptionCode.RangeError, $"No records from {start} to {end} in log 0x{(uint)Handle:X}.");

        return Task.FromResult(new IONLogArray(records));
    }
}

public class IONEventLogClass : IONLogClass
{
}
