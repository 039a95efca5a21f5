/*
 * Draws stacked status notifications on a transparent, non-activating control. Show appends a
 * toast and starts a 16 ms timer. Each Tick starts fading toasts older than slide-in plus hold
 * time and removes those whose fade has finished. It also eases each card's CurrentY toward its
 * stack slot, then repaints, and stops the timer once the list is empty. OnPaint takes opacity
 * from Alpha and turns CurrentY into a position measured upward from the bottom edge.
 */
using System.Drawing.Drawing2D;
using BelteVio.Helpers;

namespace BelteVio.UI;

/// <summary>
/// Nicht-aktivierendes Overlay für Status-Toasts.
/// Raw-Paint mit Alpha-Fade, max. 3 gleichzeitig, ältere werden verdrängt.
/// </summary>
public sealed class ToastOverlay : Control
{
    /// <summary>
    /// Counts only toasts that are not yet fading; fading ones stay drawn until removed.
    /// </summary>
    private const int MaxVisible = 3;
    private const int SlideInMs = 150;
    private const int HoldMs = 2500;
    private const int FadeOutMs = 200;

    private readonly System.Windows.Forms.Timer _timer;
    private readonly List<Toast> _items = [];

    /// <summary>
    /// Recomputed on every access, so sizes follow the current DPI.
    /// </summary>
    private int CardWidth => UiEnvironment.Scale(260, this);
    private int CardHeight => UiEnvironment.Scale(40, this);
    private int Gap => UiEnvironment.Scale(8, this);

    public ToastOverlay()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Transparent;
        // Fixed at construction: at 96 dpi, 3 × 40 + 2 × 8 = 136 px tall.
        Size = new Size(CardWidth, (MaxVisible * CardHeight) + ((MaxVisible - 1) * Gap));
        Tag = "self-themed";
        // A disabled control receives no mouse or keyboard input.
        Enabled = false;
        AccessibleRole = AccessibleRole.Alert;
        AccessibleName = Loc.L("Benachrichtigung", "Notification");
        _timer = new System.Windows.Forms.Timer { Interval = 16 };
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>Nicht-aktivierend: Fokus bleibt im Hauptfenster.</summary>
    protected override CreateParams CreateParams
    {
        get
        {
            return DarkModeHelper.MakeTransparent(base.CreateParams);
        }
    }

    public void Show(string text, bool success)
    {
        if (IsDisposed)
        {
            return;
        }
        var accent = success ? Theme.Success : Theme.Danger;
        // Starting at -CardHeight puts the card's top at the control's bottom edge, so it slides
        // up into view.
        var t = new Toast
        {
            Text = text, AccentColor = accent, CreatedAt = DateTime.UtcNow, CurrentY = -CardHeight,
        };
        _items.Add(t);
        // Max 3 sichtbare — älteste noch nicht ausblendende schnell ausblenden.
        var active = _items.FindAll(i => !i.FadeOutStartedAt.HasValue);
        if (active.Count > MaxVisible)
        {
            active[0].FadeOutStartedAt = DateTime.UtcNow;
        }
        AccessibleName = text;
        // Lets screen readers announce the new text.
        AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
        if (!_timer.Enabled)
        {
            _timer.Start();
        }
        Invalidate();
    }

    private void Tick()
    {
        var now = DateTime.UtcNow;

        // Auto-ausblenden nach Einblenden + 2,5s Haltezeit.
        foreach (var t in _items)
        {
            // Fading starts once a toast is older than 150 + 2500 = 2650 ms.
            if (!t.FadeOutStartedAt.HasValue && now - t.CreatedAt > TimeSpan.FromMilliseconds(SlideInMs + HoldMs))
            {
                t.FadeOutStartedAt = now;
            }
        }

        // Abgeblendete entfernen.
        _items.RemoveAll(t => t.FadeOutStartedAt.HasValue && now - t.FadeOutStartedAt.Value > TimeSpan.FromMilliseconds(FadeOutMs));

        // CurrentY Richtung Zielposition annähern; neueste Karte liegt unten.
        for (var i = 0; i < _items.Count; i++)
        {
            // The last item, the newest, targets 0 (bottom); with three items, index 0 targets 2 ×
            // (40 + 8) = 96 at 96 dpi.
            var targetY = (_items.Count - 1 - i) * (CardHeight + Gap);
            // Moves 30% of the remaining distance per tick: from -40 toward 0 it goes -28, -19.6,
            // and so on, approaching without an exact final step.
            _items[i].CurrentY += (targetY - _items[i].CurrentY) * 0.3f;
        }

        if (_items.Count == 0)
        {
            // Show restarts the timer when a new toast arrives.
            _timer.Stop();
        }
        Invalidate();
    }

    /// <summary>Einblenden über SlideInMs, Ausblenden über FadeOutMs.</summary>
    private static float Alpha(Toast t, DateTime now)
    {
        // Fading is linear: 50 ms into the fade gives 0.75, and 200 ms or more gives 0. Fade-in
        // works the same way, so an age of 75 ms gives 0.5.
        if (t.FadeOutStartedAt is { } fadeStart)
        {
            var elapsed = (float)(now - fadeStart).TotalMilliseconds;
            var faded = elapsed / FadeOutMs;
            return Math.Clamp(1f - faded, 0f, 1f);
        }
        var age = (float)(now - t.CreatedAt).TotalMilliseconds;
        return age < SlideInMs ? Math.Clamp(age / SlideInMs, 0f, 1f) : 1f;
    }

    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
        // No-op: Hintergrund transparent, wird in OnPaint gezeichnet.
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var now = DateTime.UtcNow;
        var g = e.Graphics;
        var oldMode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (var t in _items)
        {
            var alpha = Alpha(t, now);
            if (alpha <= 0f)
            {
                continue;
            }
            var a = (int)(alpha * 255);
            // CurrentY 0 sits flush with the bottom; larger values move the card up.
            var y = Height - CardHeight - (int)t.CurrentY;
            var rect = new Rectangle(0, y, CardWidth, CardHeight);
            if (rect.Bottom < 0 || rect.Top > Height)
            {
                continue;
            }
            using (var path = Draw.RoundedPath(rect, 8))
            using (var bg = new SolidBrush(Color.FromArgb(a, Theme.ControlBack)))
            {
                g.FillPath(bg, path);
                // Akzentstreifen exakt im abgerundeten Pfad
                using var prev = g.Clip;
                using (var clip = new Region(path))
                {
                    g.Clip = clip;
                    using var stripe = new SolidBrush(Color.FromArgb(a, t.AccentColor));
                    g.FillRectangle(stripe, rect.X, rect.Y, 3, rect.Height);
                    g.Clip = prev;
                }
            }
            // Unscaled insets: 12 px on the left and 8 px on the right.
            var textRect = new Rectangle(rect.X + 12, rect.Y, rect.Width - 20, rect.Height);
            // NoPrefix keeps '&' literal, and EndEllipsis truncates text too long for the card.
            TextRenderer.DrawText(g, t.Text, Theme.UiFont(9), textRect, Color.FromArgb(a, Theme.Text),
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
        g.SmoothingMode = oldMode;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Mutable per-toast state: Tick updates FadeOutStartedAt and CurrentY, and OnPaint reads them.
    /// </summary>
    private sealed class Toast
    {
        public required string Text;
        public required Color AccentColor;
        public DateTime CreatedAt;
        public DateTime? FadeOutStartedAt;
        public float CurrentY;
    }
}
