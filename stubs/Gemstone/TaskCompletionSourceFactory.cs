// Stand-in for the Gemstone threading library: creates task completion sources. See README.md.
namespace Gemstone.Threading;

/// <summary>
/// Creates <see cref="TaskCompletionSource{TResult}"/> instances whose continuations run
/// asynchronously, so that completing one never runs the awaiting code inline.
/// </summary>
public static class TaskCompletionSourceFactory
{
    public static TaskCompletionSource<T> CreateNew<T>() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
