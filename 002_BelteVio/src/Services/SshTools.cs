using BelteVio.Helpers;
using Renci.SshNet;

namespace BelteVio.Services;

/// <summary>
/// The MCP tool ssh_exec: runs one command on an SSH profile of the .env, with the host key checked
/// by SshHostKeys and the password from the profile or from a stored secret released for ssh_exec.
/// </summary>
public static class SshTools
{
    public const int DefaultTimeoutSeconds = 60;

    public static IEnumerable<McpTool> Create(AppConfig config, SecretService secrets, LogService log) =>
    [
        new("ssh_exec", Loc.L("Befehl per SSH auf einem Server-Profil der .env ausführen", "Run a command over SSH on a server profile of the .env"),
            McpTool.Schema(["server", "command"], ("server", "string", "profile name (## heading in .env)"), ("command", "string", "shell command"),
                ("secret", "string", "name of a stored secret to use as password"), ("timeout_seconds", "integer", "default 60")),
            a => Task.Run(() => Exec(config, secrets, log, a.Str("server"), a.Str("command"), a.OptStr("secret"), a.OptInt("timeout_seconds", DefaultTimeoutSeconds)))),
    ];

    public static string Exec(AppConfig config, SecretService secrets, LogService log, string server, string command, string? secret, int timeoutSeconds)
    {
        var p = config.FindSftp(server)
            ?? throw new InvalidOperationException(Loc.L("Unbekanntes Server-Profil: ", "Unknown server profile: ") + server);
        var password = p.Pass;
        if (!string.IsNullOrEmpty(secret))
        {
            // The secret must be released for ssh_exec and, if it names hosts, for this host.
            if (!secrets.TryGet(secret!, out var value, out var meta) || !meta!.Tools.Contains("ssh_exec")
                || (meta.Hosts.Length > 0 && !meta.Hosts.Contains(p.Host.ToLowerInvariant())))
                throw new InvalidOperationException(Loc.L(
                    $"Secret '{secret}' ist unbekannt oder nicht für ssh_exec auf {p.Host} freigegeben",
                    $"Secret '{secret}' is unknown or not released for ssh_exec on {p.Host}"));
            password = value;
        }
        using var client = new SshClient(p.Host, p.Port, p.User, password);
        SshHostKeys.Verify(client, p.Host, p.Port, p.Fingerprint, log.Warn);
        client.Connect();
        using var cmd = client.CreateCommand(command);
        cmd.CommandTimeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 1, 3600));
        cmd.Execute();
        log.Info($"[SSH] {p.User}@{p.Host}:{p.Port} exit {cmd.ExitStatus}");
        return AppTools.Json(new { exit_status = cmd.ExitStatus, stdout = cmd.Result, stderr = cmd.Error });
    }
}
