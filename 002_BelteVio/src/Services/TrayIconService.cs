/*
 * Drives the tray icon and its context menu, and turns each menu click into an action on the
 * services handed to the constructor. The menu is built once in Initialize, and every entry is
 * wrapped by MenuItem so that a click calls a parameterless action. Failures from those actions
 * are shown to the user through ReportError, which both logs the problem and shows an error
 * balloon. ShowStartHint and ShowMessage are the only entry points for other code, and Dispose
 * removes the icon from the tray.
 */
using System.ComponentModel;
using BelteVio.UI;
using BelteVio.Helpers;
using BelteVio.Models;

namespace BelteVio.Services;

public class TrayIconService : IDisposable
{
    // Marker nach https://learn.microsoft.com/windows/win32/dataxchg/clipboard-content-notification
    // und https://learn.microsoft.com/windows/win32/dataxchg/clipboard-formats:
    // Zwischenablage-Manager ignorieren diese Inhalte und halten sie aus dem Verlauf.
    private const string ExcludeFromMonitorFormat = "ExcludeClipboardContentFromMonitorProcessing";

    /// <summary>
    /// Owned by this service and released in Dispose; every balloon and menu goes through this one
    /// icon.
    /// </summary>
    private readonly NotifyIcon _notifyIcon = new();
    private readonly LogService _log;
    private readonly CustomCommandsService _customCommands;
    private readonly LogForm _logForm;
    private readonly AppConfig _config;
    private readonly AutostartService _autostart;
    private readonly UsageQuota _quota;
    private readonly LicenseService _license;
    /// <summary>
    /// Set while the license dialog is open so a second click returns at once instead of stacking
    /// another dialog.
    /// </summary>
    private bool _licenseDialogOpen;

    public TrayIconService(LogService log, CustomCommandsService customCommands, LogForm logForm,
        AppConfig config, AutostartService autostart, UsageQuota quota, LicenseService license)
    {
        _log = log;
        _customCommands = customCommands;
        _logForm = logForm;
        _config = config;
        _autostart = autostart;
        _quota = quota;
        _license = license;
        Initialize();
    }

    /// <summary>
    /// Evaluated anew on each read. The menu's status entry reads it only once, when the menu is
    /// built, while ShowStartHint reads it again when it runs. Clipboard monitoring counts as on if
    /// either the history setting is true or a forward URL is set, so an empty URL with history off
    /// gives "off".
    /// </summary>
    private string StatusLine => $"{ServerCaption.Http(_config)}  |  {ServerCaption.Mcp(_config)}  |  {(_config.ClipboardHistory || _config.Get("ClipboardForwardUrl", "").Length > 0 ? Loc.L("Zwischenablage-Überwachung an", "Clipboard monitoring on") : Loc.L("Zwischenablage-Überwachung aus", "Clipboard monitoring off"))}";

    private void Initialize()
    {
        // Icon, text and menu are set before Visible, so the icon shows up already complete.
        _notifyIcon.Icon = LoadIcon();
        _notifyIcon.Text = ServerCaption.Title(_config);
        _notifyIcon.ContextMenuStrip = BuildMenu();
        _notifyIcon.Visible = true;
        _notifyIcon.DoubleClick += (_, _) => BringToForeground();
    }

