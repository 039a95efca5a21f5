/*
 * Register stores each client in a shared concurrent dictionary under a fresh Guid, and Broadcast
 * offers the payload to every stored outbox without awaiting. A client leaves the dictionary only
 * through its own Dispose, which also completes its outbox and cancels its token. CancelAll only
 * cancels tokens, so clients stay registered until disposed.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Channels;

namespace BelteVio.Services;

/// <summary>
/// Fan-out hub for a notification stream. Each subscriber gets its own bounded
/// outbox channel; Broadcast is non-blocking and drops the oldest frame when a
/// subscriber falls behind, so a stuck consumer can never back-pressure the
/// notification publishers.
/// </summary>
public sealed class NotifyStreamHub
{
    private readonly ConcurrentDictionary<Guid, Client> _clients = new();

    public int ClientCount => _clients.Count;

    public Client Register(CancellationToken linkedFrom = default)
    {
        var client = new Client(this, linkedFrom);
        _clients[client.Id] = client;
        return client;
    }

    public void Broadcast(byte[] payload)
    {
        // Every client queues the same array instance, so callers must not modify a payload after
        // broadcasting it.
        foreach (var c in _clients.Values)
            c.Outbox.Writer.TryWrite(payload);
    }

    public void Broadcast(string utf8Payload)
        => Broadcast(Encoding.UTF8.GetBytes(utf8Payload));

    /// <summary>Terminates every subscriber.</summary>
    public void CancelAll()
    {
        foreach (var c in _clients.Values)
            c.Cancel();
    }

    public sealed class Client : IDisposable
    {
        private readonly NotifyStreamHub _hub;
        private readonly CancellationTokenSource _cts;
        private int _disposed;

        internal readonly Guid Id = Guid.NewGuid();
        /// <summary>
        /// At 64 queued frames, a new write still succeeds by evicting the oldest one.
        /// </summary>
        internal readonly Channel<byte[]> Outbox = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(capacity: 64)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false
            });

        internal Client(NotifyStreamHub hub, CancellationToken linkedFrom)
        {
            _hub = hub;
            // Cancelling the caller's token also cancels this client, but cancelling the client
            // never cancels the caller's token.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(linkedFrom);
        }

        public CancellationToken Token => _cts.Token;

        public void Cancel()
        {
            try { _cts.Cancel(); }
            catch (ObjectDisposedException ex) { BelteVio.Helpers.Swallow.Log(ex, nameof(Cancel)); }
        }

        public void Dispose()
        {
            // The exchange makes repeated or concurrent Dispose calls run the teardown only once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _hub._clients.TryRemove(Id, out _);
            Outbox.Writer.TryComplete();
            try { _cts.Cancel(); } catch (ObjectDisposedException ex) { BelteVio.Helpers.Swallow.Log(ex, nameof(Dispose)); }
            _cts.Dispose();
        }
    }
}
