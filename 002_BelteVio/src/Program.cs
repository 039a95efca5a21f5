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

        var logForm = new LogForm(log, config, uiSettings);
        var autostart = new AutostartService(log);
        var tray = new TrayIconService(log, customCommands, logForm, config, autostart, quota, license);
        logForm.Show();

        try
        {
            Application.Run();
        }
        finally
        {
            log.Info(Loc.L("[App] Beendet", "[App] Stopped"));
            tray.Dispose();
            license.Dispose();
            log.Flush(TimeSpan.FromSeconds(3));
        }
    }
}
