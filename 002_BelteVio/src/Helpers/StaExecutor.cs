/*
 * Runs delegates in order on one dedicated background STA thread that drains a blocking queue.
 * Invoke waits up to a timeout, returns false if it expires (the delegate may still run later) and
 * rethrows the delegate's exception; Post does not wait, and its exceptions are dropped. After
 * Dispose, queued items still run.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace BelteVio.Helpers;

public sealed class StaExecutor : IDisposable
{
    private readonly Thread _thread;
    private int _staThreadId;
    private readonly BlockingCollection<Action> _queue = new();

    public StaExecutor()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "StaExecutor" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private void Run()
    {
        _staThreadId = Environment.CurrentManagedThreadId;
        foreach (var item in _queue.GetConsumingEnumerable())
            try { item(); } catch { }
    }

    public bool Invoke(Action action, TimeSpan timeout)
    {
        // Calls from the STA thread itself run inline, since queuing and waiting there would block
        // until the timeout.
        if (Environment.CurrentManagedThreadId == _staThreadId)
        {
            action();
            return true;
        }
        using var done = new ManualResetEventSlim(false);
        Exception? err = null;
        _queue.Add(() =>
        {
            try { action(); }
            catch (Exception ex) { err = ex; }
            finally { done.Set(); }
        });
        bool ok = done.Wait(timeout);
        if (ok && err is not null) throw err;
        return ok;
    }

    public void Post(Action action) => _queue.Add(action);

    public void Dispose() => _queue.CompleteAdding();
}
