// Stand-in for the Gemstone common library: the generic event arguments that IONMasterStation
// raises. See README.md.
namespace Gemstone;

/// <summary>
/// Event arguments that carry one value.
/// </summary>
public class EventArgs<T>(T argument) : EventArgs
{
    /// <summary>
    /// Gets the value carried by the event.
    /// </summary>
    public T Argument { get; } = argument;
}
