/*
 * Shows this month's use against UsageQuota.MonthlyLimit, the subscription state of this PC and
 * its device text, and lets the user activate or remove a subscription ID through LicenseService.
 * The constructor stacks the controls top to bottom with a running y offset and sizes the client
 * area to where the stack ends. RefreshState reads the quota and the license and rewrites every
 * status label, the usage bar share and the button states. It runs once at the end of the
 * constructor and again after each activation or removal. RunAsync uses a busy flag so only one
 * request runs at a time, and OnUsageBarPaint draws the bar from the share that RefreshState
 * stored.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using BelteVio.Helpers;
using BelteVio.Services;

namespace BelteVio.UI;

/// <summary>
/// Tray dialog "Subscription and usage": this month's use against the limit, the subscription
/// state of this PC, and activation or removal of a subscription ID.
/// </summary>
public sealed class LicenseForm : Form
{
    private readonly UsageQuota _quota;
    private readonly LicenseService _license;
    private readonly Label _usageText;
    private readonly Panel _usageBar;
    private readonly Label _stateText;
    private readonly Label _deviceText;
    private readonly TextBox _subscriptionInput;
    private readonly Button _activateButton;
    private readonly Button _removeButton;
    private readonly Button _closeButton;
    private readonly Label _messageText;
    /// <summary>
    /// Fraction of the monthly limit used, from 0 to 1. RefreshState sets it and only the bar's
    /// paint handler reads it; it is 0 with a subscription, so the bar then shows an empty track.
    /// </summary>
    private double _usageShare;
    /// <summary>
    /// True while RunAsync awaits a request. It disables the input and the buttons, and a second
    /// click returns at once.
    /// </summary>
    private bool _busy;

    public LicenseForm(UsageQuota quota, LicenseService license)
    {
        _quota = quota;
        _license = license;

        Text = Loc.L("Abo und Nutzung", "Subscription and usage");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.FormBack;
        ForeColor = Theme.Text;
        Font = Theme.UiFont(9.5f);

        // All spacing goes through UiEnvironment.Scale so the layout follows display scaling; y is
        // the running top edge that Place advances.
        var pad = UiEnvironment.Scale(16, this);
        var gap = UiEnvironment.Scale(8, this);
        var width = UiEnvironment.Scale(500, this);
        var inner = width - 2 * pad;
        var line = Font.Height + UiEnvironment.Scale(4, this);
        // The larger of a scaled 28 and the font height plus 10, so large fonts do not clip button
        // captions.
        var buttonHeight = Math.Max(UiEnvironment.Scale(28, this), Font.Height + UiEnvironment.Scale(10, this));
        var y = pad;

        // Height of a fixed text wrapped to the inner width, at least one line.
        int Fit(string text, Font font)
            => Math.Max(line, TextRenderer.MeasureText(text, font, new Size(inner, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + UiEnvironment.Scale(4, this));

        // Stacks the controls top to bottom at full inner width.
        T Place<T>(T control, int height, int spaceAfter) where T : Control
        {
            control.SetBounds(pad, y, inner, height);
            Controls.Add(control);
            y += height + spaceAfter;
            return control;
        }

        Place(new Label
        {
            Text = Loc.L("Nutzung in diesem Monat", "Use this month"),
            Font = Theme.UiFont(11f),
            ForeColor = Theme.Text,
            AutoSize = false,
        }, Font.Height + UiEnvironment.Scale(10, this), gap / 2);
        _usageText = Place(new Label { AutoSize = false, UseMnemonic = false, AutoEllipsis = true }, line, gap / 2);
        _usageBar = Place(new Panel { BackColor = Theme.FormBack }, UiEnvironment.Scale(8, this), gap * 2);
        _usageBar.Paint += OnUsageBarPaint;
        _stateText = Place(new Label { AutoSize = false, UseMnemonic = false }, line * 2, gap / 2);
        _deviceText = Place(new Label
        {
            AutoSize = false,
            UseMnemonic = false,
            Font = Theme.MonoFont(8.5f),
            ForeColor = Theme.TextMuted,
        }, line, gap);

        var subscribeText = Loc.L("Abo abschließen", "Subscribe");
        var priceText = Loc.L($"Unbegrenzte Nutzung mit Abo für {LicenseService.PriceText}: ",
            $"Unlimited use with a subscription for {LicenseService.PriceText}: ");
        // The link area starts right after priceText, so only the subscribe words are clickable;
        // e.g. a 40-character priceText and a 9-character subscribeText give LinkArea(40, 9).
        var link = new LinkLabel
        {
            Text = priceText + subscribeText,
            LinkArea = new LinkArea(priceText.Length, subscribeText.Length),
            AutoSize = false,
            UseMnemonic = false,
            ForeColor = Theme.Text,
            LinkColor = Theme.Accent,
            ActiveLinkColor = Theme.Text,
            VisitedLinkColor = Theme.Accent,
            LinkBehavior = LinkBehavior.HoverUnderline,
        };
        Place(link, Fit(link.Text, Font), gap * 2);
        link.LinkClicked += (_, _) => OpenSubscribePage();

        var idHint = Loc.L("Abo-ID (beginnt mit I-, steht in PayPal beim Abonnement):",
            "Subscription ID (starts with I-, shown in PayPal with the subscription):");
        Place(new Label
        {
            Text = idHint,
            AutoSize = false,
            UseMnemonic = false,
            ForeColor = Theme.TextMuted,
        }, Fit(idHint, Font), gap / 2);

        _subscriptionInput = new TextBox
        {
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.ControlBack,
            ForeColor = Theme.Text,
            Font = Theme.MonoFont(10f),
            AccessibleName = Loc.L("Abo-ID", "Subscription ID"),
        };
        _activateButton = MakeButton(Loc.L("Aktivieren", "Activate"));
        // The raw text box content is passed on as typed; the box is emptied only when the service
        // reports success.
        _activateButton.Click += async (_, _) => await RunAsync(() => _license.ActivateAsync(_subscriptionInput.Text), clearInputOnSuccess: true);
        var activateWidth = Math.Max(UiEnvironment.Scale(100, this),
            TextRenderer.MeasureText(_activateButton.Text, Font).Width + UiEnvironment.Scale(24, this));
        Controls.Add(_subscriptionInput);
        // The text box keeps its natural height and is centred against the taller button row; e.g.
        // a button height of 28 and a box height of 22 place the box 3 px below y. Its width
        // leaves room for the Activate button plus one gap.
        _subscriptionInput.SetBounds(pad, y + (buttonHeight - _subscriptionInput.Height) / 2,
            inner - activateWidth - gap, _subscriptionInput.Height);
        _activateButton.SetBounds(pad + inner - activateWidth, y, activateWidth, buttonHeight);
        Controls.Add(_activateButton);
        y += buttonHeight + gap;

        // Three lines are reserved so longer service messages fit without the buttons below having
        // to move.
        _messageText = Place(new Label { AutoSize = false, UseMnemonic = false }, line * 3, gap);

        _removeButton = MakeButton(Loc.L("Von diesem PC entfernen", "Remove from this PC"));
        _removeButton.Click += async (_, _) => await RunAsync(() => _license.DeactivateAsync(), clearInputOnSuccess: false);
        _closeButton = MakeButton(Loc.L("Schließen", "Close"));
        _closeButton.DialogResult = DialogResult.Cancel;
        // The Remove width follows only its measured caption, while Close gets the same scaled 100
        // minimum as Activate.
        var removeWidth = TextRenderer.MeasureText(_removeButton.Text, Font).Width + UiEnvironment.Scale(24, this);
        var closeWidth = Math.Max(UiEnvironment.Scale(100, this),
            TextRenderer.MeasureText(_closeButton.Text, Font).Width + UiEnvironment.Scale(24, this));
        _removeButton.SetBounds(pad, y, removeWidth, buttonHeight);
        _closeButton.SetBounds(pad + inner - closeWidth, y, closeWidth, buttonHeight);
        Controls.Add(_removeButton);
        Controls.Add(_closeButton);
        y += buttonHeight + pad;

        // The client height is where y ended: the bottom of the last button row plus the outer
        // padding.
        ClientSize = new Size(width, y);
        // Enter runs Activate; Escape runs Close, whose DialogResult.Cancel ends the dialog.
        AcceptButton = _activateButton;
        CancelButton = _closeButton;
        RefreshState();
    }

    private Button MakeButton(string text)
    {
        var button = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.ControlBack,
            ForeColor = Theme.Text,
            UseMnemonic = false,
        };
        button.FlatAppearance.BorderColor = Theme.Border;
        button.FlatAppearance.MouseOverBackColor = Theme.ControlHot;
        button.FlatAppearance.MouseDownBackColor = Theme.Selection;
        return button;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Opened from the tray there is no owner window, so the dialog is raised explicitly.
        Activate();
        _subscriptionInput.Focus();
    }

    private void RefreshState()
    {
        var (month, used) = _quota.Current;
        var unlimited = _license.IsUnlimited;
        // A month key in "yyyy-MM" form is shown as the localized month name and year; a key that
        // does not parse is shown unchanged.
        var monthText = DateTime.TryParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var m)
            ? m.ToString("MMMM yyyy", CultureInfo.CurrentCulture)
            : month;
        _usageText.Text = unlimited
            ? Loc.L($"{monthText}: {used:N0} Nutzungen, mit Abo ohne Limit", $"{monthText}: {used:N0} uses, unlimited with the subscription")
            : Loc.L($"{monthText}: {used:N0} von {UsageQuota.MonthlyLimit:N0} Nutzungen", $"{monthText}: {used:N0} of {UsageQuota.MonthlyLimit:N0} uses");
        // The text turns red only without a subscription, and only once the count reaches the
        // limit.
        _usageText.ForeColor = !unlimited && used >= UsageQuota.MonthlyLimit ? Theme.Danger : Theme.Text;
        // Capped at 1.0 so counts over the limit fill the bar exactly; with a limit of 100, a
        // count of 120 gives 1.0 and a count of 80 gives 0.8.
        _usageShare = unlimited ? 0 : Math.Min(1.0, (double)used / UsageQuota.MonthlyLimit);
        _usageBar.Invalidate();

        // Falls back to an empty string so the messages below never format a null.
        var masked = _license.MaskedSubscription ?? "";
        // The active state needs both IsUnlimited and a ValidUntil value. Otherwise a stored
        // subscription counts as unverified, and without one the PC has none; an unlimited license
        // without ValidUntil therefore falls through to the later branches.
        if (unlimited && _license.ValidUntil is { } validUntil)
        {
            _stateText.Text = Loc.L($"Abo {masked} aktiv, bestätigt bis {validUntil.LocalDateTime:g}.",
                $"Subscription {masked} active, verified until {validUntil.LocalDateTime:g}.");
            _stateText.ForeColor = Theme.Success;
        }
        else if (_license.HasSubscription)
        {
            _stateText.Text = Loc.L($"Abo {masked} gespeichert, aber noch nicht bestätigt. Die App prüft es automatisch erneut.",
                $"Subscription {masked} stored but not verified yet. The app checks it again automatically.");
            _stateText.ForeColor = Theme.Warning;
        }
        else
        {
            _stateText.Text = Loc.L("Auf diesem PC ist kein Abo aktiviert.", "No subscription is activated on this PC.");
            _stateText.ForeColor = Theme.TextMuted;
        }
        _deviceText.Text = Loc.L("Gerät: ", "Device: ") + _license.Device;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        _activateButton.Enabled = !_busy;
        _subscriptionInput.Enabled = !_busy;
        // Remove is offered only when a subscription is stored and no request is running.
        _removeButton.Enabled = !_busy && _license.HasSubscription;
    }

    /// <summary>Runs an activation or removal, then shows the returned message and the new state.</summary>
    private async Task RunAsync(Func<Task<(bool Ok, string Message)>> action, bool clearInputOnSuccess)
    {
        // Returning here keeps two requests from overlapping, even if a click arrives before
        // UpdateButtons has disabled the controls.
        if (_busy) return;
        _busy = true;
        UpdateButtons();
        UseWaitCursor = true;
        _messageText.ForeColor = Theme.TextMuted;
        _messageText.Text = Loc.L("Lizenzdienst wird gefragt…", "Asking the license service…");
        (bool Ok, string Message) result;
        try
        {
            // Any exception becomes a failed result carrying its message, so it does not escape
            // the async click handler and the state reset below is still reached.
            result = await action();
        }
        catch (Exception ex)
        {
            result = (false, ex.Message);
        }
        // The dialog may have been closed while the request was running.
        if (IsDisposed) return;
        // The flag is cleared before RefreshState so that its call to UpdateButtons re-enables the
        // controls.
        _busy = false;
        UseWaitCursor = false;
        _messageText.Text = result.Message;
        _messageText.ForeColor = result.Ok ? Theme.Success : Theme.Danger;
        if (result.Ok && clearInputOnSuccess)
            _subscriptionInput.Clear();
        RefreshState();
    }

    private void OpenSubscribePage()
    {
        try
        {
            // UseShellExecute hands the address to the shell, which opens the default handler; the
            // returned process object is disposed at once and not waited on.
            using var process = Process.Start(new ProcessStartInfo(LicenseService.SubscribeUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or FileNotFoundException or InvalidOperationException)
        {
            // When no browser can be started, the address is shown in the message label so the
            // user can open it by hand.
            _messageText.ForeColor = Theme.Danger;
            _messageText.Text = Loc.L("Browser nicht verfügbar. Adresse: ", "Browser not available. Address: ") + LicenseService.SubscribeUrl;
        }
    }

    private void OnUsageBarPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var bounds = _usageBar.ClientRectangle;
        // Half the height as radius gives fully round ends.
        var radius = bounds.Height / 2;
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var track = Draw.RoundedPath(bounds, radius))
        using (var brush = new SolidBrush(Theme.Border))
            g.FillPath(brush, track);
        // e.g. a 468 px wide bar with a share of 0.5 gets a 234 px fill.
        var fillWidth = (int)Math.Round(bounds.Width * _usageShare);
        if (fillWidth > 0)
        {
            // Red at or over the limit, the warning colour from 80 %, and the accent colour below
            // that.
            var color = _usageShare >= 1.0 ? Theme.Danger : _usageShare >= 0.8 ? Theme.Warning : Theme.Accent;
            // The fill is at least as wide as the bar is tall, so a tiny share still draws a full
            // round cap; e.g. a share of 0.01 on 468 px rounds to 5 px and is raised to the
            // height, say 8 px.
            using var fill = Draw.RoundedPath(bounds with { Width = Math.Max(bounds.Height, fillWidth) }, radius);
            using var brush = new SolidBrush(color);
            g.FillPath(brush, fill);
        }
        // The previous smoothing mode is restored so later painting on this Graphics is
        // unaffected.
        g.SmoothingMode = smoothing;
    }
}
