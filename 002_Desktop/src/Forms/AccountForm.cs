/*
 * Shows the signed-in account's email, plan, subscription end date and usage counters, and lets
 * the user sign in or out. RefreshAccount, run when the form is shown or called from outside,
 * first switches the layout from the stored auth and then, if signed in, syncs the subscription in
 * the background and fills the value labels. Signing out clears stored auth, the subscription
 * cache and the API client's token. Signing in opens a modal login dialog, gives the new token to
 * the API client and reloads. Both paths put "…" back in the value labels before anything else is
 * shown.
 */
using System.Globalization;
using Desktop.Services;

namespace Desktop.Forms;

public sealed partial class AccountForm : Form
{
    /// <summary>
    /// A fixed culture, so dates and numbers look the same whatever the user's locale is.
    /// </summary>
    private static readonly CultureInfo RuCulture = CultureInfo.GetCultureInfo("ru-RU");

    private readonly SayPlusApiClient _sayPlusApiClient;
    private readonly SubscriptionService _subscriptionService;
    private readonly SettingsService _settingsService;
    private readonly string _baseUrl;
    private readonly Action _openPaywall;
    private readonly Action? _onAccountStateChanged;

    public AccountForm(
        SayPlusApiClient sayPlusApiClient,
        SubscriptionService subscriptionService,
        SettingsService settingsService,
        string baseUrl,
        Action openPaywall,
        Action? onAccountStateChanged = null)
    {
        _sayPlusApiClient = sayPlusApiClient;
        _subscriptionService = subscriptionService;
        _settingsService = settingsService;
        _baseUrl = baseUrl;
        _openPaywall = openPaywall;
        _onAccountStateChanged = onAccountStateChanged;
        InitializeComponent();
        Shown += AccountForm_Shown;
    }

    /// <summary>
    /// The layout switch runs synchronously, but the fetch is fire-and-forget, so this returns
    /// before any values arrive.
    /// </summary>
    public void RefreshAccount()
    {
        RefreshAccountUi();
        if (_settingsService.LoadAuth().IsAuthenticated)
        {
            _ = LoadAccountInfoAsync();
        }
    }

    private void AccountForm_Shown(object? sender, EventArgs e)
    {
        RefreshAccount();
    }

    /// <summary>
    /// Reads auth again on each call, so the view follows whatever is stored now. It leaves the
    /// value labels alone; LoadAccountInfoAsync fills them.
    /// </summary>
    private void RefreshAccountUi()
    {
        var auth = _settingsService.LoadAuth();
        if (auth.IsAuthenticated)
        {
            loggedOutLabel.Visible = false;
            SetAccountDetailsVisible(true);
            emailValueLabel.Text = auth.Email!;
            signInOutButton.Text = "Выйти из аккаунта";
            changePlanButton.Visible = true;
        }
        else
        {
            loggedOutLabel.Visible = true;
            SetAccountDetailsVisible(false);
            signInOutButton.Text = "Войти";
            changePlanButton.Visible = false;
        }
    }

    /// <summary>
    /// This also shows the expiry and audio rows; LoadAccountInfoAsync may hide them again once
    /// data arrives.
    /// </summary>
    private void SetAccountDetailsVisible(bool visible)
    {
        emailTitleLabel.Visible = visible;
        emailValueLabel.Visible = visible;
        planTitleLabel.Visible = visible;
        planValueLabel.Visible = visible;
        smartEditTitleLabel.Visible = visible;
        smartEditValueLabel.Visible = visible;
        audioTitleLabel.Visible = visible;
        audioValueLabel.Visible = visible;
        expiresTitleLabel.Visible = visible;
        expiresValueLabel.Visible = visible;
    }

