using Gemstone.PQDIF.Logical;
using IONDownloader.Trends;

namespace IONDownloader;

/// <summary>
/// Builds the PQDIF data source record of one device: a channel definition per waveform input or
/// per trend channel.
/// </summary>
public class DataSourceBuilder
{
    public DataSourceBuilder(string deviceAcronym)
    {
        DataSource = new DataSourceRecord(deviceAcronym);
    }

    public DataSourceRecord DataSource { get; }

    /// <summary>
    /// Adds a channel named by the input's label, with a time series and a value series. A name
    /// starting with V is a voltage and with I a current; its trailing 1/2/3 or a/b/c is phase A/B/C,
    /// line-to-neutral on a Y meter and line-to-line otherwise for voltages.
    /// </summary>
    public void InsertWaveformChannel(string inputName, string inputLabel, bool isYMeter)
    {
        QuantityMeasured quantity = char.ToUpperInvariant(inputName.FirstOrDefault()) switch
        {
            'V' => QuantityMeasured.Voltage,
            'I' => QuantityMeasured.Current,
            _ => QuantityMeasured.None
        };

        int phaseIndex = Math.Max("123".IndexOf(inputName.LastOrDefault()), "ABC".IndexOf(char.ToUpperInvariant(inputName.LastOrDefault())));
        Phase[] phases = quantity == QuantityMeasured.Voltage && !isYMeter ? [Phase.AB, Phase.BC, Phase.CA] : [Phase.AN, Phase.BN, Phase.CN];
        Phase phase = phaseIndex < 0 ? Phase.None : phases[phaseIndex];

        QuantityUnits units = quantity switch
        {
            QuantityMeasured.Voltage => QuantityUnits.Volts,
            QuantityMeasured.Current => QuantityUnits.Amps,
            _ => QuantityUnits.None
        };

        AddChannel(inputLabel, quantity, phase).SeriesDefinitions.Add(new SeriesDefinition(SeriesValueType.Val, units));
    }

    /// <summary>
    /// Adds the value series of <paramref name="quantity"/> to the channel of its name, which is
    /// created with a time series when it is new.
    /// </summary>
    public void InsertTrendChannel(PQDIFTrendQuantity quantity)
    {
        ChannelDefinition channel = DataSource.ChannelDefinitions.FirstOrDefault(definition => definition.ChannelName == quantity.ChannelName)
            ?? AddChannel(quantity.ChannelName, quantity.QuantityMeasured, quantity.Phase);

        channel.SeriesDefinitions.Add(new SeriesDefinition(quantity.ValueTypeID, quantity.QuantityUnits)
        {
            QuantityCharacteristicID = quantity.QuantityCharacteristicID,
            HarmonicGroup = quantity.HarmonicGroup
        });
    }

    /// <summary>
    /// Adds a channel definition that holds a time series.
    /// </summary>
    private ChannelDefinition AddChannel(string channelName, QuantityMeasured quantity, Phase phase)
    {
        ChannelDefinition channel = new(channelName, quantity, phase);
        channel.SeriesDefinitions.Add(new SeriesDefinition(SeriesValueType.Time, QuantityUnits.Seconds));
        DataSource.ChannelDefinitions.Add(channel);
        return channel;
    }
}
