/*
 * Defines a table of privileged operations keyed by name, the handlers behind them, and the
 * argument checks that gate them. Validate returns null when an operation name and its string
 * arguments are acceptable, and an error message otherwise. The handlers read arguments by indexer
 * and parse them without rechecking, so they rely on Validate having accepted the same dictionary
 * first. Service control refuses names in ProtectedServices, and registry writes go only to
 * HKLM\SOFTWARE keys that pass IsAllowedRegistryKey.
 */
using System.Text.RegularExpressions;
using BelteVio.Helpers;

namespace BelteVio.Privileged;

public static class PrivOperations
{
    // Dienststeuerung: Start/Stop/Neustart geschuetzter Dienste
    public const string ServiceControl = "ServiceControl";
    // HKLM-Wert schreiben (ausserhalb der geschuetzten Schluessel)
    public const string RegistrySetHklm = "RegistrySetHklm";

    public const string Ping = "Ping";

    /// <summary>
    /// Keys compare ordinally, so operation names are case-sensitive; each entry takes the argument
    /// dictionary and a cancellation token and yields a PrivResponse.
    /// </summary>
    public static Dictionary<string, PrivOperation> CreateDefault() => new(StringComparer.Ordinal)
    {
        [Ping] = (_, _) => Task.FromResult(PrivResponse.Success("pong")),
        [ServiceControl] = ExecuteServiceControlAsync,
        [RegistrySetHklm] = ExecuteRegistrySetAsync,
    };

    /// <summary>
    /// Checks run in order: unknown keys first, then each required argument, so the first failing
    /// rule decides the message returned.
    /// </summary>
    public static string? Validate(string op, IReadOnlyDictionary<string, string> a)
    {
        switch (op)
        {
            case Ping:
                return a.Count == 0 ? null : Loc.L("Ping erwartet keine Argumente", "Ping takes no arguments");
            case ServiceControl:
            {
                // OnlyKeys only rejects extra keys, and missing ones are caught by the TryGetValue
                // checks below; matching is case-sensitive, so "Name" is rejected.
                if (!OnlyKeys(a, "name", "action")) return Loc.L("erlaubte Argumente: name, action", "allowed arguments: name, action");
                if (!a.TryGetValue("action", out var action) ||
                    action is not ("start" or "stop" or "restart"))
                    return Loc.L("action muss start, stop oder restart sein", "action must be start, stop or restart");
                if (!a.TryGetValue("name", out var name) || !ServiceName.IsMatch(name))
                    return Loc.L("ungueltiger Dienstname", "invalid service name");
                // The set ignores case, so "rpcss" is blocked just like "RpcSs".
                if (ProtectedServices.Contains(name))
                    return Loc.L("kritischer Dienst gesperrt: ", "critical service is blocked: ") + name;
                return null;
            }
            case RegistrySetHklm:
            {
                if (!OnlyKeys(a, "key", "name", "value", "type")) return Loc.L("erlaubte Argumente: key, name, value, type", "allowed arguments: key, name, value, type");
                if (!a.TryGetValue("key", out var key) || !IsAllowedRegistryKey(key))
                    return Loc.L("Schluessel nicht erlaubt (nur HKLM\\SOFTWARE\\..., ohne Autostart/Richtlinien/Winlogon/IFEO/Classes)", "key not allowed (HKLM\\SOFTWARE\\... only, no autostart/policies/Winlogon/IFEO/Classes)");
                // The value name is checked only for length and control characters, not against a
                // pattern.
                if (!a.TryGetValue("name", out var name) || name.Length > 120 || name.Any(char.IsControl))
                    return Loc.L("ungueltiger Wertname", "invalid value name");
                if (!a.TryGetValue("value", out var value) || value.Length > 2048)
                    return Loc.L("Wert fehlt oder laenger als 2048 Zeichen", "value missing or longer than 2048 characters");
                // A missing type defaults to string, the same default ExecuteRegistrySetAsync
                // applies.
                var type = a.TryGetValue("type", out var t) ? t : "string";
                if (type is not ("string" or "dword")) return Loc.L("type muss string oder dword sein", "type must be string or dword");
                // int.TryParse limits dword values to the signed 32-bit range: "-1" passes,
                // "4294967295" does not.
                if (type == "dword" && !int.TryParse(value, out _)) return Loc.L("dword-Wert muss eine Ganzzahl sein", "dword value must be an integer");
                return null;
            }
            default:
                return Loc.L("unbekannte Operation", "unknown operation");
        }
    }

    /// <summary>
    /// Anchored at both ends: 1 to 80 letters, digits, underscores, dots or hyphens.
    /// </summary>
    private static readonly Regex ServiceName = new(@"^[A-Za-z0-9_.\-]{1,80}$", RegexOptions.Compiled);
    /// <summary>
    /// Applied to each backslash-separated segment; the one-character minimum rejects the empty
    /// segment produced by a doubled backslash.
    /// </summary>
    private static readonly Regex RegSegment = new(@"^[A-Za-z0-9 _.\-{}]{1,120}$", RegexOptions.Compiled);

