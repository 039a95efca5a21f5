using System.Collections.Concurrent;
using System.Text;
using BelteVio.Helpers;
using BelteVio.Services;

namespace BelteVio.UI;

/// <summary>
/// Main window: live log, newest entry first, with filter, command palette (Ctrl+Shift+P) and
/// toasts. Closing only hides it; the tray shows it again. Window settings persist through
/// <see cref="UiSettingsService"/>.
/// </summary>
public sealed class LogForm : Form
{
    private readonly LogService _log;
    private readonly AppConfig _config;
    private readonly UiSettingsService _uiSettings;
    private readonly LogPane _pane = new() { Dock = DockStyle.Fill };
    private readonly CommandPalette _palette = new();
    private readonly ToastOverlay _toast = new();
    private readonly Panel _header = new() { Dock = DockStyle.Top, BackColor = Theme.ChromeBack };
    private readonly Button _captionButton = new();
    private readonly TextBox _filter = new();
    private readonly ContextMenuStrip _listMenu = new();
    /// <summary>
    /// Hides the idle toast overlay, which would otherwise cover the list corner and take its
    /// clicks. One toast lives 150 + 2500 + 200 ms; the rest is margin.
    /// </summary>
    private readonly System.Windows.Forms.Timer _toastHideTimer = new() { Interval = 3300 };
    private readonly HashSet<LogLevel> _activeLevels = new();
    /// <summary>Every received entry of any level, oldest first, at most MaxLogEntries.</summary>
    private readonly List<LogEntry> _entries = new();
    /// <summary>Entries from the logging threads that still wait for the UI thread.</summary>
    private readonly ConcurrentQueue<LogEntry> _pending = new();
    /// <summary>1 while a flush is posted to the UI thread, so bursts cost one BeginInvoke.</summary>
    private int _flushQueued;
    /// <summary>Visible window rectangle from the settings, corrected for the frame once shown.</summary>
    private Rectangle? _savedBounds;

    private LogListBox List => _pane.List;
    private int MaxEntries => Math.Max(1, _config.MaxLogEntries);

    public LogForm(LogService log, AppConfig config, UiSettingsService uiSettings)
    {
        _log = log;
        _config = config;
        _uiSettings = uiSettings;

        Text = ServerCaption.Title(config);
        BackColor = Theme.FormBack;
        ForeColor = Theme.Text;
        Font = Theme.UiFont(9f);
        MinimumSize = new Size(UiEnvironment.Scale(480, this), UiEnvironment.Scale(260, this));
        LoadIcon();

        BuildHeader();
        BuildListMenu();
        // Fill first, Top second: docking runs from the last control, so the header takes its
        // strip and the pane the rest.
        Controls.Add(_pane);
        Controls.Add(_header);
        Controls.Add(_toast);
        Controls.Add(_palette);
        _toast.Visible = false;
        _toast.BringToFront();
        _toastHideTimer.Tick += (_, _) =>
        {
            _toastHideTimer.Stop();
            _toast.Visible = false;
        };

        ApplySettings(_uiSettings.Load());

        // Snapshot and subscription in one step, so no entry falls between them.
        var snapshot = _log.AttachAndSnapshot(OnLogEntry);
        _entries.AddRange(snapshot);
        TrimEntries();
        RebuildList();
    }

