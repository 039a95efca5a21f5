using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace BelteVio.UI;

/// <summary>
/// Thin dark vertical scroll bar. The thumb can be dragged, a click on the track moves by one
/// page. <see cref="Scrolled"/> is raised only for user input, never for a
/// <see cref="Value"/> set in code.
/// </summary>
public class DarkScrollBar : Control
{
    private int _minimum;
    private int _maximum;
    private int _largeChange = 1;
    private int _value;
    private bool _hot;
    private bool _dragging;
    /// <summary>Distance from the thumb's top to the mouse at the start of a drag.</summary>
    private int _dragOffset;

    private int MinThumbHeight => UiEnvironment.Scale(24, this);
    private int Inset => UiEnvironment.Scale(3, this);

    /// <summary>Raised with the new value after the user dragged the thumb or clicked the track.</summary>
    public event Action<int>? Scrolled;

    public DarkScrollBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Theme.LogBack;
        Tag = "self-themed";
        AccessibleRole = AccessibleRole.ScrollBar;
    }

    [DefaultValue(0)]
    public int Minimum
    {
        get => _minimum;
        set { _minimum = value; if (_maximum < value) _maximum = value; Revalidate(); }
    }

    /// <summary>Last value the content can show at the top, like the last item index.</summary>
    [DefaultValue(0)]
    public int Maximum
    {
        get => _maximum;
        set { _maximum = Math.Max(value, _minimum); Revalidate(); }
    }

    /// <summary>Size of one page, e.g. the number of rows that fit.</summary>
    [DefaultValue(1)]
    public int LargeChange
    {
        get => _largeChange;
        set { _largeChange = Math.Max(1, value); Revalidate(); }
    }

    /// <summary>Clamped to <see cref="Minimum"/> .. the last value that still fills a page.</summary>
    [DefaultValue(0)]
    public int Value
    {
        get => _value;
        set
        {
            var clamped = Clamp(value);
            if (clamped == _value) return;
            _value = clamped;
            Invalidate();
        }
    }

    /// <summary>True when the content is longer than one page.</summary>
    public bool IsScrollable => _maximum - _minimum + 1 > _largeChange;

    /// <summary>
    /// The largest Value: the page then ends at Maximum. Example: 0..99 with a page of 20 gives 80.
    /// </summary>
    private int MaxValue => Math.Max(_minimum, _maximum - _largeChange + 1);

    private int Clamp(int value) => Math.Max(_minimum, Math.Min(MaxValue, value));

    private void Revalidate()
    {
        _value = Clamp(_value);
        Invalidate();
    }

    private Rectangle ThumbBounds()
    {
        var track = ClientSize.Height;
        var total = _maximum - _minimum + 1;
        var height = Math.Min(track, Math.Max(MinThumbHeight, (int)((long)track * _largeChange / Math.Max(1, total))));
        var range = MaxValue - _minimum;
        var top = range > 0 ? (int)((long)(track - height) * (_value - _minimum) / range) : 0;
        return new Rectangle(Inset, top, Math.Max(1, ClientSize.Width - 2 * Inset), height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (!IsScrollable) return;
        var thumb = ThumbBounds();
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = Draw.RoundedPath(thumb, thumb.Width / 2))
        using (var brush = new SolidBrush(_dragging ? Theme.Cyan : _hot ? Theme.CyanBorder : Theme.Border))
            g.FillPath(brush, path);
        g.SmoothingMode = smoothing;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !IsScrollable) return;
        var thumb = ThumbBounds();
        if (e.Y >= thumb.Top && e.Y < thumb.Bottom)
        {
            _dragging = true;
            _dragOffset = e.Y - thumb.Top;
            Capture = true;
            Invalidate();
            return;
        }
        // Track click: one page towards the click.
        ScrollTo(_value + (e.Y < thumb.Top ? -_largeChange : _largeChange));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging)
        {
            var hot = ThumbBounds().Contains(e.Location);
            if (hot != _hot) { _hot = hot; Invalidate(); }
            return;
        }
        var thumb = ThumbBounds();
        var travel = ClientSize.Height - thumb.Height;
        if (travel <= 0) return;
        var top = Math.Max(0, Math.Min(travel, e.Y - _dragOffset));
        ScrollTo(_minimum + (int)Math.Round((double)top * (MaxValue - _minimum) / travel));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_dragging) return;
        _dragging = false;
        Capture = false;
        Invalidate();
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Capture can be taken away (Alt+Tab, a message box) without a mouse-up.
        if (_dragging && !Capture) { _dragging = false; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hot) { _hot = false; Invalidate(); }
    }

    private void ScrollTo(int value)
    {
        var clamped = Clamp(value);
        if (clamped == _value) return;
        _value = clamped;
        Invalidate();
        Scrolled?.Invoke(_value);
    }
}
