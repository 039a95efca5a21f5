using System.Drawing.Drawing2D;
using Timer = System.Windows.Forms.Timer;

namespace BelteVio.UI;

/// <summary>
/// Dark theming pieces WinForms lacks: a dark menu renderer, a hover fade for flat controls and
/// the window styles of the toast overlay.
/// </summary>
public static class DarkModeHelper
{
    private const int WS_EX_TOPMOST = 0x00000008;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>Renderer for context menus in the Theme colours; one instance serves every menu.</summary>
    public static ToolStripRenderer DarkRenderer { get; } = new DarkToolStripRenderer();

    /// <summary>
    /// Fades BackColor between <paramref name="normal"/> and <paramref name="hot"/> over
    /// <paramref name="ms"/> milliseconds when the mouse enters or leaves the control.
    /// </summary>
    public static void AttachHoverFade(Control control, Color normal, Color hot, int ms)
    {
        const int interval = 15;
        // Share of hot in the current colour, 0 = normal, 1 = hot.
        var progress = 0.0;
        var target = 0.0;
        var step = ms <= 0 ? 1.0 : Math.Min(1.0, (double)interval / ms);
        var timer = new Timer { Interval = interval };
        timer.Tick += (_, _) =>
        {
            progress = target > progress ? Math.Min(target, progress + step) : Math.Max(target, progress - step);
            control.BackColor = LogColors.Blend(hot, normal, progress);
            if (progress == target)
                timer.Stop();
        };
        void FadeTo(double value)
        {
            target = value;
            if (control.IsDisposed) return;
            timer.Start();
        }
        control.BackColor = normal;
        control.MouseEnter += (_, _) => FadeTo(1.0);
        control.MouseLeave += (_, _) => FadeTo(0.0);
        control.Disposed += (_, _) => timer.Dispose();
    }

    /// <summary>
    /// Window styles of a click-through overlay that never takes the focus: not activated, no
    /// taskbar entry, above its siblings, and painted after the siblings below it.
    /// </summary>
    public static CreateParams MakeTransparent(CreateParams cp)
    {
        cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST | WS_EX_TRANSPARENT;
        return cp;
    }

    private sealed class DarkToolStripRenderer : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var brush = new SolidBrush(Theme.ControlBack);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var pen = new Pen(Theme.Border);
            var r = e.AffectedBounds;
            e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
            using var brush = new SolidBrush(Theme.ControlBack);
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            var bounds = new Rectangle(Point.Empty, e.Item.Size);
            var hot = e.Item.Selected && e.Item.Enabled;
            using var brush = new SolidBrush(hot ? Theme.ControlHot : Theme.ControlBack);
            e.Graphics.FillRectangle(brush, bounds);
            if (!hot) return;
            using var accent = new SolidBrush(Theme.Accent);
            e.Graphics.FillRectangle(accent, 1, 1, 2, bounds.Height - 2);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? Theme.Text : Theme.TextMuted;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            var y = e.Item.Height / 2;
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 4, y, e.Item.Width - 4, y);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Theme.Text;
            base.OnRenderArrow(e);
        }

        // The stock check image is black, so the tick is drawn by hand in the accent colour.
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            var r = e.ImageRectangle;
            if (r.Width <= 0 || r.Height <= 0) return;
            var g = e.Graphics;
            var smoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Theme.Accent, 2f))
            {
                g.DrawLines(pen,
                [
                    new PointF(r.Left + r.Width * 0.2f, r.Top + r.Height * 0.5f),
                    new PointF(r.Left + r.Width * 0.42f, r.Top + r.Height * 0.72f),
                    new PointF(r.Left + r.Width * 0.8f, r.Top + r.Height * 0.28f),
                ]);
            }
            g.SmoothingMode = smoothing;
        }
    }
}
