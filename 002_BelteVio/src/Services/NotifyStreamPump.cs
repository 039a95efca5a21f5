using System.Text;

namespace BelteVio.Services;

/// <summary>
/// Writes a subscriber's outbox plus a periodic keep-alive comment frame to the
/// destination stream until the client's token is cancelled.
/// </summary>
public static class NotifyStreamPump
{
    private static readonly byte[] KeepAliveFrame = Encoding.UTF8.GetBytes(": keep-alive\n\n");

    public static async Task RunAsync(
        NotifyStreamHub.Client client,
        Stream destination,
        TimeSpan keepAliveInterval)
    {
        var ct = client.Token;
        // Started before the read loop, so keep-alives flow even when no notifications arrive.
        var keepAliveTask = KeepAliveLoopAsync(client, keepAliveInterval, ct);
        try
        {
            await foreach (var frame in client.Outbox.Reader.ReadAllAsync(ct))
            {
                await destination.WriteAsync(frame, ct);
                await destination.FlushAsync(ct);
            }
        }
        finally
        {
            // Stops the keep-alive loop whichever way the read loop ended, including a failed
            // write.
            client.Cancel();
            try { await keepAliveTask; }
            catch (OperationCanceledException ex) { BelteVio.Helpers.Swallow.Log(ex, nameof(RunAsync)); }
        }
    }

    private static async Task KeepAliveLoopAsync(NotifyStreamHub.Client client, TimeSpan interval, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval);
        while (await timer.WaitForNextTickAsync(ct))
        {
            // Keep-alives share the outbox, so one is queued only while nothing waits there; it
            // never takes the slot of a real notification.
            if (client.Outbox.Reader.Count == 0) client.Outbox.Writer.TryWrite(KeepAliveFrame);
        }
    }
}