    // Kern-/Schicht-Dienste, die App-Regeln nie anfassen duerfen (Netz, Sicherheit, Systemkern)
    public static readonly HashSet<string> ProtectedServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "SamSs", "WinDefend", "WdNisSvc",
        "SecurityHealthService", "mpssvc", "EventLog", "sshd", "wuauserv", "TrustedInstaller",
        "Schedule", "CryptSvc", "BFE", "Winmgmt", "gpsvc", "ProfSvc", "LanmanServer"
    };

    // Schluessel, die nie geschrieben werden duerfen (kritische Windows-/Policy-Ebenen);
    // nahezu alles andere unter HKLM\SOFTWARE bleibt fuer App-Regeln frei waehlbar
    public static readonly string[] BlockedRegistryPrefixes =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies",
        @"SOFTWARE\Policies",
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options",
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows",
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellExecuteHooks",
        @"SOFTWARE\Classes",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
        @"SOFTWARE\WOW6432Node\Classes",
        @"SOFTWARE\WOW6432Node\Policies",
        @"SOFTWARE\Microsoft\Windows Defender",
    };

    /// <summary>
    /// Accepts any subset of the allowed keys, including an empty dictionary.
    /// </summary>
    private static bool OnlyKeys(IReadOnlyDictionary<string, string> a, params string[] allowed)
        => a.Keys.All(k => allowed.Contains(k, StringComparer.Ordinal));

    public static bool IsAllowedRegistryKey(string key)
    {
        // Length, "..", and leading or trailing backslashes are rejected before splitting.
        if (key.Length > 400 || key.Length == 0 || key.Contains("..") || key.StartsWith('\\') || key.EndsWith('\\'))
            return false;
        var parts = key.Split('\\');
        // Split always yields at least one part, so parts[0] is safe; a bare "SOFTWARE" has one
        // part and is rejected, as is any other root.
        if (!parts[0].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase) || parts.Length < 2)
            return false;
        if (!parts.All(p => RegSegment.IsMatch(p))) return false;
        // Die 32-Bit-Sicht (SOFTWARE\WOW6432Node\...) unterliegt denselben Sperren wie die native Sicht
        var nativeKey = parts.Length > 2 && parts[1].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)
            ? "SOFTWARE\\" + string.Join('\\', parts.Skip(2))
            : key;
        // Both forms are tested: "SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run\X"
        // becomes "SOFTWARE\Microsoft\Windows\CurrentVersion\Run\X", which starts with the Run
        // prefix and is blocked.
        return !BlockedRegistryPrefixes.Any(p => IsUnderPrefix(key, p) || IsUnderPrefix(nativeKey, p));
    }

    /// <summary>
    /// A plain case-insensitive text prefix test, so any deeper subkey of a blocked key counts as
    /// under it.
    /// </summary>
    private static bool IsUnderPrefix(string key, string prefix)
        => key.Equals(prefix, StringComparison.OrdinalIgnoreCase)
           || key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    private static async Task<PrivResponse> ExecuteServiceControlAsync(
        IReadOnlyDictionary<string, string> a, CancellationToken ct)
    {
        var name = a["name"];
        var action = a["action"];
        // ServiceController blockiert synchron – in einem Worker aufrufen
        return await Task.Run(() =>
        {
            using var sc = new System.ServiceProcess.ServiceController(name);
            var timeout = TimeSpan.FromSeconds(25);
            // An already stopped service is left alone; otherwise waits up to 25 seconds, and
            // WaitForStatus throws a TimeoutException if that state is not reached.
            if (action is "stop" or "restart" && sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
            }
            // Cancellation is observed only here, between the stop and start phases, and by
            // Task.Run before the work begins.
            ct.ThrowIfCancellationRequested();
            if (action is "start" or "restart")
            {
                // ServiceController caches Status, so Refresh is needed to see the state left by
                // the stop phase.
                sc.Refresh();
                if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    sc.Start();
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, timeout);
                }
            }
            sc.Refresh();
            // Reports the final state, for example "Spooler: Running".
            return PrivResponse.Success($"{sc.ServiceName}: {sc.Status}");
        }, ct);
    }

    private static Task<PrivResponse> ExecuteRegistrySetAsync(
        IReadOnlyDictionary<string, string> a, CancellationToken ct)
    {
        var type = a.TryGetValue("type", out var t) ? t : "string";
        // CreateSubKey opens the key or creates any missing part of its path.
        using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(a["key"], writable: true);
        // int.Parse succeeds here because Validate already checked the value; a negative number is
        // stored as its 32-bit DWORD bit pattern.
        if (type == "dword")
            key.SetValue(a["name"], int.Parse(a["value"]), Microsoft.Win32.RegistryValueKind.DWord);
        else
            key.SetValue(a["name"], a["value"], Microsoft.Win32.RegistryValueKind.String);
        return Task.FromResult(PrivResponse.Success($"HKLM\\{a["key"]}\\{a["name"]} ({type}) OK"));
    }
}
