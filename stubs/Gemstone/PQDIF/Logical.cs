// Stand-in for the Gemstone PQDIF library: the logical model that the observation builders fill,
// and a writer that prints it as readable text. This is a readable stand-in, not the IEEE 1159.3
// binary format. See README.md.
using System.Globalization;
using Gemstone.PQDIF.Physical;

namespace Gemstone.PQDIF.Logical;

public enum QuantityMeasured
{
    None,
    Voltage,
    Current,
    Frequency
}

public enum Phase
{
    None,
    AN,
    BN,
    CN,
    AB,
    BC,
    CA
}

public enum QuantityUnits
{
    None,
    Volts,
    Amps,
    Seconds,
    Hertz
}

/// <summary>
/// Identifiers of the kinds of value that a series holds.
/// </summary>
public static class SeriesValueType
{
    public static readonly Guid Time = new("4d6f3a62-1c5e-4b0a-9f43-0c8e2a7d1b01");
    public static readonly Guid Val = new("4d6f3a62-1c5e-4b0a-9f43-0c8e2a7d1b02");
    public static readonly Guid Avg = new("4d6f3a62-1c5e-4b0a-9f43-0c8e2a7d1b05");

    internal static string ToName(Guid valueTypeID) =>
        valueTypeID == Time ? nameof(Time) :
        valueTypeID == Val ? nameof(Val) :
        valueTypeID == Avg ? nameof(Avg) :
        valueTypeID.ToString();
}

/// <summary>
/// The device that recorded the data, with its channel definitions.
/// </summary>
public class DataSourceRecord(string name)
{
    public string Name { get; } = name;

    public List<ChannelDefinition> ChannelDefinitions { get; } = [];
}

public class ChannelDefinition(string channelName, QuantityMeasured quantityMeasured, Phase phase)
{
    public string ChannelName { get; } = channelName;

    public QuantityMeasured QuantityMeasured { get; } = quantityMeasured;

    public Phase Phase { get; } = phase;

    public List<SeriesDefinition> SeriesDefinitions { get; } = [];
}

public class SeriesDefinition(Guid valueTypeID, QuantityUnits quantityUnits)
{
    public Guid ValueTypeID { get; } = valueTypeID;

    public QuantityUnits QuantityUnits { get; } = quantityUnits;

    public Guid QuantityCharacteristicID { get; set; }

    public short? HarmonicGroup { get; set; }
}

/// <summary>
/// The data recorded from one data source, starting at <see cref="StartTime"/>.
/// </summary>
public class ObservationRecord(DataSourceRecord dataSource)
{
    public DataSourceRecord DataSource { get; } = dataSource;

    public DateTime StartTime { get; set; }

    public List<ChannelInstance> ChannelInstances { get; } = [];
}

public class ChannelInstance(ChannelDefinition definition)
{
    public ChannelDefinition Definition { get; } = definition;

    public List<SeriesInstance> SeriesInstances { get; } = [];
}

/// <summary>
/// The values of one series; a time series holds seconds since the observation's start.
/// </summary>
public class SeriesInstance(SeriesDefinition definition, IReadOnlyList<double> values)
{
    public SeriesDefinition Definition { get; } = definition;

    public IReadOnlyList<double> Values { get; } = values;
}

public class ContainerRecord
{
    private ContainerRecord()
    {
    }

    public string FileName { get; set; } = "";

    public CompressionStyle CompressionStyle { get; set; }

    public CompressionAlgorithm CompressionAlgorithm { get; set; }

    public static ContainerRecord CreateContainerRecord() => new();
}

/// <summary>
/// Writes records to a file as readable text.
/// </summary>
public sealed class LogicalWriter(string filePath) : IAsyncDisposable
{
    private readonly StreamWriter m_writer = File.CreateText(filePath);

    public async Task WriteAsync(ContainerRecord container)
    {
        await m_writer.WriteLineAsync("PQDIF stand-in: readable text, not the IEEE 1159.3 binary format");
        await m_writer.WriteLineAsync($"Container: {container.FileName} (compression {container.CompressionStyle}, {container.CompressionAlgorithm})");
    }

    /// <summary>
    /// Writes the observation; with <paramref name="writeChildRecords"/> its data source is named too.
    /// </summary>
    public async Task WriteAsync(ObservationRecord observation, bool writeChildRecords)
    {
        string dataSource = writeChildRecords ? $", data source {observation.DataSource.Name}" : "";
        await m_writer.WriteLineAsync(FormattableString.Invariant($"Observation: start {observation.StartTime:yyyy-MM-dd HH:mm:ss.fffffff}{dataSource}"));

        foreach (ChannelInstance channel in observation.ChannelInstances)
        {
            ChannelDefinition definition = channel.Definition;
            await m_writer.WriteLineAsync($"Channel {definition.ChannelName}: {definition.QuantityMeasured} {definition.Phase}");

            foreach (SeriesInstance series in channel.SeriesInstances)
            {
                string values = string.Join(" ", series.Values.Select(value => value.ToString(CultureInfo.InvariantCulture)));
                await m_writer.WriteLineAsync($"  Series {SeriesValueType.ToName(series.Definition.ValueTypeID)} ({series.Definition.QuantityUnits}): {values}");
            }
        }
    }

    public ValueTask DisposeAsync() => m_writer.DisposeAsync();
}
