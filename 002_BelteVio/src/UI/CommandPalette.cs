/*
 * Implements a floating command picker drawn as a rounded overlay inside its parent control rather
 * than a separate window. Open copies the given commands and refilters them with a subsequence
 * match on every change to the text box, resizing and centring the overlay to fit the matches.
 * Arrow keys move the list selection while focus stays in the text box. Enter or a click closes
 * the overlay and then runs the selected command's Execute action, and Escape only closes it.
 */
using System.Drawing;
using System.Windows.Forms;
using BelteVio.Helpers;

namespace BelteVio.UI;

// Befehlspalette im VS-Code-Stil: schwebende Karte mit Filter-Zeile und
// fuzzy-gefilterter Aktionsliste. Overlay auf einem Host-Panel – kein eigenes
// Fenster.
public sealed class CommandPalette : Panel
{
    private readonly TextBox _input = new();
    private readonly Panel _separator = new() { Height = 1, BackColor = Theme.Border };
    private readonly ListBox _list = new();

    /// <summary>
    /// _filtered keeps the matches in list order, so a ListBox index maps directly to a command.
    /// </summary>
    private List<PaletteCommand> _all = new();
    private List<PaletteCommand> _filtered = new();

    public bool IsOpen => Visible;

    public CommandPalette()
    {
        Visible = false;
        BackColor = Theme.ControlBack;
        Tag = "self-themed";
        Width = PaletteWidth;
        AccessibleRole = AccessibleRole.Dialog;
        AccessibleName = Loc.L("Befehlspalette", "Command palette");

        _input.BorderStyle = BorderStyle.None;
        _input.BackColor = Theme.ControlBack;
        _input.ForeColor = Theme.Text;
        _input.Font = Theme.UiFont(11);
        _input.PlaceholderText = Loc.L("Aktion suchen…", "Search actions…");
        _input.AccessibleName = Loc.L("Aktion suchen", "Search actions");
        _input.AccessibleDescription = Loc.L("Pfeiltasten waehlen, Enter fuehrt aus, Esc schliesst", "Arrow keys select, Enter runs, Esc closes");
        _input.KeyDown += OnInputKeyDown;
        _input.TextChanged += (_, _) => Refilter();

        _list.BorderStyle = BorderStyle.None;
        _list.BackColor = Theme.ControlBack;
        _list.ForeColor = Theme.Text;
        _list.Font = Theme.UiFont(9.5f);
        _list.DrawMode = DrawMode.OwnerDrawFixed;
        _list.ItemHeight = RowHeight;
        _list.IntegralHeight = false;
        _list.DrawItem += OnDrawListItem;
        _list.AccessibleName = Loc.L("Aktionen", "Actions");
        // Runs whichever row is selected when the click is handled.
        _list.MouseClick += (_, _) => ExecuteSelected();

        Controls.Add(_input);
        Controls.Add(_separator);
        Controls.Add(_list);
    }

    private int PaletteWidth => UiEnvironment.Scale(480, this);
    private int RowHeight => UiEnvironment.Scale(28, this);
    /// <summary>
    /// At least 36 scaled pixels, growing with the text box's font so that, at 100% scale, 6 pixels
    /// of padding remain above and below it.
    /// </summary>
    private int InputHeight => Math.Max(UiEnvironment.Scale(36, this), _input.PreferredHeight + UiEnvironment.Scale(12, this));
    private const int MaxRows = 8;
    private const int Radius = 10;

    public void Open(IReadOnlyList<PaletteCommand> commands)
    {
        // Copying keeps later changes to the caller's list from affecting filtering.
        _all = new List<PaletteCommand>(commands);
        // Setting an empty string raises TextChanged only if the text was not already empty, so
        // Refilter is also called directly.
        _input.Text = "";
        Refilter();
        Visible = true;
        BringToFront();
        Reposition();
        _input.Focus();
    }

    public void Close()
    {
        Visible = false;
        // Hands focus back to the host so keystrokes stop reaching the hidden text box.
        Parent?.Focus();
    }

