/*
 * Loads trend channel mappings from a JSON file. The file is deserialized into an array of
 * ParsedMapping entries, and each entry that has a quantity definition becomes an immutable
 * TrendChannelMapping. The mappings are streamed one at a time, each with a sequential order
 * number.
 */
using Gemstone.IONProtocol;
using Gemstone.PQDIF.Logical;

namespace IONDownloader.Trends;

public class TrendChannelMapping(IONUInt? handle, List<string> labels, PQDIFTrendQuantity quantityDefinition, double conversionFactor, int order)
{
    public IONUInt? Handle { get; } = handle;
    public List<string> Labels { get; } = labels;
    public PQDIFTrendQuantity QuantityDefinition { get; } = quantityDefinition;
    public double ConversionFactor { get; } = conversionFactor;
    public int Order { get; } = order;

    public static async IAsyncEnumerable<TrendChannelMapping> ReadMappingsAsync(string filePath)
    {
        using Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);

        ParsedMapping[]? parsedMappings = await System.Text.Json.JsonSerializer.DeserializeAsync<ParsedMapping[]>(stream);
        // Only kept mappings are counted, so skipped entries leave no gap: with three entries
        // where the second lacks a quantity definition, the orders are 0 and 1.
        int mappingOrder = 0;
        
        // A JSON document that is just null yields no mappings instead of failing.
        if (parsedMappings is not null)
        {
            foreach (ParsedMapping mapping in parsedMappings)
            {
                if (mapping.QuantityDefinition is not null)
                {
                    yield return new TrendChannelMapping(
                        mapping.Handle is not null ? (IONUInt)mapping.Handle : null,
                        mapping.Labels,
                        mapping.QuantityDefinition,
                        mapping.ConversionFactor,
                        order: mappingOrder++
                    );
                }
            }
        }
    }

    private class ParsedMapping
    {
        public uint? Handle { get; set; }
        public List<string> Labels { get; set; } = [];
        public PQDIFTrendQuantity? QuantityDefinition { get; set; }
        /// <summary>
        /// Defaults to 1.0 when the JSON omits the factor.
        /// </summary>
        public double ConversionFactor { get; set; } = 1.0;
    }
}