    private async Task LoadAccountInfoAsync()
    {
        try
        {
            var info = await _subscriptionService.SyncAsync();

            // The dialog can close while the sync is awaited, and touching disposed labels would
            // throw. A null result keeps the "…" placeholders.
            if (info is null || IsDisposed)
            {
                return;
            }

            // Plan name and expiry come from the subscription cache; only the plan name falls back
            // to the synced info.
            var cache = _subscriptionService.LoadCache();
            planValueLabel.Text = cache.PlanName ?? info.PlanName ?? "…";
            if (cache.ExpiresAtUtc is null)
            {
                expiresTitleLabel.Visible = false;
                expiresValueLabel.Visible = false;
            }
            else
            {
                expiresValueLabel.Text = cache.ExpiresAtUtc.Value.ToLocalTime().ToString("dd.MM.yyyy", RuCulture);
                expiresTitleLabel.Visible = true;
                expiresValueLabel.Visible = true;
            }
            smartEditValueLabel.Text = FormatUsage(info.SmartEditCount, info.SmartEditLimit);
            // The audio row appears only when the limit is positive; a null or zero limit hides
            // it.
            if (info.AudioSecondsLimit is > 0)
            {
                audioValueLabel.Text = FormatMinutes(info.AudioSecondsUsed, info.AudioSecondsLimit);
                audioTitleLabel.Visible = true;
                audioValueLabel.Visible = true;
            }
            else
            {
                audioTitleLabel.Visible = false;
                audioValueLabel.Visible = false;
            }
            // Raised only after a load that succeeds; failures end in the catch below without
            // notifying.
            _onAccountStateChanged?.Invoke();
        }
        catch
        {
            // Keep the dialog predictable when network is temporarily unavailable.
        }
    }

    /// <summary>
    /// With no decimals: (12, null) gives "12", and (12, 100) gives "12 из 100".
    /// </summary>
    private static string FormatUsage(int used, int? limit)
    {
        var usedText = used.ToString("N0", RuCulture).Replace(',', ' ');
        return limit is null
            ? usedText
            : $"{usedText} из {limit.Value.ToString("N0", RuCulture).Replace(',', ' ')}";
    }

    /// <summary>
    /// Example: 150 seconds with a 3600-second limit gives 2.5 minutes, written "2,5" in ru-RU,
    /// then "2,5 из 60". A null or non-positive limit gives only the used part.
    /// </summary>
    private static string FormatMinutes(double seconds, int? limitSeconds)
    {
        var usedText = (seconds / 60.0).ToString("0.#", RuCulture);
        return limitSeconds is > 0
            ? $"{usedText} из {(limitSeconds.Value / 60.0).ToString("0", RuCulture)}"
            : usedText;
    }



    private void SignInOutButton_Click(object? sender, EventArgs e)
    {
        var auth = _settingsService.LoadAuth();

        if (auth.IsAuthenticated)
        {
            // Auth must be cleared before RefreshAccountUi, which reads it again to choose the
            // signed-out layout.
            _settingsService.ClearAuth();
            _subscriptionService.Clear();
            _sayPlusApiClient.SetBearerToken(null);
            ResetAccountDetails();

            RefreshAccountUi();
            _onAccountStateChanged?.Invoke();
            return;
        }

        // The using declaration keeps the auth service alive until the method ends, after the
        // login dialog has closed.
        using var authService = new AuthService(_baseUrl);
        using (var loginForm = new LoginForm(authService, _settingsService))
        {
            if (loginForm.ShowDialog(this) == DialogResult.OK)
            {
                // On OK the login dialog is expected to have stored the new auth, so the token is
                // read from settings.
                var loggedIn = _settingsService.LoadAuth();
                _sayPlusApiClient.SetBearerToken(loggedIn.Token);
                ResetAccountDetails();

                RefreshAccountUi();
                _ = LoadAccountInfoAsync();
            }
        }
    }

    /// <summary>
    /// Restores the placeholders and shows again the expiry and audio rows that an earlier load may
    /// have hidden, so values from the previous account never stay on screen.
    /// </summary>
    private void ResetAccountDetails()
    {
        planValueLabel.Text = "…";
        expiresValueLabel.Text = "…";
        expiresTitleLabel.Visible = true;
        expiresValueLabel.Visible = true;
        smartEditValueLabel.Text = "…";
        audioValueLabel.Text = "…";
        audioTitleLabel.Visible = true;
        audioValueLabel.Visible = true;
    }
}
