/*
 * Runs a bridge that reads one JSON message per line from stdin, POSTs each to the configured HTTP
 * endpoint and writes each non-empty reply body as one line to stdout. Main resolves the settings
 * and creates one shared HttpClient and CancellationTokenSource, then loops until end of input or
 * cancellation. The local functions ForwardAsync and RequestCancel use that same client, token and
 * config. Diagnostics go only to stderr, so stdout carries replies alone. The exit code is 0 on a
 * normal end, 1 when the loop fails and 2 on a configuration error.
 */
using System;
using BelteVio.Helpers;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Passing false disables the byte-order mark, so no BOM comes before the first JSON line
        // on stdout.
        var utf8 = new UTF8Encoding(false);
        try
        {
            Console.InputEncoding = utf8;
            Console.OutputEncoding = utf8;
        }
        catch (Exception ex)
        {
            // Failing to set the encoding is not fatal; the bridge continues with the console's
            // current encoding.
            Log.Warn(Loc.L("Konnte Konsolen-Encoding nicht setzen: " + ex.Message, "Cannot set console encoding: " + ex.Message));
        }

        BridgeConfig config;
        try
        {
            config = BridgeConfig.Resolve(args);
        }
        catch (ConfigException ex)
        {
            Log.Error(Loc.L("Konfigurationsfehler: " + ex.Message, "Configuration error: " + ex.Message));
            return 2;
        }

        if (config.ShowHelp)
        {
            PrintHelp();
            return 0;
        }

        Log.Info(Loc.L("McpBridge startet.", "McpBridge is starting."));
        Log.Info("  MCP-URL   : " + config.McpUrl);
        Log.Info($"  Timeout   : {config.Timeout.TotalSeconds:0.###}s");
        // Only the token's length is logged, never its value.
        Log.Info("  Token     : " + (string.IsNullOrEmpty(config.Token) ? "(nicht gesetzt)" : $"(gesetzt, {config.Token.Length} Zeichen)"));
        Log.Info("  Env-Datei : " + (config.EnvFileUsed ?? "(keine geladen)"));
        Log.Info("  Arbeitsverz.: " + Environment.CurrentDirectory);
        Log.Info("  EXE-Verz. : " + AppContext.BaseDirectory);

        // The configured timeout applies to each request, and the bearer header set below is sent
        // with every POST.
        using var http = new HttpClient { Timeout = config.Timeout };
        if (!string.IsNullOrEmpty(config.Token))
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);
        }

        using var cts = new CancellationTokenSource();

        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps Ctrl+C from killing the process at once, so the loop ends
            // normally and Main returns 0.
            e.Cancel = true;
            RequestCancel();
        };
        // This handler can run after cts is disposed, which is why RequestCancel ignores
        // ObjectDisposedException.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => RequestCancel();

        Log.Info(Loc.L("Bereit. Warte auf STDIO-Eingaben (MCP-JSON, eine Nachricht pro Zeile)...", "Ready. Waiting for STDIO input (MCP JSON, one message per line)..."));

        int exitCode = 0;
        try
        {
            while (!cts.IsCancellationRequested)
            {
                string line;
                try
                {
                    // Messages are handled strictly one at a time: the next line is not read until
                    // the previous reply has been written, so replies keep request order. The
                    // console reader ignores a token once it blocks, so the wait for the line
                    // observes it instead and Ctrl+C ends an idle bridge.
                    line = await Task.Run(Console.In.ReadLine).WaitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is a normal end, so exitCode stays 0.
                    break;
                }

                // ReadLine returns null when stdin is closed, which is the usual way a client ends
                // the bridge.
                if (line == null)
                {
                    Log.Info(Loc.L("stdin geschlossen (EOF). Fahre herunter.", "stdin closed (EOF). Shutting down."));
                    break;
                }

                line = line.Trim();
                // Blank lines are dropped without any request.
                if (line.Length == 0)
                {
                    continue;
                }

                // ForwardAsync catches its own failures, so one bad message never stops the loop;
                // only errors outside it, such as a failed read, reach the outer catch and exit
                // code 1.
                await ForwardAsync(line);
            }
        }
        catch (Exception ex)
        {
            Log.Error(Loc.L($"Fataler Fehler in der Verarbeitungsschleife: {ex}", $"Fatal error in the processing loop: {ex}"));
            exitCode = 1;
        }

        Log.Info(Loc.L("McpBridge beendet.", "McpBridge stopped."));
        return exitCode;

        void RequestCancel()
        {
            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        async Task ForwardAsync(string jsonLine)
        {
            try
            {
                using var content = new StringContent(jsonLine, Encoding.UTF8, "application/json");
                using var response = await http.PostAsync(config.McpUrl, content, cts.Token);
                // The body is read whatever the status, so a JSON error reply from the server
                // still reaches the client.
                string body = (await response.Content.ReadAsStringAsync(cts.Token)).Trim();

                if (!response.IsSuccessStatusCode)
                {
                    Log.Error(Loc.L($"HTTP {(int)response.StatusCode} {response.ReasonPhrase} von {config.McpUrl}", $"HTTP {(int)response.StatusCode} {response.ReasonPhrase} from {config.McpUrl}"));
                }

                if (body.Length > 0)
                {
                    // Flushing hands each reply to the client at once rather than leaving it
                    // buffered.
                    Console.WriteLine(body);
                    Console.Out.Flush();
                }
            }
            catch (TaskCanceledException) when (!cts.IsCancellationRequested)
            {
                // TaskCanceledException with no cancellation requested comes from the HttpClient
                // timeout. This filtered clause must come before the general
                // OperationCanceledException, its base type, or it would never run.
                Log.Error(Loc.L(
                    $"Zeitueberschreitung nach {config.Timeout.TotalSeconds:0.###}s beim Aufruf von {config.McpUrl}",
                    $"Timeout after {config.Timeout.TotalSeconds:0.###}s calling {config.McpUrl}"));
            }
            catch (OperationCanceledException)
            {
            }
            catch (HttpRequestException ex)
            {
                // In every failure case only stderr gets a message, and nothing is written to
                // stdout for that line.
                Log.Error(Loc.L("Verbindungsfehler zu " + config.McpUrl + ": " + DescribeHttpError(ex), "Cannot connect to " + config.McpUrl + ": " + DescribeHttpError(ex)));
            }
            catch (Exception ex)
            {
                Log.Error(Loc.L("Unerwarteter Fehler bei der Verarbeitung einer Nachricht: " + ex.Message, "Unexpected error while processing a message: " + ex.Message));
            }
        }
    }

    internal static string DescribeHttpError(HttpRequestException ex)
    {
        // Only a SocketException inside the request error gets a specific text; the four codes
        // listed are mapped, and any other code is shown as its name plus the socket message.
        if (ex.InnerException is SocketException socketEx)
        {
            return socketEx.SocketErrorCode switch
            {
                SocketError.ConnectionRefused => Loc.L("Verbindung abgelehnt - laeuft die App unter der konfigurierten URL?", "Connection refused - is the app running at the configured URL?"),
                SocketError.TimedOut => Loc.L("Zeitueberschreitung beim Verbindungsaufbau", "Connection timed out"),
                SocketError.HostNotFound => Loc.L("Host nicht gefunden (DNS)", "Host not found (DNS)"),
                SocketError.NetworkUnreachable => Loc.L("Netzwerk nicht erreichbar", "Network unreachable"),
                _ => $"{socketEx.SocketErrorCode}: {socketEx.Message}"
            };
        }

        // With no socket cause, the HttpRequestException message is used as it stands.
        return ex.Message;
    }

    internal static void PrintHelp()
    {
        // Help goes to stderr like all diagnostics, and Loc.L picks the German or English text.
        Console.Error.WriteLine(Loc.L(
            "McpBridge - STDIO<->HTTP-Bruecke fuer MCP-Server\n" +
            "\n" +
            "Verwendung:\n" +
            "  McpBridge [--url <url>] [--token <token>] [--env-file <pfad>] [--timeout <sekunden>]\n" +
            "\n" +
            "Optionen:\n" +
            "  --url, -u        MCP-Server-URL                (Default: http://localhost:8390/mcp)\n" +
            "  --token, -t      Bearer-Token fuer den Authorization-Header\n" +
            "  --env-file, -e   Pfad zu einer .env-Datei mit MCP_URL / MCP_TOKEN / MCP_TIMEOUT bzw. McpToken / McpPort\n" +
            "  --timeout        Timeout in Sekunden           (Default: 30)\n" +
            "  --help, -h       Diese Hilfe anzeigen (stderr)\n" +
            "\n" +
            "Umgebungsvariablen:\n" +
            "  MCP_URL, MCP_TOKEN, MCP_ENV_FILE, MCP_TIMEOUT\n" +
            "\n" +
            "Reihenfolge (hoechste Prioritaet zuerst):\n" +
            "  1. Kommandozeilenargumente\n" +
            "  2. Umgebungsvariablen\n" +
            "  3. Environment-Datei (MCP_ENV_FILE bzw. --env-file;\n" +
            "     Default: \".env\" neben der EXE, sonst %APPDATA%\\beltevioWindows_full\\.env)\n" +
            "  4. Eingebaute Defaults\n" +
            "\n" +
            "Exit-Codes:\n" +
            "  0  Regulaer beendet (stdin geschlossen oder abgebrochen)\n" +
            "  1  Fataler Laufzeitfehler\n" +
            "  2  Ungueltige oder fehlende Konfiguration",
            "McpBridge - STDIO<->HTTP bridge for MCP servers\n" +
            "\n" +
            "Usage:\n" +
            "  McpBridge [--url <url>] [--token <token>] [--env-file <path>] [--timeout <seconds>]\n" +
            "\n" +
            "Options:\n" +
            "  --url, -u        MCP server URL                (default: http://localhost:8390/mcp)\n" +
            "  --token, -t      Bearer token for the Authorization header\n" +
            "  --env-file, -e   Path to an .env file with MCP_URL / MCP_TOKEN / MCP_TIMEOUT or McpToken / McpPort\n" +
            "  --timeout        Timeout in seconds            (default: 30)\n" +
            "  --help, -h       Show this help (stderr)\n" +
            "\n" +
            "Environment variables:\n" +
            "  MCP_URL, MCP_TOKEN, MCP_ENV_FILE, MCP_TIMEOUT\n" +
            "\n" +
            "Order of precedence (highest first):\n" +
            "  1. Command line arguments\n" +
            "  2. Environment variables\n" +
            "  3. Environment file (MCP_ENV_FILE or --env-file;\n" +
            "     default: \".env\" next to the EXE, else %APPDATA%\\beltevioWindows_full\\.env)\n" +
            "  4. Built-in defaults\n" +
            "\n" +
            "Exit codes:\n" +
            "  0  Normal exit (stdin closed or cancelled)\n" +
            "  1  Fatal runtime error\n" +
            "  2  Invalid or missing configuration"));
    }
}
