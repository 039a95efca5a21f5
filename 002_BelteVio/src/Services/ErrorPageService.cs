using System.Net;
using System.Text;

namespace BelteVio.Services;

/// <summary>Small HTML error page for a status code; the caller closes the response.</summary>
public static class ErrorPageService
{
    public static void Write(HttpListenerResponse response, int status)
    {
        var reason = HttpStatusDescription(status);
        var html = "<!doctype html><html><head><meta charset=utf-8><title>" + status + " " + reason +
                   "</title></head><body style=\"font:16px monospace;background:#12151a;color:#f0f4ff;padding:40px\">" +
                   "<h1>" + status + "</h1><p>" + reason + "</p></body></html>";
        var bytes = Encoding.UTF8.GetBytes(html);
        response.StatusCode = status;
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private static string HttpStatusDescription(int status) => status switch
    {
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        413 => "Payload Too Large",
        429 => "Too Many Requests",
        500 => "Internal Server Error",
        _ => "Error",
    };
}
