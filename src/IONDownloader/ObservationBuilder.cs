using System.Globalization;
using Gemstone.IONProtocol;
using Gemstone.IONProtocol.IONStructureTypes;
using Gemstone.PQDIF.Logical;
using IONDownloader.Trends;

namespace IONDownloader;

/// <summary>
/// Builds one PQDIF observation record over the channels of a data source built by
/// <see cref="DataSourceBuilder"/>.
/// </summary>
public class ObservationBuilder
{
    /// <summary>
    /// Channel instance of each trend channel, with the index of each of its timestamps.
    /// </summary>
    private readonly Dictionary<string, (ChannelInstance Channel, Dictionary<DateTime, int> Indexes)> m_trendingChannels = new();

    /// <param name="dataSource">Data source whose channels the observation fills.</param>
    /// <param name="settings">Not used; callers pass null.</param>
    public ObservationBuilder(DataSourceRecord dataSource, object? settings = null)
    {
        Observation = new ObservationRecord(dataSource);
    }

    public ObservationRecord Observation { get; }

    /// <summary>
    /// Adds the waveform pieces of one input, one after another, to the channel of that name. The
    /// observation starts at the earliest first point of the first input added; the inputs of one
    /// event share their pieces' start times.
    /// </summary>
    public void InsertWaveforms(string channelName, IEnumerable<IONWaveform> waveforms)
    {
        List<IONWaveform> pieces = waveforms.ToList();

        if (Observation.ChannelInstances.Count == 0)
            Observation.StartTime = pieces.Min(piece => piece.TimeOfFirstPoint!.ToDateTime());

        List<double> times = [];
        List<double> values = [];

        foreach (IONWaveform piece in pieces)
        {
            double offset = (piece.TimeOfFirstPoint!.ToDateTime() - Observation.StartTime).TotalSeconds;
            double[] points = piece.SamplePoints ?? [];
            times.AddRange(points.Select((_, index) => offset + index / piece.SamplingFrequency));
            values.AddRange(points);
        }

        ChannelInstance channel = AddChannelInstance(channelName);
        channel.SeriesInstances.Add(new SeriesInstance(FindSeries(channel, SeriesValueType.Time), times));
        channel.SeriesInstances.Add(new SeriesInstance(FindSeries(channel, SeriesValueType.Val), values));
    }

    /// <summary>
    /// Starts the observation at <paramref name="observationStart"/> and gives the channel of that
    /// name its time series.
    /// </summary>
    public void InsertTrendingTimestamps(DateTime observationStart, string channelName, IReadOnlyList<DateTime> timestamps)
    {
        Observation.StartTime = observationStart;
        ChannelInstance channel = AddChannelInstance(channelName);
        channel.SeriesInstances.Add(new SeriesInstance(FindSeries(channel, SeriesValueType.Time), timestamps.Select(timestamp => (timestamp - observationStart).TotalSeconds).ToList()));
        m_trendingChannels[channelName] = (channel, timestamps.Select((timestamp, index) => (timestamp, index)).ToDictionary(pair => pair.timestamp, pair => pair.index));
    }

    /// <summary>
    /// Adds the value series of the quantity's value type: each point's value times
    /// <paramref name="conversionFactor"/> at its timestamp rounded to the nearest minute, NaN where
    /// no point falls.
    /// </summary>
    public void InsertTrendingData(PQDIFTrendQuantity quantity, IEnumerable<IONTrendPoint> points, double conversionFactor)
    {
        (ChannelInstance channel, Dictionary<DateTime, int> indexes) = m_trendingChannels[quantity.ChannelName];
        double[] values = Enumerable.Repeat(double.NaN, indexes.Count).ToArray();

        foreach (IONTrendPoint point in points)
            values[indexes[Round(point.Timestamp.ToDateTime())]] = Convert.ToDouble(point.Value.Value, CultureInfo.InvariantCulture) * conversionFactor;

        channel.SeriesInstances.Add(new SeriesInstance(FindSeries(channel, quantity.ValueTypeID), values));
    }

    private ChannelInstance AddChannelInstance(string channelName)
    {
        ChannelDefinition definition = Observation.DataSource.ChannelDefinitions.FirstOrDefault(channel => channel.ChannelName == channelName)
            ?? throw new InvalidOperationException($"The data source has no channel named \"{channelName}\".");

        ChannelInstance instance = new(definition);
        Observation.ChannelInstances.Add(instance);
        return instance;
    }

    private static SeriesDefinition FindSeries(ChannelInstance channel, Guid valueTypeID) =>
        channel.Definition.SeriesDefinitions.First(series => series.ValueTypeID == valueTypeID);

    /// <summary>
    /// Rounds to the nearest minute within the day, as TrendPoller rounds its timestamps.
    /// </summary>
    private static DateTime Round(DateTime timestamp) =>
        timestamp.Date.AddMinutes(Math.Round((timestamp - timestamp.Date).TotalMinutes));
}
