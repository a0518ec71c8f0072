namespace FenraLin.Hosting;

/// <summary>
/// The invoke seam — the main thread posts work and awaits; Post, never Invoke
/// with a reply callback, so no shutdown race hangs the awaiter. Every
/// bridge holds one, which is why the resolver above them never branches on who
/// it is talking to.
/// </summary>
public interface IHostThread
{
    /// <summary>
    /// Queues the action on the main thread and returns at once, without waiting for it to run.
    /// </summary>
    void Post(Action action);

    /// <summary>Await on the main thread — posts return answers to a reader thread.</summary>
    Task<T> InvokeAsync<T>(Func<Task<T>> action);
}