    private void Reposition()
    {
        // Without a parent the location is left unchanged; otherwise the overlay is centred,
        // clamped so it never starts at a negative coordinate.
        if (Parent == null) return;
        Location = new Point(
            Math.Max(0, (Parent.ClientSize.Width - Width) / 2),
            Math.Max(0, (Parent.ClientSize.Height - Height) / 2));
    }

    private void Refilter()
    {
        var q = _input.Text.Trim();
        var scored = new List<(PaletteCommand Cmd, int Score)>();
        foreach (var c in _all)
            if (FuzzyMatch(q, c.Label, out var score))
                scored.Add((c, score));
        // Ascending, so the smallest score, meaning the tightest match, is listed first.
        scored.Sort((a, b) => a.Score.CompareTo(b.Score));
        _filtered = scored.ConvertAll(r => r.Cmd);

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var c in _filtered)
            _list.Items.Add(c.Label);
        _list.EndUpdate();
        // Preselecting the first row lets Enter run the best match straight away.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        ResizeToContent();
    }

    // Teilsequenz-Match: alle Query-Zeichen in Reihenfolge, kleinerer Score = besser
    private static bool FuzzyMatch(string query, string text, out int score)
    {
        score = 0;
        // An empty query matches everything with score 0, so Open lists every command. Example:
        // query "op" scores 0 on "Open"; on "Close palette" 'o' is at 2 (gap 2) and 'p' at 6 (gap
        // 6-3=3), giving 5.
        if (query.Length == 0) return true;
        int pos = 0;
        foreach (var ch in query)
        {
            int idx = text.IndexOf(ch.ToString(), pos, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;
            score += idx - pos;
            pos = idx + 1;
        }
        return true;
    }

    private void ResizeToContent()
    {
        // With no parent the height is unbounded, so the row limit falls to MaxRows.
        var parentSize = Parent?.ClientSize ?? new Size(PaletteWidth, int.MaxValue);
        int inputH = InputHeight;
        // Example: parent height 300, input 36, row 28 gives (300-36-1)/28 = 9, clamped to 8
        // visible rows.
        int rows = Math.Clamp((parentSize.Height - inputH - 1) / RowHeight, 1, MaxRows);
        Width = Math.Min(PaletteWidth, parentSize.Width);

        int inset = UiEnvironment.Scale(12, this);
        _input.SetBounds(inset, (inputH - _input.Height) / 2, Width - 2 * inset, _input.Height);
        _separator.SetBounds(0, inputH, Width, 1);
        // Reserves at least one row even with no matches, so the list area never collapses.
        _list.SetBounds(0, inputH + 1, Width, Math.Clamp(_filtered.Count, 1, rows) * RowHeight);
        Height = _list.Bottom;

        // The region must be rebuilt on each resize, since it clips the corners to the current
        // size.
        Region = Draw.RoundedRegion(new Rectangle(0, 0, Width, Height), Radius);
        Reposition();
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Up:
                if (_list.Items.Count > 0) _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 1);
                // Suppressing the key keeps Up and Down from moving the caret in the text box.
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.Down:
                if (_list.Items.Count > 0) _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1);
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.Enter:
                ExecuteSelected();
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.Escape:
                Close();
                e.Handled = e.SuppressKeyPress = true;
                break;
        }
    }

    private void ExecuteSelected()
    {
        // With no selection, such as an empty list, Enter or a click just closes the overlay.
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _filtered.Count) { Close(); return; }
        var cmd = _filtered[_list.SelectedIndex];
        // Closing first means the command runs with the overlay hidden and focus already back on
        // the host.
        Close();
        cmd.Execute();
    }

    private void OnDrawListItem(object? sender, DrawItemEventArgs e)
    {
        // An index of -1 occurs when the list is drawn with no items.
        if (e.Index < 0) return;
        bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        using (var bg = new SolidBrush(isSelected ? Theme.Selection : Theme.ControlBack))
            e.Graphics.FillRectangle(bg, e.Bounds);

        string text = _list.Items[e.Index].ToString() ?? "";
        var textRect = new Rectangle(e.Bounds.X + 12, e.Bounds.Y, e.Bounds.Width - 20, e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, text, _list.Font, textRect, Theme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

public sealed class PaletteCommand
{
    public required string Label { get; init; }
    public required Action Execute { get; init; }
}