    private void LoadIcon()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "pcan.ico");
        try
        {
            if (File.Exists(path)) Icon = new Icon(path);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException) { Swallow.Log(ex); }
    }

    private void BuildHeader()
    {
        _header.Height = UiEnvironment.Scale(40, this);
        _captionButton.Text = ServerCaption.Title(_config);
        _captionButton.AutoSize = true;
        _captionButton.FlatStyle = FlatStyle.Flat;
        _captionButton.FlatAppearance.BorderSize = 0;
        _captionButton.FlatAppearance.MouseOverBackColor = Theme.ControlHot;
        _captionButton.FlatAppearance.MouseDownBackColor = Theme.Selection;
        _captionButton.BackColor = Theme.ChromeBack;
        _captionButton.ForeColor = Theme.Text;
        _captionButton.Font = Theme.UiFont(10f);
        _captionButton.UseMnemonic = false;
        _captionButton.Cursor = Cursors.Hand;
        _captionButton.AccessibleDescription = Loc.L("Öffnet die Befehlspalette (Strg+Umschalt+P)", "Opens the command palette (Ctrl+Shift+P)");
        _captionButton.Click += (_, _) => TogglePalette();

        _filter.BorderStyle = BorderStyle.FixedSingle;
        _filter.BackColor = Theme.ControlBack;
        _filter.ForeColor = Theme.Text;
        _filter.Font = Theme.UiFont(9.5f);
        _filter.Width = UiEnvironment.Scale(220, this);
        _filter.PlaceholderText = Loc.L("Filter", "Filter");
        _filter.AccessibleName = Loc.L("Log filtern", "Filter log");
        _filter.TextChanged += (_, _) => ApplyFilter();

        _header.Controls.Add(_captionButton);
        _header.Controls.Add(_filter);
        _header.Layout += (_, _) => LayoutHeader();
        _header.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 0, _header.Height - 1, _header.Width, _header.Height - 1);
        };
    }

    private void LayoutHeader()
    {
        var pad = UiEnvironment.Scale(8, this);
        var h = _header.ClientSize.Height;
        _captionButton.Location = new Point(pad, Math.Max(0, (h - _captionButton.Height) / 2));
        _filter.Location = new Point(Math.Max(0, _header.ClientSize.Width - pad - _filter.Width), Math.Max(0, (h - _filter.Height) / 2));
    }

    private void BuildListMenu()
    {
        _listMenu.Renderer = DarkModeHelper.DarkRenderer;
        _listMenu.BackColor = Theme.ControlBack;
        _listMenu.ForeColor = Theme.Text;
        var copy = new ToolStripMenuItem(Loc.L("Auswahl kopieren", "Copy selection"));
        copy.Click += (_, _) => CopySelection();
        var save = new ToolStripMenuItem(Loc.L("Angezeigtes Log speichern…", "Save shown log…"));
        save.Click += (_, _) => SaveShownLog();
        _listMenu.Items.AddRange([copy, save]);
        _listMenu.Opening += (_, _) =>
        {
            copy.Enabled = List.SelectedIndices.Count > 0;
            save.Enabled = List.Items.Count > 0;
        };
        List.ContextMenuStrip = _listMenu;
    }

    private void ApplySettings(UiSettings settings)
    {
        Opacity = settings.Opacity;
        TopMost = settings.TopMost;
        foreach (var name in settings.ActiveLevels)
        {
            if (Enum.TryParse<LogLevel>(name, ignoreCase: true, out var level))
                _activeLevels.Add(level);
        }
        if (_activeLevels.Count == 0)
        {
            foreach (LogLevel level in Enum.GetValues(typeof(LogLevel)))
                _activeLevels.Add(level);
        }

        var size = new Size(
            settings.WindowWidth > 0 ? settings.WindowWidth : UiSettings.Default.WindowWidth,
            settings.WindowHeight > 0 ? settings.WindowHeight : UiSettings.Default.WindowHeight);
        var saved = new Rectangle(new Point(settings.WindowLeft, settings.WindowTop), size);
        // The position counts only while its title strip is on some screen, so a disconnected
        // monitor does not leave the window out of reach.
        var titleStrip = new Rectangle(saved.Left, saved.Top, saved.Width, UiEnvironment.Scale(30, this));
        if (settings.WindowLeft != -1 && settings.WindowTop != -1
            && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(titleStrip)))
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = saved;
            _savedBounds = saved;
        }
        else
        {
            StartPosition = FormStartPosition.CenterScreen;
            Size = size;
        }
        if (settings.WindowMaximized)
            WindowState = FormWindowState.Maximized;
    }

    private void SaveSettings()
    {
        if (!IsHandleCreated || IsDisposed) return;
        var maximized = WindowState == FormWindowState.Maximized;
        // Maximized or minimized windows report the screen, so the normal rectangle is stored.
        var bounds = WindowState == FormWindowState.Normal ? VisibleBounds() : RestoreBounds;
        _uiSettings.Save(new UiSettings(
            Opacity,
            Enum.GetValues(typeof(LogLevel)).Cast<LogLevel>().Where(_activeLevels.Contains).Select(l => l.ToString()).ToArray(),
            TopMost,
            bounds.Width,
            bounds.Height,
            maximized,
            bounds.Left,
            bounds.Top));
    }

    /// <summary>
    /// Window rectangle without the invisible resize border (DWM extended frame bounds),
    /// or <see cref="Control.Bounds"/> where that is unavailable.
    /// </summary>
    private Rectangle VisibleBounds()
    {
        try
        {
            return WindowBoundsHelper.Get(Handle) ?? Bounds;
        }
        // user32/dwmapi exist only on Windows; under Mono the managed bounds serve instead.
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return Bounds;
        }
        catch (Exception ex)
        {
            Swallow.Log(ex);
            return Bounds;
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The settings hold the visible rectangle; the frame around it is known only now, so
        // the window grows by the invisible border to end up where it was.
        if (_savedBounds is { } saved && WindowState == FormWindowState.Normal)
        {
            var visible = VisibleBounds();
            var b = Bounds;
            Bounds = new Rectangle(
                saved.Left - (visible.Left - b.Left),
                saved.Top - (visible.Top - b.Top),
                saved.Width + (b.Width - visible.Width),
                saved.Height + (b.Height - visible.Height));
        }
        _savedBounds = null;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Entries that arrived before the handle existed could not be posted yet.
        if (!_pending.IsEmpty && Interlocked.Exchange(ref _flushQueued, 1) == 0)
            PostFlush();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (!Visible)
            SaveSettings();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (e.Cancel) return;
        // Only an exiting application really closes the window; the user's close hides it to
        // the tray (Task Manager's close is an exit too).
        if (e.CloseReason is not (CloseReason.ApplicationExitCall or CloseReason.WindowsShutDown
            or CloseReason.TaskManagerClosing))
        {
            e.Cancel = true;
            _palette.Close();
            Hide();
            return;
        }
        SaveSettings();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        var margin = UiEnvironment.Scale(12, this);
        // Bottom right, clear of the log's scroll bar.
        _toast.Location = new Point(
            Math.Max(0, ClientSize.Width - _toast.Width - margin - UiEnvironment.Scale(12, this)),
            Math.Max(_header.Bottom, ClientSize.Height - _toast.Height - margin));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.Shift | Keys.P))
        {
            TogglePalette();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ---- entries ----

    /// <summary>Runs on the logging thread, inside the LogService lock: queue only.</summary>
    private void OnLogEntry(LogEntry entry)
    {
        _pending.Enqueue(entry);
        // A hidden window that was never shown has no handle; the queue keeps only what could
        // be shown anyway.
        while (_pending.Count > MaxEntries && _pending.TryDequeue(out _)) { }
        if (Interlocked.Exchange(ref _flushQueued, 1) == 0)
            PostFlush();
    }

    private void PostFlush()
    {
        if (IsDisposed || !IsHandleCreated)
        {
            // OnHandleCreated posts the flush later.
            Volatile.Write(ref _flushQueued, 0);
            return;
        }
        try
        {
            BeginInvoke(new Action(FlushPending));
        }
        // The handle can be destroyed between the check and the call.
        catch (InvalidOperationException)
        {
            Volatile.Write(ref _flushQueued, 0);
        }
    }

    private void FlushPending()
    {
        // Reset before draining, so an entry that arrives meanwhile posts another flush.
        Volatile.Write(ref _flushQueued, 0);
        if (IsDisposed) return;
        var batch = new List<LogEntry>();
        while (_pending.TryDequeue(out var entry))
            batch.Add(entry);
        if (batch.Count == 0) return;

        _entries.AddRange(batch);
        TrimEntries();
        var shown = batch.Where(Matches).ToList();
        if (shown.Count == 0) return;

        var top = List.Items.Count > 0 ? List.TopIndex : 0;
        var selected = List.SelectedIndices.Cast<int>().ToList();
        List.BeginUpdate();
        foreach (var entry in shown)
            List.Items.Insert(0, entry);
        while (List.Items.Count > MaxEntries)
            List.Items.RemoveAt(List.Items.Count - 1);
        // The selection follows its entries down. The native list does that by itself, Mono's
        // keeps the indices; very large selections are left alone.
        if (selected.Count is > 0 and <= 500)
        {
            var expected = selected.Select(i => i + shown.Count).Where(i => i < List.Items.Count).ToList();
            if (!expected.SequenceEqual(List.SelectedIndices.Cast<int>()))
            {
                List.ClearSelected();
                foreach (var i in expected)
                    List.SetSelected(i, true);
            }
        }
        // At the top the newest entries scroll in; further down the visible rows stay put.
        if (top > 0)
            List.TopIndex = Math.Min(List.Items.Count - 1, top + shown.Count);
        List.EndUpdate();
        foreach (var entry in shown)
            List.BeginFade(entry);
        _pane.SyncScrollBar();
    }

    private void TrimEntries()
    {
        var excess = _entries.Count - MaxEntries;
        if (excess > 0)
            _entries.RemoveRange(0, excess);
    }

    private bool Matches(LogEntry entry)
    {
        if (!_activeLevels.Contains(entry.Level)) return false;
        var filter = List.FilterText;
        return filter.Length == 0
            || entry.Message.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
            || entry.Source.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Refills the list from the stored entries after a level or filter change.</summary>
    private void RebuildList()
    {
        var items = new List<object>();
        for (var i = _entries.Count - 1; i >= 0 && items.Count < MaxEntries; i--)
        {
            if (Matches(_entries[i]))
                items.Add(_entries[i]);
        }
        List.BeginUpdate();
        List.Items.Clear();
        List.Items.AddRange(items.ToArray());
        List.EndUpdate();
        _pane.HideDetail();
        _pane.SyncScrollBar();
    }

    private void ApplyFilter()
    {
        List.FilterText = string.IsNullOrWhiteSpace(_filter.Text) ? "" : _filter.Text;
        RebuildList();
        List.Invalidate();
    }

    // ---- commands ----

    private void TogglePalette()
    {
        if (_palette.IsOpen)
            _palette.Close();
        else
            _palette.Open(BuildCommands());
    }

    private List<PaletteCommand> BuildCommands()
    {
        var commands = new List<PaletteCommand>();
        foreach (LogLevel level in Enum.GetValues(typeof(LogLevel)))
        {
            var name = level.ToString();
            var active = _activeLevels.Contains(level);
            commands.Add(new PaletteCommand
            {
                Label = active
                    ? Loc.L($"{name}-Einträge ausblenden", $"Hide {name} entries")
                    : Loc.L($"{name}-Einträge einblenden", $"Show {name} entries"),
                Execute = () => ToggleLevel(level),
            });
        }
        commands.Add(new PaletteCommand
        {
            Label = TopMost
                ? Loc.L("Nicht mehr im Vordergrund halten", "Stop keeping on top")
                : Loc.L("Immer im Vordergrund", "Always on top"),
            Execute = ToggleTopMost,
        });
        commands.Add(new PaletteCommand
        {
            Label = Opacity < 1.0
                ? Loc.L("Deckkraft: voll", "Opacity: full")
                : Loc.L($"Deckkraft: {Theme.WindowOpacity:P0}", $"Opacity: {Theme.WindowOpacity:P0}"),
            Execute = ToggleOpacity,
        });
        commands.Add(new PaletteCommand { Label = Loc.L("Ansicht leeren", "Clear view"), Execute = ClearView });
        commands.Add(new PaletteCommand { Label = Loc.L("Auswahl kopieren", "Copy selection"), Execute = CopySelection });
        commands.Add(new PaletteCommand { Label = Loc.L("Angezeigtes Log speichern…", "Save shown log…"), Execute = SaveShownLog });
        return commands;
    }

    private void ShowToast(string text, bool success)
    {
        _toast.Visible = true;
        _toast.BringToFront();
        _toast.Show(text, success);
        _toastHideTimer.Stop();
        _toastHideTimer.Start();
    }

    private void ToggleLevel(LogLevel level)
    {
        var nowActive = _activeLevels.Add(level);
        if (!nowActive)
            _activeLevels.Remove(level);
        RebuildList();
        ShowToast(nowActive
            ? Loc.L($"{level} eingeblendet", $"{level} shown")
            : Loc.L($"{level} ausgeblendet", $"{level} hidden"), true);
    }

    private void ToggleTopMost()
    {
        TopMost = !TopMost;
        ShowToast(TopMost
            ? Loc.L("Immer im Vordergrund", "Always on top")
            : Loc.L("Nicht mehr im Vordergrund", "No longer on top"), true);
    }

    private void ToggleOpacity()
    {
        Opacity = Opacity < 1.0 ? 1.0 : Theme.WindowOpacity;
        ShowToast(Loc.L($"Deckkraft {Opacity:P0}", $"Opacity {Opacity:P0}"), true);
    }

    private void ClearView()
    {
        _entries.Clear();
        RebuildList();
        ShowToast(Loc.L("Ansicht geleert", "View cleared"), true);
    }

    /// <summary>Selected entries in time order, oldest first; the list shows newest first.</summary>
    private List<LogEntry> SelectedEntries()
    {
        var result = new List<LogEntry>();
        var indices = List.SelectedIndices.Cast<int>().OrderByDescending(i => i);
        foreach (var i in indices)
        {
            if (List.Items[i] is LogEntry entry)
                result.Add(entry);
        }
        return result;
    }

    private void CopySelection()
    {
        var entries = SelectedEntries();
        if (entries.Count == 0)
        {
            ShowToast(Loc.L("Nichts ausgewählt", "Nothing selected"), false);
            return;
        }
        if (ClipboardHelper.TrySetText(string.Join(Environment.NewLine, entries)))
            ShowToast(Loc.L($"{entries.Count} Einträge kopiert", $"{entries.Count} entries copied"), true);
        else
            ShowToast(Loc.L("Zwischenablage belegt", "Clipboard is busy"), false);
    }

    private void SaveShownLog()
    {
        if (List.Items.Count == 0)
        {
            ShowToast(Loc.L("Keine Einträge zum Speichern", "No entries to save"), false);
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Title = Loc.L("Angezeigtes Log speichern", "Save shown log"),
            Filter = Loc.L("Textdateien (*.txt)|*.txt|Alle Dateien (*.*)|*.*", "Text files (*.txt)|*.txt|All files (*.*)|*.*"),
            FileName = $"beltevio_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Written oldest first, like the log file.
        var sb = new StringBuilder();
        for (var i = List.Items.Count - 1; i >= 0; i--)
            sb.AppendLine(List.Items[i].ToString());
        try
        {
            File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(false));
            ShowToast(Loc.L("Gespeichert: ", "Saved: ") + Path.GetFileName(dialog.FileName), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            _log.Warn("[LogForm] " + ex.Message);
            ShowToast(Loc.L("Speichern fehlgeschlagen", "Saving failed"), false);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _log.NewLogEntry -= OnLogEntry;
            _listMenu.Dispose();
            _toastHideTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
