/*
 * Places a LogListBox beside a DarkScrollBar inside a content panel, with a hidden rounded detail
 * card docked below. The list is laid out wider than the content by the native scroll bar width,
 * so that bar lies under the custom one, and OverhangWidth keeps message text out of the covered
 * strip. Scrolling is mirrored both ways: the list's TopIndexChanged updates the custom bar and
 * the bar's Scrolled sets TopIndex, with the _syncing flag keeping each update from echoing back.
 * A selection change fills and shows the detail card; an empty selection or HideDetail hides it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using BelteVio.Helpers;
using BelteVio.Services;

namespace BelteVio.UI;

/// <summary>
/// Log list container: <see cref="LogListBox"/> with its own dark scroll bar and a
/// detail panel for the selected entry.
/// </summary>
public class LogPane : Panel
{
    private readonly LogListBox _list = new();
    private readonly DarkScrollBar _scroll = new();
    private readonly Panel _content = new() { Dock = DockStyle.Fill };
    private readonly Panel _detailWrap;
    private readonly Panel _detail;
    private readonly Label _detailText;
    private readonly Label _copyButton;
    /// <summary>
    /// The entry the copy button puts on the clipboard; null while the card is hidden.
    /// </summary>
    private LogEntry? _currentEntry;
    private Color _detailBorderColor = Theme.Border;
    /// <summary>
    /// Base sizes 12, 48, 8 and 16 are rescaled on each access.
    /// </summary>
    private int ScrollWidth => UiEnvironment.Scale(12, this);
    private int DetailHeight => UiEnvironment.Scale(48, this);
    private int CardMargin => UiEnvironment.Scale(8, this);
    private int CardRadius => UiEnvironment.Scale(16, this);

    // The ListBox is made wider by the native scroll bar width, so its native scroll bar
    // lies under the pane's own scroll bar and beyond the visible area.
    private static int NativeScrollWidth => SystemInformation.VerticalScrollBarWidth;

    /// <summary>
    /// Adding items raises no TopIndexChanged, so after changing Items a caller must call
    /// SyncScrollBar for the custom bar to pick up the new range.
    /// </summary>
    public LogListBox List => _list;

    public LogPane()
    {
        BackColor = Theme.LogBack;
        Tag = "self-themed";
        _copyButton = new Label
        {
            Dock = DockStyle.Right,
            Width = UiEnvironment.Scale(32, this),
            Text = "⎘",
            Font = Theme.UiFont(11f),
            ForeColor = Theme.TextMuted,
            BackColor = Theme.DetailBack,
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
        };
        DarkModeHelper.AttachHoverFade(_copyButton, Theme.DetailBack, Theme.ControlHot, 120);
        _copyButton.Click += (_, _) => CopyCurrentEntry();
        // UseMnemonic false shows '&' in log messages literally instead of as an underline marker.
        _detailText = new Label
        {
            Dock = DockStyle.Fill,
            Font = Theme.MonoFont(),
            ForeColor = Theme.Text,
            Padding = new Padding(10, 4, 4, 4),
            AutoSize = false,
            UseMnemonic = false,
            AccessibleName = Loc.L("Details des ausgewaehlten Eintrags", "Details of the selected entry"),
        };
        _detail = new Panel { BackColor = Theme.DetailBack };
        _detail.Controls.Add(_detailText);
        _detail.Controls.Add(_copyButton);
        // The rounded Region depends on the panel size, so it is rebuilt on every resize.
        _detail.Resize += (_, _) => UpdateDetailShape();
        _detail.Paint += OnDetailPaint;
        _detailWrap = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = DetailHeight + CardMargin * 2,
            Padding = new Padding(CardMargin),
            BackColor = Theme.LogBack,
            Visible = false,
        };
        _detailWrap.Controls.Add(_detail);
        _detail.Dock = DockStyle.Fill;

        // Content first in Controls, so it fills the space the docked detail leaves.
        Controls.Add(_content);
        Controls.Add(_detailWrap);
        _content.BackColor = Theme.LogBack;
        // The scroll bar overlaps the list's right edge, so it must stay in front of it.
        _content.Controls.Add(_scroll);
        _content.Controls.Add(_list);
        _scroll.BringToFront();
        _content.Resize += (_, _) => LayoutContent();
        _scroll.Scrolled += OnScrollBarScrolled;
        _list.TopIndexChanged += OnListScrolled;
        _list.SelectedIndexChanged += (_, _) => UpdateDetail();
        LayoutContent();
    }

    /// <summary>
    /// The Region clips the card's corners to the rounded shape; a zero-sized panel is skipped.
    /// </summary>
    private void UpdateDetailShape()
    {
        if (_detail.Width <= 0 || _detail.Height <= 0)
            return;
        _detail.Region = Draw.RoundedRegion(_detail.ClientRectangle, CardRadius);
        _detail.Invalidate();
    }

    private void OnDetailPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var smoothingMode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Draw.RoundedPath(_detail.ClientRectangle, CardRadius);
        using var pen = new Pen(_detailBorderColor);
        g.DrawPath(pen, path);
        g.SmoothingMode = smoothingMode;
    }

    private void CopyCurrentEntry()
    {
        if (_currentEntry is null)
            return;
        ClipboardHelper.TrySetText(_currentEntry.ToString());
    }

    /// <summary>
    /// With content 400 wide, ScrollWidth 12 and a native bar of 17: the custom bar sits at x 388,
    /// and the list spans 0 to 405, so its native bar at 388 to 405 is covered by the custom bar or
    /// lies outside the content.
    /// </summary>
    private void LayoutContent()
    {
        if (_content.ClientSize.Width <= 0)
            return;
        var listWidth = Math.Max(1, _content.ClientSize.Width - ScrollWidth);
        _scroll.Bounds = new Rectangle(listWidth, 0, ScrollWidth, _content.ClientSize.Height);
        _list.Bounds = new Rectangle(0, 0, listWidth + NativeScrollWidth, _content.ClientSize.Height);
        _list.OverhangWidth = NativeScrollWidth;
        _scroll.BringToFront();
        SyncScrollBar();
    }

    private bool _syncing;

    /// <summary>
    /// 100 items with 10 visible rows give Maximum 99 and LargeChange 10; _syncing makes bar events
    /// raised during this update be ignored.
    /// </summary>
    public void SyncScrollBar()
    {
        if (_syncing) return;
        _syncing = true;
        try
        {
            var visibleItems = Math.Max(1, _list.ClientSize.Height / Math.Max(1, _list.ItemHeight));
            _scroll.Minimum = 0;
            _scroll.Maximum = Math.Max(0, _list.Items.Count - 1);
            _scroll.LargeChange = visibleItems;
            _scroll.Value = _list.Items.Count > 0 ? _list.TopIndex : 0;
            _scroll.Visible = _scroll.IsScrollable;
        }
        finally
        {
            _syncing = false;
        }
    }

    private void OnScrollBarScrolled(int value)
    {
        if (_syncing || _list.Items.Count == 0) return;
        _syncing = true;
        try
        {
            // Clamped to valid item indices before it reaches TopIndex.
            _list.TopIndex = Math.Clamp(value, 0, _list.Items.Count - 1);
        }
        finally
        {
            _syncing = false;
        }
    }

    private void OnListScrolled()
    {
        if (_syncing) return;
        SyncScrollBar();
    }

    /// <summary>
    /// With several rows selected, SelectedItem decides which entry is shown; the header gains a
    /// source part only when the source is non-empty.
    /// </summary>
    private void UpdateDetail()
    {
        if (_list.SelectedItem is not LogEntry entry)
        {
            _currentEntry = null;
            _detailWrap.Visible = false;
            return;
        }
        _currentEntry = entry;
        _detailBorderColor = LogColors.Blend(Theme.Cyan, Theme.DetailBack, 0.35);
        _detailText.Text = entry.Source.Length > 0
            ? $"{entry.Time}  [{entry.LevelText}]  [{entry.Source}]\n{entry.Message}"
            : $"{entry.Time}  [{entry.LevelText}]\n{entry.Message}";
        _detailWrap.Visible = true;
        _detail.Invalidate();
    }

    /// <summary>
    /// Leaves the list selection as it is; the next selection change shows the card again.
    /// </summary>
    public void HideDetail()
    {
        _currentEntry = null;
        _detailWrap.Visible = false;
    }
}
