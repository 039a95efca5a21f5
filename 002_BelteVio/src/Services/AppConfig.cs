/*
 * Reads a key=value settings file into typed properties, database aliases, SFTP profiles and a
 * catch-all dictionary. The constructor first creates the file from a template next to the program
 * when it is missing or empty. It then parses the file and finally configures localization with
 * the Language value. Load reads lines in order: a "##" comment opens an SFTP profile block named
 * by the heading text. That block's Server, Port, User, Password and Fingerprint keys accumulate
 * until another comment, an unrecognised key or the end of the file flushes it. The typed
 * properties have private setters and are filled while the constructor runs.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BelteVio.Services;

/// <summary>
/// One SFTP profile taken from a "##" block; Name is the heading text, and Load passes an empty
/// Fingerprint when the block sets none.
/// </summary>
public record SftpServerConfig(string Name, string Host, int Port, string User, string Pass, string Fingerprint = "");

/// <summary>
/// Liest die .env. Tokens werden beim ersten Start automatisch erzeugt und zurückgeschrieben.
/// </summary>
public class AppConfig
{
    public string McpToken { get; private set; } = "";
    public string HttpToken { get; private set; } = "";
    public int McpPort { get; private set; } = DefaultMcpPort;
    public int HttpPort { get; private set; } = DefaultHttpPort;
    public const int DefaultMcpPort = 8390;
    public const int DefaultHttpPort = 8388;
    public bool HttpEnabled { get; private set; }
    public bool AllowRemote { get; private set; }
    public bool NetAllowPublic { get; private set; }
    public bool ClipboardHistory { get; private set; }
    /// <summary>
    /// True only when CreateFromTemplate wrote the file during this construction.
    /// </summary>
    public bool CreatedOnThisStart { get; private set; }
    public string EnvPath { get; }

    /// <summary>Optionale UI-Spracheinstellung (auto|de|en).</summary>
    public string Language { get; private set; } = "auto";
    public int MaxLogEntries { get; private set; } = 10000;

    /// <summary>Datenbank-Aliase (gleiches Format wie .env.example).</summary>
    public Dictionary<string, (string Engine, string ConnectionString)> DbConnections { get; }
        = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

    private readonly List<SftpServerConfig> _sftpServers = new();
    public IReadOnlyList<SftpServerConfig> SftpServers => _sftpServers;

    /// <summary>Übrige .env-Schlüssel.</summary>
    public Dictionary<string, string> Extra { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Searches only Extra, so keys handled by Load's switches, Db_ aliases and SFTP block keys are
    /// never found here; an empty stored value ("Key=") also yields def.
    /// </summary>
    public string Get(string key, string def = "") => Extra.TryGetValue(key, out var v) && v.Length > 0 ? v : def;

    /// <summary>
    /// Always points at localhost, independent of AllowRemote.
    /// </summary>
    public string McpUrl => $"http://localhost:{McpPort}/mcp";

    public AppConfig() : this(BelteVio.Helpers.AppPaths.EnvFile) { }

    public AppConfig(string envPath)
    {
        EnvPath = envPath;
        // Fehlende ODER leere .env aus der Vorlage anlegen
        if (!File.Exists(envPath) || new FileInfo(envPath).Length == 0)
        {
            // If no template exists, no file is written, the check below skips Load, and all
            // defaults stay in place.
            CreateFromTemplate(envPath);
        }
        if (File.Exists(envPath))
        {
            Load(envPath);
        }
        BelteVio.Helpers.Loc.Configure(Language);
    }

    private void CreateFromTemplate(string envPath)
    {
        var tpl = Path.Combine(AppContext.BaseDirectory, ".env.example");
        if (!File.Exists(tpl))
        {
            return;
        }
        var content = File.ReadAllText(tpl, Encoding.UTF8);
        // Only empty token lines are filled, in both CRLF and LF form; a token line that already
        // has a value, or one that is the last line without a newline, is left unchanged.
        content = content.Replace("McpToken=\r\n", "McpToken=" + NewToken() + "\r\n")
                         .Replace("McpToken=\n", "McpToken=" + NewToken() + "\n")
                         .Replace("HttpToken=\r\n", "HttpToken=" + NewToken() + "\r\n")
                         .Replace("HttpToken=\n", "HttpToken=" + NewToken() + "\n");
        Directory.CreateDirectory(Path.GetDirectoryName(envPath)!);
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(envPath, content, new UTF8Encoding(false));
        CreatedOnThisStart = true;
    }

    /// <summary>
    /// 32 random bytes give a 64-character lowercase hex string.
    /// </summary>
    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    /// <summary>
    /// Only "true" in any case, or "1", counts as true; "yes" or "on" give false.
    /// </summary>
    private static bool IsTrue(string v) => v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1";
    /// <summary>
    /// Out-of-range or non-numeric values fall back, e.g. "0", "70000" or "abc" all return def.
    /// </summary>
    private static int Port(string v, int def) => int.TryParse(v, out var p) && p > 0 && p < 65536 ? p : def;

    private void Load(string envPath)
    {
        string? sftpName = null; // Block-Überschrift = Profilname
        string sftpHost = "", sftpUser = "", sftpPass = "", sftpPrint = "";
        int sftpPort = 22;
        // Adds the pending profile only if Server was set, then resets every field so the next
        // block starts from port 22.
        void FlushSftpBlock()
        {
            if (sftpName is not null)
            {
                if (sftpHost.Length > 0) _sftpServers.Add(new SftpServerConfig(sftpName, sftpHost, sftpPort, sftpUser, sftpPass, sftpPrint));
                sftpName = null; sftpHost = sftpUser = sftpPass = sftpPrint = ""; sftpPort = 22;
            }
        }
        foreach (var raw in File.ReadAllLines(envPath, Encoding.UTF8))
        {
            var line = raw.Trim();
            if (line.StartsWith('#'))
            {
                // A bare "##" opens a block whose name is the empty string.
                if (line.StartsWith("##")) { FlushSftpBlock(); sftpName = line.TrimStart('#').Trim(); continue; }
                FlushSftpBlock();
                continue;
            }
            // Blank lines and lines without '=' are skipped and do not end an SFTP block.
            if (!line.Contains('=')) continue;
            // Splits at the first '=' only, so values may themselves contain '='.
            var kv = line.Split('=', 2);
            var key = kv[0].Trim();
            var val = kv[1].Trim();
            if (sftpName is not null)
            {
                // Block keys are matched case-sensitively; a Port that fails to parse is ignored
                // and the earlier port is kept. Any other key ends the block and is then handled
                // as a normal key.
                switch (key)
                {
                    case "Server": sftpHost = val; continue;
                    case "Port": if (!int.TryParse(val, out var sp)) continue; sftpPort = sp; continue;
                    case "User": case "Benutzername": sftpUser = val; continue;
                    case "Passwort": case "Password": sftpPass = val; continue;
                    case "Fingerprint": sftpPrint = val; continue;
                    default: FlushSftpBlock(); break;
                }
            }
            // Db_<Name>=engine|connection-string
            if (key.StartsWith("Db_", StringComparison.OrdinalIgnoreCase) && val.Contains('|'))
            {
                // E.g. "Db_Main=SqlServer|Server=x;Db=y" stores alias "Main" as ("sqlserver",
                // "Server=x;Db=y"); a later line with the same alias overwrites it. Db_ keys
                // without '|' go to Extra.
                var bit = val.IndexOf('|');
                DbConnections[key[3..]] = (val[..bit].Trim().ToLowerInvariant(), val[(bit + 1)..].Trim());
                continue;
            }
            // Keys are matched case-sensitively, so "mcptoken" lands in Extra; repeated keys keep
            // the last value.
            switch (key)
            {
                case "McpToken": McpToken = val; break;
                case "HttpToken": HttpToken = val; break;
                case "McpPort": McpPort = Port(val, DefaultMcpPort); break;
                case "HttpPort": HttpPort = Port(val, DefaultHttpPort); break;
                case "HttpEnabled": HttpEnabled = IsTrue(val); break;
                case "AllowRemote": AllowRemote = IsTrue(val); break;
                case "Language": Language = val; break;
                case "ClipboardHistory": ClipboardHistory = IsTrue(val); break;
                case "NetAllowPublic": NetAllowPublic = IsTrue(val); break;
                // Zero, negative or non-numeric values keep the previous value (10000 by default).
                case "MaxLogEntries": if (int.TryParse(val, out var mle) && mle > 0) MaxLogEntries = mle; break;
                default: Extra[key] = val; break;
            }
        }
        // Flushes a block that runs to the end of the file.
        FlushSftpBlock();
    }

    /// <summary>
    /// Case-insensitive lookup; with duplicate names the first profile wins, and the result is null
    /// when nothing matches.
    /// </summary>
    public SftpServerConfig? FindSftp(string name)
        => _sftpServers.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
}