    /// <summary>Symbol der kompilierten App; Fallback, falls die Datei fehlt.</summary>
    private Icon LoadIcon()
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "pcan.ico");
        if (File.Exists(iconPath)) return new Icon(iconPath);

        _log.Warn(Loc.L("[TrayIconService] pcan.ico nicht gefunden, Fallback SystemIcons.Application", "[TrayIconService] pcan.ico not found, falling back to SystemIcons.Application"));
        return SystemIcons.Application;
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip
        {
            BackColor = Theme.ControlBack,
            ForeColor = Theme.Text,
            Renderer = DarkModeHelper.DarkRenderer
        };
        // Disabled, so a click does nothing; the text it shows is the StatusLine value at build
        // time.
        var statusItem = new ToolStripMenuItem(StatusLine)
        {
            Enabled = false, // nur Anzeige, kein Aktionsaufruf
            Font = new Font("Consolas", 8)
        };
        // Kept in a variable because the Opening handler below has to reach it to set its check
        // mark.
        var autostart = MenuItem(Loc.L("Mit Windows starten", "Start with Windows"), ToggleAutostart);
        menu.Items.AddRange(
        [
            statusItem,
            new ToolStripSeparator(),
            MenuItem(Loc.L("Einblenden / Ausblenden", "Show / hide"), ToggleVisibility),
            new ToolStripSeparator(),
            MenuItem(Loc.L("Konfiguration (.env) öffnen", "Open configuration (.env)"), OpenConfiguration),
            MenuItem(Loc.L("Datenordner öffnen", "Open data folder"), OpenDataFolder),
            MenuItem(Loc.L("MCP-Client-Konfiguration kopieren", "Copy MCP client configuration"), CopyClientConfiguration),
            autostart,
            new ToolStripSeparator(),
            MenuItem(Loc.L("Abo und Nutzung", "Subscription and usage"), ShowLicense),
            MenuItem(Loc.L("Kurzbefehl importieren (.md)", "Import shortcut command (.md)"), ImportMdFile),
            new ToolStripSeparator(),
            MenuItem(Loc.L("Beenden", "Exit"), ExitApplication)
        ]);
        // Eintraege einzeln einfaerben, deaktivierte gedaempft.
        foreach (ToolStripItem item in menu.Items)
        {
            item.BackColor = Theme.ControlBack;
            // Only the status entry is disabled at this point, so it alone gets the muted colour.
            item.ForeColor = item.Enabled ? Theme.Text : Theme.TextMuted;
        }
        // Checkbox vor jedem Oeffnen mit dem tatsaechlichen Zustand synchronisieren -
        // der Eintrag kann ausserhalb der App geaendert worden sein.
        menu.Opening += (_, _) => autostart.Checked = _autostart.IsEnabled;
        return menu;
    }

    /// <summary>
    /// Adapts a parameterless action to the Click event; the sender and event args are dropped.
    /// </summary>
    private static ToolStripMenuItem MenuItem(string text, Action onClick)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>
    /// Sagt, was der Start bewirkt hat - ein MCP-Client kann die Konfiguration nur mit einem
    /// funktionierenden Dienst nutzen.
    /// </summary>
    public void ShowStartHint(bool httpListening, bool mcpListening)
    {
        // HTTP failing to listen only counts when HTTP is enabled; MCP failing always counts.
        if (!mcpListening || (_config.HttpEnabled && !httpListening))
        {
            // When MCP failed, its port is reported even if HTTP failed too; otherwise the failure
            // must be HTTP's, so HttpPort is named. Example: mcpListening false gives McpPort,
            // mcpListening true with httpListening false gives HttpPort.
            var port = mcpListening ? _config.HttpPort : _config.McpPort;
            ReportError(Loc.L("Dienst nicht gestartet", "Service not started"),
                Loc.L($"Port {port} ist belegt oder der Zugriff wurde verweigert. McpPort/HttpPort in der .env ändern und neu starten.", $"Port {port} is in use or access was denied. Change McpPort/HttpPort in the .env file and restart."));
            return;
        }

        var firstStart = _config.CreatedOnThisStart;
        _log.Success(Loc.L("[App] Bereit: " + _config.McpUrl + " - nächster Schritt: Tray-Menü \"MCP-Client-Konfiguration kopieren\" und im Client einfügen", "[App] Ready: " + _config.McpUrl + " - next step: tray menu \"Copy MCP client configuration\" and paste it into your client"));
        var message = firstStart
            ? Loc.L("Zum Verbinden: Rechtsklick auf dieses Symbol, \"MCP-Client-Konfiguration kopieren\". Eigene Zugangsdaten (optional) über \"Konfiguration (.env) öffnen\".", "To connect: right-click this icon, \"Copy MCP client configuration\". Add your own credentials (optional) via \"Open configuration (.env)\".")
            : StatusLine;
        // A first start shows the connect instructions for 8 seconds; later starts show the status
        // line for 3.
        _notifyIcon.ShowBalloonTip(firstStart ? 8000 : 3000, Loc.L("elroMex gestartet", "elroMex started"), message, ToolTipIcon.Info);
    }

    /// <summary>Verhindert doppelte Abo-Dialoge.</summary>
    private void ShowLicense()
    {
        if (_licenseDialogOpen) return;
        _licenseDialogOpen = true;
        // The finally clears the flag even when the form throws, so the dialog can be opened
        // again.
        try
        {
            using var form = new LicenseForm(_quota, _license);
            form.ShowDialog();
        }
        finally { _licenseDialogOpen = false; }
    }

    /// <summary>Meldet Fehlschlaege sichtbar - ToolStripMenuItem.Click hat keinen Rückgabewert, der Aufrufer sähe es sonst nicht.</summary>
    private void ToggleAutostart()
    {
        // The target state is the inverse of the state read right now, not of the menu check mark.
        var enable = !_autostart.IsEnabled;
        try
        {
            _autostart.SetEnabled(enable);
        }
        catch (Exception ex)
        {
            ReportError(Loc.L("Autostart konnte nicht geändert werden", "Autostart could not be changed"), ex.Message);
            return;
        }

        // SetEnabled can return without throwing yet leave the state unchanged, so the state is
        // read again to confirm it.
        if (_autostart.IsEnabled != enable)
            ReportError(Loc.L("Autostart konnte nicht geändert werden", "Autostart could not be changed"), Loc.L("Details stehen im Log.", "See the log for details."));
    }

    private void OpenConfiguration()
    {
        // ArgumentList statt Arguments: der Pfad wird nicht roh in eine Kommandozeile verkettet.
        var start = new System.Diagnostics.ProcessStartInfo("notepad.exe") { ArgumentList = { AppPaths.EnvFile } };
        TryStart(start, Loc.L("Editor nicht verfügbar. Datei manuell öffnen: " + AppPaths.EnvFile, "Editor not available. Open the file manually: " + AppPaths.EnvFile));
    }

    private void OpenDataFolder()
    {
        TryStart(new System.Diagnostics.ProcessStartInfo(AppPaths.DataDir) { UseShellExecute = true }, Loc.L("Ordner manuell öffnen: " + AppPaths.DataDir, "Open the folder manually: " + AppPaths.DataDir));
    }

    /// <summary>
    /// Only Win32Exception and FileNotFoundException are caught and turned into a log line plus
    /// balloon; any other exception propagates to the caller. Disposing the Process object releases
    /// the handle only; the started program keeps running.
    /// </summary>
    private void TryStart(System.Diagnostics.ProcessStartInfo start, string failureHint)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(start);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            _log.Warn("[TrayIconService] " + ex.Message);
            ReportError(Loc.L("Öffnen fehlgeschlagen", "Opening failed"), failureHint);
        }
    }

    private void CopyClientConfiguration()
    {
        // Without a token there is nothing usable to copy, so the clipboard is left untouched.
        if (_config.McpToken.Length == 0)
        {
            ReportError(Loc.L("Nicht kopiert", "Not copied"), Loc.L("In der .env ist kein McpToken eingetragen.", "No McpToken is set in the .env file."));
            return;
        }

        var data = new DataObject();
        // Unicode explizit, damit Sonderzeichen erhalten bleiben.
        data.SetText(BuildClientConfiguration(), TextDataFormat.UnicodeText);
        data.SetData(ExcludeFromMonitorFormat, new MemoryStream(new byte[4]));
        // copy: true - der Inhalt bleibt auch nach Programmende erhalten.
        // 5 x 100 ms Retry bei belegter Zwischenablage.
        try
        {
            // ExternalException comes out when the clipboard is still held after all five retries.
            Clipboard.SetDataObject(data, copy: true, retryTimes: 5, retryDelay: 100);
        }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            ReportError(Loc.L("Zwischenablage belegt", "Clipboard is busy"), ex.Message);
            return;
        }

        _log.Info(Loc.L("[TrayIconService] MCP-Client-Konfiguration kopiert (Inhalt nicht im Log)", "[TrayIconService] MCP client configuration copied (content not logged)"));
        ShowMessage(Loc.L("Konfiguration kopiert", "Configuration copied"), Loc.L("Die Zwischenablage enthält jetzt ein Geheimnis (MCP-Token). Nur in den eigenen MCP-Client einfügen.", "The clipboard now contains a secret (MCP token). Paste it only into your own MCP client."));
    }

    /// <summary>Streamable-HTTP-Transport; Feldnamen je Client anpassen.</summary>
    private string BuildClientConfiguration()
    {
        // Both values pass through EscapeJson so quotes or backslashes in the URL or token cannot
        // break the JSON. The doubled braces in the interpolated line are literal braces.
        return "{\n" +
               "  \"mcpServers\": {\n" +
               "    \"beltevio\": {\n" +
               "      \"type\": \"http\",\n" +
               $"      \"url\": \"{JsonHelper.EscapeJson(_config.McpUrl)}\",\n" +
               $"      \"headers\": {{ \"Authorization\": \"Bearer {JsonHelper.EscapeJson(_config.McpToken)}\" }}\n" +
               "    }\n" +
               "  }\n" +
               "}";
    }

    private void ImportMdFile()
    {
        using var openFileDialog = new OpenFileDialog
        {
            Title = Loc.L("Kurzbefehl importieren (.md)", "Import shortcut command (.md)"),
            Filter = Loc.L("Markdown Dateien (*.md)|*.md|Alle Dateien (*.*)|*.*", "Markdown files (*.md)|*.md|All files (*.*)|*.*"),
            Multiselect = false
        };

        // Cancelling the dialog returns without a message.
        if (openFileDialog.ShowDialog() != DialogResult.OK) return;

        var (ok, command, error) = _customCommands.ImportFromMd(openFileDialog.FileName);
        // Both ok and a non-null command are required before anything is added.
        if (!ok || command == null)
        {
            ReportError(Loc.L("Import fehlgeschlagen", "Import failed"), error);
            return;
        }

        // An import whose route already exists updates that command instead of adding a second
        // one.
        _customCommands.AddOrUpdate(command);
        _log.Info(Loc.L("[TrayIconService] Import erfolgreich: /" + command.Route + " → " + command.Target, "[TrayIconService] Import successful: /" + command.Route + " → " + command.Target));
        ShowMessage(Loc.L("Import erfolgreich", "Import successful"), "/" + command.Route + " → " + command.Target);
    }

    /// <summary>
    /// Every user-visible error is logged as a warning as well, and stays on screen for 4 seconds.
    /// </summary>
    private void ReportError(string title, string message)
    {
        _log.Warn("[TrayIconService] " + title + ": " + message);
        _notifyIcon.ShowBalloonTip(4000, title, message, ToolTipIcon.Error);
    }

    /// <summary>Beendet die App ueber das Tray-Menue.</summary>
    private void ExitApplication()
    {
        _log.Info(Loc.L("[TrayIconService] Beenden über Tray-Menü ausgelöst", "[TrayIconService] Exit requested from tray menu"));
        // Ends the message loop; disposal of this service is left to whoever owns it.
        Application.Exit();
    }

    public void ShowMessage(string title, string msg) => _notifyIcon.ShowBalloonTip(3000, title, msg, ToolTipIcon.Info);

    private void ToggleVisibility()
    {
        // A visible window is hidden; a hidden one is shown and brought to the front by the same
        // path as a double-click on the icon.
        if (_logForm.Visible) _logForm.Hide();
        else BringToForeground();
    }

    private void BringToForeground() => WindowHelper.BringToFront(_logForm);

    public void Dispose()
    {
        // Hidden before disposal so the icon leaves the tray at once.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }
}
