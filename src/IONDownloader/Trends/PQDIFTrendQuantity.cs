/*
 * Holds the PQDIF description of one trend channel; the JSON mapping reader in TrendChannelMapping
 * fills these settable properties, leaving the harmonic group optional.
 */
using Gemstone.PQDIF.Logical;

namespace IONDownloader.Trends;

public class PQDIFTrendQuantity
{
    public string ChannelName { get; set; } = string.Empty;
    public QuantityMeasured QuantityMeasured { get; set; }
    public Phase Phase { get; set; }
    public Guid QuantityCharacteristicID { get; set; }
    public Guid ValueTypeID { get; set; }
    public QuantityUnits QuantityUnits { get; set; }
    public short? HarmonicGroup { get; set; }
}
