namespace FenraLin.Hosting;

using System.Collections.Concurrent;

/// <summary>
/// A dedicated background thread that runs the hosts' work one item at a time. It installs its
/// own synchronization context under the work loop, so awaits started on it resume on it.
/// </summary>
public sealed class HostLoop : IHostThread, IDisposable
{
    /// <summary>
    /// Each item is a callback and its state, run in the order added; Dispose closes it so the loop
    /// below drains what is left and ends.
    /// </summary>
    private readonly BlockingCollection<(SendOrPostCallback Run, object? State)> _work = new();
    private readonly Thread _thread;

    public HostLoop(string name = "MC hosts")
    {
        // Background, so a loop still waiting for work never keeps the process alive.
        _thread = new Thread(Loop) { IsBackground = true, Name = name };
        _thread.Start();
    }

    public bool IsCurrent => Thread.CurrentThread == _thread;

    private void Loop()
    {
        // Set on the loop thread before any item runs, so awaits inside items capture this context
        // and resume here.
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        foreach (var (run, state) in _work.GetConsumingEnumerable())
        {
            try { run(state); }
            // A faulted item is reported and dropped; the loop keeps running rather than
            // tearing the host down over a caller's exception.
            catch (Exception ex) { Failed?.Invoke(ex); }
        }
    }

    public event Action<Exception>? Failed;

    private void Queue(SendOrPostCallback run, object? state) => TryQueue(run, state);

    private bool TryQueue(SendOrPostCallback run, object? state)
    {
        try { _work.Add((run, state)); return true; }
        // The collection is closed: the loop has been disposed. Work still arriving is
        // racing shutdown; callers that wait on it decide what to do instead.
        catch (InvalidOperationException) { return false; }
    }

    public void Post(Action action) => Queue(_ => action(), null);

    public Task<T> InvokeAsync<T>(Func<Task<T>> action)
    {
        // Continuations run asynchronously so a caller's continuation is not run inline on the
        // host thread when the result is set.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The action starts on the host; its await continuations come back through the host's
        // context, and the task completes only when the whole async body does.
        if (!TryQueue(async _ =>
        {
            try { done.SetResult(await action()); }
            catch (Exception ex) { done.SetException(ex); }
        }, null))
            done.TrySetException(new ObjectDisposedException(nameof(HostLoop)));
        return done.Task;
    }

    public Task InvokeAsync(Func<Task> action)
        => InvokeAsync(async () => { await action(); return true; });

    public void Dispose() => _work.CompleteAdding();

    /// <summary>
    /// Serialises everything onto the host. Post fires and the producer carries on; Send waits.
    /// A Send issued on the host itself runs inline, because the host is the one place no other
    /// item can be running, and the alternative is a wait for work that may be queued behind the
    /// very thing asking for it.
    /// </summary>
    private sealed class Context : SynchronizationContext
    {
        private readonly HostLoop _loop;

        public Context(HostLoop loop) => _loop = loop;

        // Once the loop is closed, a continuation runs on the pool so its async body can finish.
        public override void Post(SendOrPostCallback d, object? state)
        {
            if (!_loop.TryQueue(d, state)) base.Post(d, state);
        }

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (_loop.IsCurrent) { d(state); return; }
            // Waits on the producer's thread; the inline branch above keeps the host from waiting
            // on itself.
            using var done = new ManualResetEventSlim();
            Exception? failed = null;
            if (!_loop.TryQueue(_ =>
            {
                try { d(state); } catch (Exception ex) { failed = ex; } finally { done.Set(); }
            }, null))
                throw new ObjectDisposedException(nameof(HostLoop));
            done.Wait();
            // The item's exception is rethrown on the sending thread.
            if (failed is not null) throw failed;
        }

        /// <summary>
        /// The context holds no per-call state, so one instance serves every capture.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }
}
