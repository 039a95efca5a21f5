using BelteVio.Helpers;
using BelteVio.Services;
using BelteVio.UI;

namespace BelteVio;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // AppConfig writes .env from the template on the first start and fixes the UI language.
        var config = new AppConfig();
        var log = new LogService();
        Swallow.Sink = log.Debug;
        log.Info(Loc.L("[App] Start, Konfiguration: ", "[App] Starting, configuration: ") + config.EnvPath);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var uiSettings = new UiSettingsService(log);
        var customCommands = new CustomCommandsService(log);
        var quota = new UsageQuota(log);
        var license = new LicenseService(log, http);

        var auth = new TokenAuth(config);
        log.Info(Loc.L($"[Auth] {auth.HashCount} Token-Hash(es), Legacy-Token {(auth.LegacyActive ? "aktiv" : "aus")}, {auth.InvalidCount} ungültige Einträge",
            $"[Auth] {auth.HashCount} token hash(es), legacy token {(auth.LegacyActive ? "active" : "off")}, {auth.InvalidCount} invalid entries"));
        var oauth = new OAuthService(config, log, auth);
        var hub = new NotifyStreamHub();
        var secrets = new SecretService(log);
        var jobs = new JobService(log);
        var tools = new List<McpTool>();
        tools.AddRange(AppTools.Create(oauth, customCommands));
        tools.AddRange(SystemTools.Create(jobs, new TrashService(log), secrets));
        tools.AddRange(InfoTools.Create(new WetterService(http, log), new NachrichtenService(http, log)));
        tools.AddRange(SshTools.Create(config, secrets, log));
        using var mcp = new McpServer(config, log, auth, oauth, hub, quota, license, tools);
        using var httpServer = new HttpCommandServer(config, log, customCommands);
        var mcpListening = mcp.Start();
        var httpListening = config.HttpEnabled && httpServer.Start();

        var logForm = new LogForm(log, config, uiSettings);
        var autostart = new AutostartService(log);
        var tray = new TrayIconService(log, customCommands, logForm, config, autostart, quota, license);
        logForm.Show();
        tray.ShowStartHint(httpListening, mcpListening);

        try
        {
            Application.Run();
        }
        finally
        {
            log.Info(Loc.L("[App] Beendet", "[App] Stopped"));
            tray.Dispose();
            license.Dispose();
            jobs.Dispose();
            log.Flush(TimeSpan.FromSeconds(3));
        }
    }
}
