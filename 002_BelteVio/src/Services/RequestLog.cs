using System.Net;

namespace BelteVio.Services;

public static class RequestLog
{
    /// <summary>Address of the peer that sent the request, "?" when it is unknown.</summary>
    public static string ClientIp(HttpListenerContext ctx) => ctx.Request.RemoteEndPoint?.Address.ToString() ?? "?";
}
