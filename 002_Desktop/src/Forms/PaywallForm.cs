/*
 * Shows a fixed-size dialog with the user's subscription state and a button that sends them to the
 * website to pick a plan. The constructor builds a title, a hidden subtitle, a hidden benefits
 * table filled from PaywallScenario.BenefitLines, and a footer holding one subscribe button. No
 * subscription text is shown until the Shown event runs ApplyScenarioAsync, which picks texts from
 * the cached subscription data by PaywallReason and refreshes from the server either before
 * drawing (blocked or trial-expired) or after it (other reasons). The button gets a login code
 * with the stored token, opens the resulting URL and closes the form.
 */
using System.Globalization;
using Desktop.Helpers;
using Desktop.Models;
using Desktop.Services;

namespace Desktop.Forms;

public sealed class PaywallForm : Form
{
    private const int HorizontalPadding = 24;
    /// <summary>
    /// Derived from the client width minus both side paddings: 520 - 24 - 24 = 472, so wrapped
    /// labels fit between the paddings.
    /// </summary>
    private const int ContentWidth = 472;
    /// <summary>
    /// With the footer padding of 8 on top and 12 below, 48 pixels are left for the 1-pixel
    /// divider, its 12-pixel margin and the 32-pixel button row.
    /// </summary>
    private const int FooterHeight = 68;
    /// <summary>
    /// Dates are formatted with this fixed culture so the output does not depend on the current
    /// thread culture.
    /// </summary>
    private static readonly CultureInfo RuCulture = CultureInfo.GetCultureInfo("ru-RU");
    private static readonly Color MutedText = Color.FromArgb(107, 107, 107);
    private static readonly Color BenefitCheckColor = Color.FromArgb(60, 120, 60);
    private static readonly Color DividerColor = Color.FromArgb(235, 233, 228);

    private readonly SubscriptionService _subscriptionService;
    private readonly SettingsService _settingsService;
    private readonly WebBrowserLoginClient _browserLoginClient;
    private readonly Label _titleLabel;
    private readonly Label _subtitleLabel;
    private readonly TableLayoutPanel _benefitsLayout;
    private readonly Button _subscribeButton;
    /// <summary>
    /// The reason last applied; RefreshFromServerIfPossibleAsync reads it after its await, so a
    /// newer ApplyScenario call decides which texts are redrawn.
    /// </summary>
    private PaywallReason _reason;
    /// <summary>
    /// Set while a login-code request is pending so repeated clicks do not start a second request.
    /// </summary>
    private bool _openingBrowser;

    public PaywallForm(
        SubscriptionService subscriptionService,
        SettingsService settingsService,
        PaywallReason reason = PaywallReason.Manual)
    {
        _subscriptionService = subscriptionService;
        _settingsService = settingsService;
        // The form owns this client and disposes it in the FormClosed handler.
        _browserLoginClient = new WebBrowserLoginClient();
        _reason = reason;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Text = "Подписка на GallaRia";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 400);
        // The icon is optional; when the file is missing the form keeps the default icon.
        if (LoadAppIcon() is { } icon)
        {
            Icon = icon;
        }

