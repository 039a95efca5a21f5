/*
 * Paints each LogEntry as one owner-drawn row: a level-tinted background, an accent bar, the time,
 * a level tag, a source badge and the message, with the first filter match marked. BeginFade
 * records an entry with a step count, and a 50 ms timer counts every recorded entry down,
 * repainting only visible rows that are still fading, so new rows flash in their level colour and
 * settle back. After scroll-related window messages, NotifyTopIndex raises TopIndexChanged only
 * when the top row really moved, which lets a container drive an external scroll bar.
 * OverhangWidth narrows the message column so text stays out of a strip covered from outside.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using BelteVio.Services;
using Timer = System.Windows.Forms.Timer;

namespace BelteVio.UI;

public class LogListBox : ListBox
{
    /// <summary>
    /// A fade lasts FadeSteps timer ticks, about 300 ms at 50 ms per tick; the overlay strength is
    /// FadeStrength scaled by remaining steps, so 6 steps give 0.15 and 1 step gives 0.025.
    /// </summary>
    private const int FadeSteps = 6;
    private const double FadeStrength = 0.15;

    /// <summary>Breite der nativen Scrollleiste, um die die Message-Spalte schmaler gezeichnet wird.</summary>
    [DefaultValue(0)]
    public int OverhangWidth { get; set; }
    /// <summary>
    /// Measured from the mono font in OnFontChanged and not set anywhere else.
    /// </summary>
    private int _timeWidth;
    private int _levelWidth;
    /// <summary>
    /// Base sizes 22, 4, 8, 8 and 110 go through UiEnvironment.Scale on every access, so they
    /// follow this control's current scaling.
    /// </summary>
    private int RowHeight => UiEnvironment.Scale(22, this);
    private int AccentWidth => UiEnvironment.Scale(4, this);
    private int PadLeft => UiEnvironment.Scale(8, this);
    private int ColGap => UiEnvironment.Scale(8, this);
    private int SourceWidth => UiEnvironment.Scale(110, this);
    /// <summary>
    /// -1 means no row is under the mouse; InvalidateRow ignores it.
    /// </summary>
    private int _hoverIndex = -1;

    /// <summary>
    /// Aktueller Filter; Treffer werden im Message-Text hervorgehoben.
    /// Reine Anzeige-Sache.
    /// </summary>
    [DefaultValue("")]
    public string FilterText { get; set; } = "";
    /// <summary>
    /// Keyed by reference, so two entries with equal values still fade independently; the value is
    /// the number of remaining steps.
    /// </summary>
    private readonly Dictionary<LogEntry, int> _fade = new(ReferenceEqualityComparer.Instance);
    // 50 ms = ~20 fps.
    private readonly Timer _fadeTimer = new() { Interval = 50 };
    /// <summary>
    /// _monoFont is replaced by the control Font on every font change; _badgeFont is owned here and
    /// disposed on font change and on Dispose.
    /// </summary>
    private Font _monoFont = Theme.MonoFont();
    private Font _badgeFont = Theme.UiFont(8f);

    /// <summary>
    /// OwnerDrawFixed gives all rows the same ItemHeight and routes their painting to OnDrawItem;
    /// IntegralHeight false lets the list fill its height without snapping to whole rows.
    /// </summary>
    public LogListBox()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = RowHeight;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        SelectionMode = SelectionMode.MultiExtended;
        AccessibleName = BelteVio.Helpers.Loc.L("Log-Eintraege", "Log entries");
        AccessibleDescription = BelteVio.Helpers.Loc.L(
            "Neueste zuerst; Kontextmenue (Umschalt+F10) fuer Kopieren und Speichern",
            "Newest first; context menu (Shift+F10) for copy and save");
        BackColor = Theme.LogBack;
        ForeColor = Theme.Text;
        Font = _monoFont;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        // The timer is only subscribed here; BeginFade starts it.
        _fadeTimer.Tick += OnFadeTick;
    }

    /// <summary>
    /// Re-fading an entry restarts it at full strength; with more than 200 pending fades all of
    /// them are dropped, so a burst of entries cannot grow the dictionary without bound.
    /// </summary>
    public void BeginFade(LogEntry entry)
    {
        if (_fade.Count > 200)
            _fade.Clear();
        _fade[entry] = FadeSteps;
        if (!_fadeTimer.Enabled)
            _fadeTimer.Start();
    }

    private void OnFadeTick(object? sender, EventArgs e)
    {
        if (_fade.Count == 0)
        {
            _fadeTimer.Stop();
            return;
        }
        // Keys are copied with ToList because changing the dictionary while enumerating it throws;
        // an entry at 6 steps goes 5, 4, 3, 2, 1 and is removed on the sixth tick.
        foreach (var entry in _fade.Keys.ToList())
        {
            var steps = _fade[entry] - 1;
            if (steps <= 0)
                _fade.Remove(entry);
            else
                _fade[entry] = steps;
        }
        InvalidateVisibleRows();
        if (_fade.Count == 0)
            _fadeTimer.Stop();
    }

    // Nur die gerade sichtbaren Zeilen mit aktivem Fade neu zeichnen.
    private void InvalidateVisibleRows()
    {
        if (Items.Count == 0)
            return;
        var first = Math.Max(0, TopIndex);
        // Rows that fit plus one for a partially visible row, clamped to the last item: TopIndex
        // 10, height 220, ItemHeight 22 gives rows 10 to 21.
        var last = Math.Min(Items.Count - 1, first + ClientSize.Height / Math.Max(1, ItemHeight) + 1);
        for (var i = first; i <= last; i++)
        {
            if (Items[i] is LogEntry entry && _fade.ContainsKey(entry))
                InvalidateRow(i);
        }
    }

    /// <summary>
    /// _lastTopIndex starts at -1, so the first call always raises the event; an empty list counts
    /// as top index 0.
    /// </summary>
    public void NotifyTopIndex()
    {
        var current = Items.Count > 0 ? TopIndex : 0;
        if (current == _lastTopIndex)
            return;
        _lastTopIndex = current;
        TopIndexChanged?.Invoke();
    }
    private int _lastTopIndex = -1;

    // Win32-Nachrichten, nach denen sich der sichtbare Bereich der Liste geaendert haben kann.
    private const int WM_VSCROLL = 0x0115;
    private const int WM_MOUSEWHEEL = 0x020A;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_LBUTTONDOWN = 0x0201;

    // After any message that may scroll the list, report a changed TopIndex.
    protected override void WndProc(ref Message m)
    {
        // The base handler runs first so TopIndex already reflects the scroll when it is compared.
        base.WndProc(ref m);
        switch (m.Msg)
        {
            case WM_KEYDOWN or WM_VSCROLL or WM_LBUTTONDOWN or WM_MOUSEWHEEL:
                NotifyTopIndex();
                break;
        }
    }

    // Explorer-style context menu: a right-click also moves the selection to the clicked item
    // unless it is already selected. A right-click on empty space leaves the selection alone.
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            var index = IndexFromPoint(e.Location);
            if (index >= 0 && index < Items.Count && !SelectedIndices.Contains(index))
                SelectedIndex = index;
        }
        base.OnMouseDown(e);
    }

    // Mouse hover highlight, WinForms has no built-in hover state in an
    // owner-drawn ListBox. Only the two affected rows are repainted.
    protected override void OnMouseMove(MouseEventArgs e)
    {
        // When the pointer moves between rows, both the old and the new row are repainted; -1 from
        // empty space is skipped by InvalidateRow.
        base.OnMouseMove(e);
        var index = IndexFromPoint(e.Location);
        if (index == _hoverIndex)
            return;
        var previous = _hoverIndex;
        _hoverIndex = index;
        InvalidateRow(previous);
        InvalidateRow(index);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        var previous = _hoverIndex;
        _hoverIndex = -1;
        InvalidateRow(previous);
    }

    private void InvalidateRow(int index)
    {
        if (index < 0 || index >= Items.Count)
            return;
        Invalidate(GetItemRectangle(index));
    }

    /// <summary>
    /// Only here are the column widths measured; a monospaced font makes "00:00:00.000" and
    /// "[ERROR]" the widest time and tag, since every tag is five characters long.
    /// </summary>
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        _monoFont = Font;
        // The previous badge font is disposed so no GDI handle is left behind per font change.
        _badgeFont.Dispose();
        _badgeFont = Theme.UiFont(8.5f);
        _timeWidth = TextRenderer.MeasureText("00:00:00.000", _monoFont).Width + ColGap;
        _levelWidth = TextRenderer.MeasureText("[ERROR]", _monoFont).Width;
        // Row height grows with the font: 6 px margin over the font height, at least RowHeight.
        ItemHeight = Math.Max(RowHeight, Font.Height + 6);
    }

    /// <summary>
    /// Paint order is background, fade overlay, accent bar, time, level tag, source badge, message,
    /// focus rectangle; x advances column by column, and items that are not LogEntry fall back to
    /// default drawing.
    /// </summary>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= Items.Count)
            return;
        if (Items[e.Index] is not LogEntry entry)
        {
            base.OnDrawItem(e);
            return;
        }
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var bounds = e.Bounds;
        var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        // Selection & hover tint only the background, level text colours stay visible.
        var baseBack = selected ? LogColors.Blend(Theme.Cyan, Theme.Selection, 0.10)
            : e.Index == _hoverIndex ? Theme.RowHover
            : e.Index % 2 == 1 ? Theme.RowAlt : Theme.LogBack;
        var back = selected ? baseBack : LogColors.RowBackground(entry.Level, baseBack);
        using (var brush = new SolidBrush(back))
            g.FillRectangle(brush, bounds);
        // Selected rows get no fade overlay; strength falls linearly, e.g. 3 remaining steps give
        // 0.15 × 3 / 6 = 0.075.
        if (_fade.TryGetValue(entry, out var steps) && steps > 0 && !selected)
        {
            var strength = FadeStrength * steps / FadeSteps;
            using var fadeBrush = new SolidBrush(LogColors.Blend(LogColors.LevelColor(entry.Level), back, strength));
            g.FillRectangle(fadeBrush, bounds);
        }
        using (var accent = new SolidBrush(LogColors.LevelAccent(entry.Level)))
            g.FillRectangle(accent, bounds.Left, bounds.Top, AccentWidth, bounds.Height);

        var fore = LogColors.LevelColor(entry.Level);

        var x = bounds.Left + AccentWidth + PadLeft;
        TextRenderer.DrawText(g, entry.Time, _monoFont, new Rectangle(x, bounds.Top, _timeWidth, bounds.Height),
            Theme.TextMuted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        x += _timeWidth;

        TextRenderer.DrawText(g, "[" + LevelTag(entry.Level) + "]", _monoFont,
            new Rectangle(x, bounds.Top, _levelWidth, bounds.Height),
            fore, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        x += _levelWidth + ColGap;

        // An empty source draws no badge, but its column width is still added below so messages
        // stay aligned.
        if (entry.Source.Length > 0)
        {
            DrawSourceBadge(g, new Rectangle(x, bounds.Top + 3, SourceWidth, bounds.Height - 6),
                entry.Source, back);
        }
        x += SourceWidth + ColGap;

        // The part of the list covered by the native scroll bar is kept free of message text.
        var overhang = Math.Max(0, OverhangWidth - (Width - ClientSize.Width));
        var messageWidth = bounds.Right - x - PadLeft - overhang;
        if (messageWidth > 0)
        {
            DrawMessage(g, new Rectangle(x, bounds.Top, messageWidth, bounds.Height), entry.Message,
                entry.Level == LogLevel.Debug ? Theme.TextMuted : Theme.Text, back,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
        if (selected && (e.State & DrawItemState.Focus) == DrawItemState.Focus)
            ControlPaint.DrawFocusRectangle(g, bounds, Theme.Text, back);
    }

    // Filter highlight: paints the Message in segments with TextRenderer, the match
    // segment with a marker background. Measure with NoPadding, same as the draw afterwards.
    private void DrawMessage(Graphics g, Rectangle rect, string message, Color color, Color rowBack, TextFormatFlags flags)
    {
        // Only the first case-insensitive match is marked; with an empty filter or no match the
        // message is drawn in one call with an ellipsis.
        var index = FilterText.Length == 0
            ? -1
            : message.IndexOf(FilterText, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            TextRenderer.DrawText(g, message, _monoFont, rect, color, flags);
            return;
        }
        var x = rect.Left;
        // Segments are drawn left to right from the shared x, each clipped at rect.Right; for
        // "connect failed" and filter "FAIL" the segments are "connect ", "fail" and "ed", keeping
        // the message's own casing.
        void DrawSegment(string text, bool match)
        {
            if (text.Length == 0 || x >= rect.Right)
                return;
            var width = TextRenderer.MeasureText(g, text, _monoFont, new Size(int.MaxValue, rect.Height),
                TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix).Width;
            var segmentRect = new Rectangle(x, rect.Top, Math.Min(width, rect.Right - x), rect.Height);
            if (match)
            {
                using var marker = new SolidBrush(LogColors.Blend(Theme.Warning, rowBack, 0.18));
                g.FillRectangle(marker, segmentRect);
            }
            TextRenderer.DrawText(g, text, _monoFont, segmentRect, match ? Theme.Warning : color,
                TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            x += width;
        }
        DrawSegment(message[..index], false);
        DrawSegment(message.Substring(index, FilterText.Length), true);
        DrawSegment(message[(index + FilterText.Length)..], false);
    }

    /// <summary>
    /// Tags are padded to five characters so the closing bracket lines up in the monospaced font.
    /// </summary>
    private static string LevelTag(LogLevel level) => level switch
    {
        LogLevel.Info => "INFO ",
        LogLevel.Warn => "WARN ",
        LogLevel.Error => "ERROR",
        LogLevel.Debug => "DEBUG",
        LogLevel.Success => "OK   ",
        _ => "?    ",
    };

    /// <summary>
    /// The badge is as wide as the text plus 10 px, capped at SourceWidth, with longer names
    /// ellipsised; the smoothing mode is saved and restored so anti-aliasing does not carry over to
    /// the rest of the row.
    /// </summary>
    private void DrawSourceBadge(Graphics g, Rectangle rect, string source, Color rowBack)
    {
        var color = LogColors.SourceColor(source);
        var fill = LogColors.Blend(color, rowBack, 0.15);
        var border = LogColors.Blend(color, rowBack, 0.4);
        var textWidth = TextRenderer.MeasureText(source, _badgeFont).Width;
        var r = rect with { Width = Math.Min(rect.Width, textWidth + 10) };
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Draw.RoundedPath(r, 4))
        using (var brush = new SolidBrush(fill))
        using (var pen = new Pen(border))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
        g.SmoothingMode = smoothing;
        TextRenderer.DrawText(g, source, _badgeFont, r, color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    /// <summary>Raised when the ListBox scrolls and its TopIndex changes.</summary>
    public event Action? TopIndexChanged;

    /// <summary>
    /// The timer is stopped before disposal so no tick repaints a disposed control.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _fadeTimer.Stop();
            _fadeTimer.Dispose();
            _badgeFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
