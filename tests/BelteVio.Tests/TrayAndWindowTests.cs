/*
 * Checks two desktop pieces: the autostart entry in the current user's Run registry key, and the
 * log window. Closing the log window hides it and writes its size to ui_settings.json in the data
 * dir.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using BelteVio.Helpers;
using BelteVio.Services;
using BelteVio.UI;

namespace BelteVio.Tests;

public class TrayAndWindowTests
{
    [Fact]
    public void Autostart_RunKeyHoldsTheQuotedProgram()
    {
        // The path contains a space, which is why the registry value is expected in quotes.
        var autostart = new AutostartService(McpHarness.Log, "/opt/Belte Vio/BelteVio.exe");
        object? RunValue()
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return run?.GetValue("BelteVio");
        }
        autostart.SetEnabled(true);
        Assert.True(autostart.IsEnabled);
        Assert.Equal("\"/opt/Belte Vio/BelteVio.exe\"", RunValue());
        autostart.SetEnabled(false);
        Assert.False(autostart.IsEnabled);
        // Disabling removes the value rather than leaving an empty one.
        Assert.Null(RunValue());
    }

    [Fact]
    public void LogForm_CloseHidesAndKeepsWindowSettings()
    {
        Exception? error = null;
        // WinForms needs an STA thread. An exception thrown there would not fail the test, so it
        // is stored and asserted null after Join.
        var ui = new Thread(() =>
        {
            try
            {
                var file = Path.Combine(AppPaths.DataDir, "ui_settings.json");
                // Removing old settings ensures the values read below were written by this close.
                File.Delete(file);
                var dir = McpHarness.TempDir();
                using var form = new LogForm(McpHarness.Log, new AppConfig(Path.Combine(dir, ".env")), new UiSettingsService(McpHarness.Log));
                form.Show();
                form.Size = new Size(720, 410);
                McpHarness.Log.Warn("[Test] shown in the window");
                // Pumps pending messages so the shown form and the logged line are processed
                // before closing.
                Application.DoEvents();
                form.Close();
                Application.DoEvents();
                // Close must hide the form, not dispose it, so it can be shown again.
                Assert.False(form.IsDisposed);
                Assert.False(form.Visible);
                var saved = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
                Assert.Equal(720, saved.GetProperty("WindowWidth").GetInt32());
                Assert.Equal(410, saved.GetProperty("WindowHeight").GetInt32());
            }
            catch (Exception ex) { error = ex; }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();
        Assert.Null(error);
    }
}
