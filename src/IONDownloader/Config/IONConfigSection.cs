/*
 * Holds one module's register names and values in the order they were added. It renders them as a
 * bracketed header line followed by one name=value line per register. Length is used to drop empty
 * sections and to count registers for logging.
 */
using Gemstone.IONProtocol;

namespace IONDownloader.Config;

public class IONConfigSection
{
    #region [ Properties ]

    public int Length => Values.Count;
    public string Name => SectionHeader;
    private string SectionHeader { get; }
    private List<Tuple<string, IIONNativeType>> Values { get; }

    #endregion

    #region [ Constructors ]

    public IONConfigSection(string moduleLabel)
    {
        Values = new();
        SectionHeader = moduleLabel ?? "";
    }

    #endregion

    #region [ Methods ]

    public void AddValue(IIONNativeType value, string name)
    {
        Values.Add(new(name, value));
    }

    public override string ToString()
    {
        // Does not end with a newline; the caller adds one after each reader's block.
        return $"[{SectionHeader}]{Environment.NewLine}" +
               string.Join(Environment.NewLine, Values.Select(value => $"{value.Item1}={value.Item2}"));
    }

    #endregion
}