        // The title shows a loading placeholder until the Shown handler applies a scenario.
        _titleLabel = new Label
        {
            Text = "Загрузка…",
            AutoSize = true,
            MaximumSize = new Size(ContentWidth, 0),
            Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 12)
        };

        // Hidden until a scenario gives it text, so it takes no space while loading.
        _subtitleLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(ContentWidth, 0),
            ForeColor = MutedText,
            Font = new Font("Segoe UI", 10F),
            Margin = new Padding(0, 0, 0, 16),
            Visible = false
        };

        var benefitsHeader = new Label
        {
            Text = "С подпиской доступно:",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9.75F, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 8)
        };

        var itemFont = new Font("Segoe UI", 9.75F);
        // Hidden at first; each scenario decides through SetBenefitsVisible whether it is shown.
        _benefitsLayout = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Visible = false
        };
        // The first column is a fixed 24 pixels for the check mark; benefit text is capped at 472
        // - 24 = 448 pixels so it wraps inside the second column.
        _benefitsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24F));
        _benefitsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The header spans both columns in row 0, which is why benefit rows start at row 1.
        _benefitsLayout.Controls.Add(benefitsHeader, 0, 0);
        _benefitsLayout.SetColumnSpan(benefitsHeader, 2);

        var row = 1;
        foreach (var line in PaywallScenario.BenefitLines)
        {
            var check = new Label
            {
                Text = "✓",
                AutoSize = true,
                ForeColor = BenefitCheckColor,
                Font = new Font("Segoe UI Semibold", 9.75F, FontStyle.Bold),
                Margin = new Padding(0, 0, 6, 6)
            };

            var text = new Label
            {
                Text = line,
                AutoSize = true,
                MaximumSize = new Size(ContentWidth - 24, 0),
                ForeColor = MutedText,
                Font = itemFont,
                Margin = new Padding(0, 0, 0, 6)
            };

            // Each benefit line gets its own auto-sized row so wrapped text grows the row instead
            // of being clipped.
            _benefitsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _benefitsLayout.Controls.Add(check, 0, row);
            _benefitsLayout.Controls.Add(text, 1, row);
            row++;
        }

        // Added to the form before the bottom-docked footer, so the footer is docked first and
        // this panel fills the space left above it.
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(HorizontalPadding, HorizontalPadding, HorizontalPadding, 0)
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.Controls.Add(_titleLabel, 0, 0);
        content.Controls.Add(_subtitleLabel, 0, 1);
        content.Controls.Add(_benefitsLayout, 0, 2);

        _subscribeButton = new Button
        {
            Text = "Выбрать тариф на сайте",
            Size = new Size(220, 32),
            FlatStyle = FlatStyle.Standard,
            Margin = Padding.Empty
        };
        // The async handler awaits OpenSubscribeOnWebAsync, which catches its own exceptions and
        // shows them in a message box.
        _subscribeButton.Click += async (_, _) => await OpenSubscribeOnWebAsync();

        var actionRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        actionRow.Controls.Add(_subscribeButton);

        var footerContent = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            RowCount = 2
        };
        footerContent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        footerContent.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // MaximumSize keeps the Fill-docked panel at a 1-pixel line inside its auto-sized row.
        var divider = new Panel
        {
            Dock = DockStyle.Fill,
            Height = 1,
            MaximumSize = new Size(0, 1),
            BackColor = DividerColor,
            Margin = new Padding(0, 0, 0, 12)
        };

        footerContent.Controls.Add(divider, 0, 0);
        footerContent.Controls.Add(actionRow, 0, 1);

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = FooterHeight,
            Padding = new Padding(HorizontalPadding, 8, HorizontalPadding, 12)
        };
        footer.Controls.Add(footerContent);

        Controls.Add(content);
        Controls.Add(footer);

        // The scenario is applied only after the form is visible, so the message box and Close in
        // ApplyScenarioAsync act on a shown window.
        Shown += async (_, _) => await ApplyScenarioAsync(_reason);
        FormClosed += (_, _) => _browserLoginClient.Dispose();
    }

    public void ApplyScenario(PaywallReason reason)
    {
        // Starts the update without waiting for it; the caller returns before any text changes.
        _ = ApplyScenarioAsync(reason);
    }

    private async Task ApplyScenarioAsync(PaywallReason reason)
    {
        _reason = reason;

        // Blocked and trial-expired reasons may need a server check before the paywall is drawn,
        // because the cache can be stale.
        var isBlockedFlow = reason is PaywallReason.Blocked or PaywallReason.TrialExpired;
        // The refresh runs only for a logged-in user whom the service reports as inactive; a
        // failed refresh is swallowed and the cached data is used.
        if (isBlockedFlow && _settingsService.LoadAuth().IsAuthenticated && !_subscriptionService.IsActive())
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread so the labels can be changed
                // afterwards.
                await _subscriptionService.GetBlockReasonAfterRefreshAsync(attemptServerRefresh: true).ConfigureAwait(true);
            }
            catch
            {
            }

            // The user may have closed the form while the request was running.
            if (IsDisposed)
            {
                return;
            }

            // If the refresh turned the subscription active there is nothing to sell, so the user
            // is told and the dialog closes.
            if (_subscriptionService.IsActive())
            {
                MessageBox.Show(
                    this,
                    "Подписка активна.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                Close();
                return;
            }
        }

        if (reason == PaywallReason.Manual)
        {
            ApplyManualFromCache();
        }
        else
        {
            ApplyBlockedOrReminderFromCache(reason);
        }

        // Other reasons draw from the cache first, then a background sync redraws the texts if it
        // returns an account.
        if (!isBlockedFlow)
        {
            _ = RefreshFromServerIfPossibleAsync();
        }
    }

    public void RefreshSubscriptionStatus()
    {
        ApplyScenario(_reason);
    }

    private void ApplyManualFromCache()
    {
        // Logged-out users see a sign-in prompt with no benefits and no button, since the website
        // step needs a token.
        if (!_settingsService.LoadAuth().IsAuthenticated)
        {
            SetBenefitsVisible(false);
            SetSubscribeButtonVisible(false);
            _titleLabel.Text = "Войдите в аккаунт";
            _subtitleLabel.Text = "Вход нужен, чтобы оформить или сменить тариф на сайте.";
            _subtitleLabel.Visible = true;
            return;
        }

        SetSubscribeButtonVisible(true);

        var cache = _subscriptionService.LoadCache();
        // A cache that was never synced cannot tell the plan, so a connection hint is shown
        // instead of stale data.
        if (!cache.IsSynced)
        {
            SetBenefitsVisible(false);
            _titleLabel.Text = "Не удалось проверить подписку";
            _subtitleLabel.Text = "Подключите интернет и попробуйте снова.";
            _subtitleLabel.Visible = true;
            return;
        }

        ApplySubscriptionStateFromCache(cache);
    }

    private void SetSubscribeButtonVisible(bool visible)
    {
        _subscribeButton.Visible = visible;
    }

    private void ApplyBlockedOrReminderFromCache(PaywallReason reason)
    {
        // Unlike the manual flow, the button stays visible here even for logged-out users; the
        // click handler asks them to log in.
        SetSubscribeButtonVisible(true);

        var data = PaywallScenario.Get(reason);
        var cache = _subscriptionService.LoadCache();

        // The daily-limit reason uses the scenario texts as they are, whatever the cache says
        // about the plan.
        if (reason == PaywallReason.FreeDailyLimit)
        {
            SetBenefitsVisible(true);
            _titleLabel.Text = data.Headline;
            _subtitleLabel.Text = data.Subtitle;
            _subtitleLabel.Visible = true;
            return;
        }

        if (IsNoSubscriptionPlan(cache.PlanName))
        {
            SetBenefitsVisible(true);
            _titleLabel.Text = "Нужна подписка";
            _subtitleLabel.Text = "Оформите подписку на сайте, чтобы пользоваться голосовым вводом.";
            _subtitleLabel.Visible = true;
            return;
        }

        // Device-related reasons count as a trial for choosing the expired subtitle, even when the
        // plan name is not a trial name.
        var isTrialPlan = PaywallScenario.IsTrialPlanName(cache.PlanName)
            || reason is PaywallReason.TooManyConcurrentDevices or PaywallReason.DeviceBlocked;
        if (reason == PaywallReason.TrialExpired)
        {
            isTrialPlan = PaywallScenario.IsTrialPlanName(cache.PlanName);
        }

        // The expired wording is used when the scenario marks itself expired or the service
        // reports the subscription inactive.
        var showExpired = data.Expired || !_subscriptionService.IsActive();
        var expiresAt = cache.ExpiresAtUtc;
        // For the two device reasons, a missing cached expiry falls back to the scenario's own
        // date.
        if (!expiresAt.HasValue && reason is PaywallReason.TooManyConcurrentDevices or PaywallReason.DeviceBlocked)
        {
            expiresAt = data.ExpiresAt;
        }

        SetBenefitsVisible(data.ShowBenefits);
        if (showExpired)
        {
            ApplyExpiredTitleAndSubtitle(cache.PlanName, expiresAt, isTrialPlan);
        }
        else
        {
            _titleLabel.Text = data.Headline;
            _subtitleLabel.Text = data.Subtitle;
            _subtitleLabel.Visible = true;
        }
    }

    private void ApplySubscriptionStateFromCache(SubscriptionCache cache)
    {
        SetSubscribeButtonVisible(true);

        // A blank plan name is shown as an ellipsis rather than an empty title.
        var planName = string.IsNullOrWhiteSpace(cache.PlanName) ? "…" : cache.PlanName;
        if (_subscriptionService.IsActive())
        {
            SetBenefitsVisible(false);
            _titleLabel.Text = planName;
            // An active plan with a known expiry gets a local dd.MM.yyyy date in the subtitle;
            // without one only the website hint is shown.
            _subtitleLabel.Text = cache.ExpiresAtUtc.HasValue
                ? $"Действует до {FormatLocalDate(cache.ExpiresAtUtc.Value)}. Сменить или продлить тариф можно на сайте."
                : "Сменить или продлить тариф можно на сайте.";
            _subtitleLabel.Visible = true;
            return;
        }

        if (IsNoSubscriptionPlan(cache.PlanName))
        {
            SetBenefitsVisible(true);
            _titleLabel.Text = "Нужна подписка";
            _subtitleLabel.Text = "Оформите подписку на сайте, чтобы пользоваться голосовым вводом.";
            _subtitleLabel.Visible = true;
            return;
        }

        // An inactive user with a named plan gets the expired headline, with the trial flag taken
        // from the plan name.
        var isTrialPlan = PaywallScenario.IsTrialPlanName(planName);
        SetBenefitsVisible(true);
        ApplyExpiredTitleAndSubtitle(planName, cache.ExpiresAtUtc, isTrialPlan);
    }

    private void ApplyExpiredTitleAndSubtitle(string planName, DateTime? expiresUtc, bool isTrial)
    {
        // Free mode is checked first; when it applies, the expiry date is not shown at all.
        if (PaywallScenario.IsFreeMode(planName, expiresUtc))
        {
            _titleLabel.Text = "Бесплатный режим";
            _subtitleLabel.Text = PaywallScenario.FreeModeSubtitle;
            _subtitleLabel.Visible = true;
            return;
        }

        // The headline includes the local date only when an expiry is known.
        _titleLabel.Text = expiresUtc.HasValue
            ? PaywallScenario.FormatExpiredHeadline(planName, FormatLocalDate(expiresUtc.Value))
            : PaywallScenario.FormatExpiredHeadline(planName, null);
        _subtitleLabel.Text = PaywallScenario.GetExpiredSubtitle(isTrial);
        _subtitleLabel.Visible = true;
    }

    private static string FormatLocalDate(DateTime expiresUtc)
    {
        // The value is converted to local time before formatting, so an expiry near midnight UTC
        // can show as the previous or next day.
        return expiresUtc.ToLocalTime().ToString("dd.MM.yyyy", RuCulture);
    }

    private async Task RefreshFromServerIfPossibleAsync()
    {
        var auth = _settingsService.LoadAuth();
        // Without a login there is no account to sync, and the cached texts stay as drawn.
        if (!auth.IsAuthenticated)
        {
            return;
        }

        try
        {
            var account = await _subscriptionService.SyncAsync().ConfigureAwait(true);
            // A closed form or an empty sync result leaves the current texts unchanged.
            if (IsDisposed || account is null)
            {
                return;
            }

            // Uses the field rather than a captured reason, so the latest scenario is redrawn.
            if (_reason == PaywallReason.Manual)
            {
                ApplyManualFromCache();
            }
            else
            {
                ApplyBlockedOrReminderFromCache(_reason);
            }
        }
        catch
        {
        }
    }

    private void SetBenefitsVisible(bool visible)
    {
        _benefitsLayout.Visible = visible;
    }

    private static Icon? LoadAppIcon()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Resources", "app.ico");
        // Returns null when the icon file is absent, which the constructor treats as no custom
        // icon.
        return File.Exists(path) ? new Icon(path) : null;
    }

    private async Task OpenSubscribeOnWebAsync()
    {
        // Ignores clicks while a previous request is still pending.
        if (_openingBrowser)
        {
            return;
        }

        var auth = _settingsService.LoadAuth();
        if (!auth.IsAuthenticated)
        {
            MessageBox.Show(
                this,
                "Сначала войдите в аккаунт в приложении.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // The button is disabled and relabelled for the duration of the request; the finally block
        // restores it.
        _openingBrowser = true;
        _subscribeButton.Enabled = false;
        var previousText = _subscribeButton.Text;
        _subscribeButton.Text = "Открываем сайт…";

        try
        {
            // The stored token lets the server tie the login code to this account.
            _browserLoginClient.SetBearerToken(auth.Token);
            // The path is passed to CreateLoginCodeAsync along with the request for a login code.
            var (success, message, loginCode) = await _browserLoginClient.CreateLoginCodeAsync("/Account/Subscribe").ConfigureAwait(true);

            // A failed call or a blank code shows the client's message and keeps the form open.
            if (!success || string.IsNullOrWhiteSpace(loginCode))
            {
                MessageBox.Show(
                    this,
                    message,
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The URL opens in the default browser rather than being run as an executable.
            ShellOpener.Open(WebBrowserLoginClient.BuildBrowserLoginUrl(loginCode));
            // Closing right after opening the browser hands the user over to the website.
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Не удалось открыть страницу оплаты: " + ex.Message,
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            // After Close the form may already be disposed, so its controls are restored only
            // while it still exists.
            if (!IsDisposed)
            {
                _openingBrowser = false;
                _subscribeButton.Enabled = true;
                _subscribeButton.Text = previousText;
            }
        }
    }

    private static bool IsNoSubscriptionPlan(string planName)
    {
        // Exact ordinal match against this one plan name; any other spelling or casing does not
        // count as having no subscription.
        return string.Equals(planName, "Не оформлена", StringComparison.Ordinal);
    }
}
