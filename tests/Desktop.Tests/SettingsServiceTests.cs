/*
 * Tests the registry-backed settings service, the stored sign-in, token expiry and the daily
 * free-phrase quota. TestRegistry gives each test instance its own subkey under the current user.
 * The startup Run entry is nested beneath that subkey, so writing it touches nothing outside, and
 * the whole tree is deleted on dispose. Each Settings access builds a new service over the same
 * key, so loading through a fresh one shows what was really persisted.
 */
using Desktop.Config;
using Desktop.Helpers;
using Desktop.Models;
using Desktop.Services;
using Microsoft.Win32;
using Xunit;

namespace Desktop.Tests;

/// <summary>A settings store on a registry key of its own, removed after the test.</summary>
internal sealed class TestRegistry : IDisposable
{
    public string KeyPath { get; } = @"Software\DesktopTests\" + Guid.NewGuid().ToString("N");

    public string RunKeyPath => KeyPath + @"\Run";

    public SettingsService Settings => new(KeyPath, RunKeyPath);

    /// <summary>
    /// throwOnMissingSubKey false keeps disposal from throwing when a test never wrote the key.
    /// </summary>
    public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
}

public sealed class SettingsServiceTests : IDisposable
{
    private readonly TestRegistry _registry = new();

    [Fact]
    public void Settings_RoundTrip_AndStartWithWindowsWritesRunEntry()
    {
        var settings = _registry.Settings;
        // A key that has never been written must load as the defaults.
        Assert.Equal(AppSettings.Default, settings.Load());

        var changed = new AppSettings(DictationModeId.Literate, true, true, RecordShortcutId.RightCtrl, ModeSwitchShortcutId.CtrlAltM, false, false);
        settings.Save(changed);

        Assert.Equal(changed, _registry.Settings.Load());
        using (var run = Registry.CurrentUser.OpenSubKey(_registry.RunKeyPath))
        {
            // The Run entry value must start with a double quote.
            Assert.StartsWith("\"", (string)run!.GetValue(AppInfo.RunEntryName)!);
        }

        // Turning start-with-Windows off is saved and read back. SaveDictationMode changes the
        // mode, and Load returns the new one.
        settings.Save(changed with { StartWithWindows = false });
        Assert.False(settings.Load().StartWithWindows);
        settings.SaveDictationMode(DictationModeId.Translate);
        Assert.Equal(DictationModeId.Translate, settings.Load().DictationMode);
    }

    [Fact]
    public void Auth_SignOutKeepsEmail_AndCacheKeepsUtc()
    {
        var settings = _registry.Settings;
        settings.SaveAuth(new AuthSettings("user@example.com", "token"));
        Assert.True(settings.LoadAuth().IsAuthenticated);

        // Signing out drops the token but keeps the email.
        settings.ClearAuth();
        Assert.Equal(new AuthSettings("user@example.com", null), settings.LoadAuth());
        Assert.False(settings.LoadAuth().IsAuthenticated);

        // The expiry is built with Kind Utc; it must come back with the same value and the same
        // Kind.
        var expires = new DateTime(2030, 3, 1, 22, 30, 0, DateTimeKind.Utc);
        var cache = new SubscriptionCache(expires, DateTime.UtcNow, "Стандарт", true, 42);
        settings.SaveSubscriptionCache(cache);
        var loaded = settings.LoadSubscriptionCache();
        Assert.Equal(expires, loaded.ExpiresAtUtc);
        Assert.Equal(DateTimeKind.Utc, loaded.ExpiresAtUtc!.Value.Kind);
        Assert.Equal(("Стандарт", true, 42), (loaded.PlanName, loaded.AllowsTranslation, loaded.RemainingPercent));

        settings.ClearSubscriptionCache();
        // After clearing, the cache reads as unsynced and has no expiry.
        Assert.False(settings.LoadSubscriptionCache().IsSynced);
        Assert.Null(settings.LoadSubscriptionCache().ExpiresAtUtc);
    }

    [Fact]
    public void ExpiredToken_IsNotSignedIn()
    {
        static string Jwt(DateTime expires)
        {
            // Seconds since the Unix epoch, as used by the JWT "exp" claim.
            var exp = (long)(expires - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // The payload is base64url encoded: padding is trimmed, and + and / become - and _.
            // The test varies only exp: an hour ahead counts as signed in, and a minute past does
            // not.
            var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"exp\":" + exp + "}")).TrimEnd('=');
            return "eyJhbGciOiJIUzI1NiJ9." + payload.Replace('+', '-').Replace('/', '_') + ".sig";
        }

        Assert.True(new AuthSettings("a@b.ru", Jwt(DateTime.UtcNow.AddHours(1))).IsAuthenticated);
        Assert.False(new AuthSettings("a@b.ru", Jwt(DateTime.UtcNow.AddMinutes(-1))).IsAuthenticated);
    }

    [Fact]
    public void FreePhrases_TenADay_AndANewDayStartsAgain()
    {
        var today = new DateTime(2026, 3, 1);
        var quota = new FreeDailyQuotaService(_registry.Settings, () => today);

        // Whitespace-only text is refused and uses up nothing, since all DailyLimit phrases after
        // it still succeed.
        Assert.False(quota.TryConsumeForText("   "));
        for (var i = 0; i < FreeDailyQuotaService.DailyLimit; i++)
        {
            Assert.True(quota.TryConsumeForText("фраза"));
        }

        Assert.Equal(0, quota.Remaining);
        Assert.False(quota.TryConsumeForText("фраза"));

        // Moving the injected date to the next day restores the full DailyLimit without any reset
        // call. One more phrase then leaves DailyLimit − 1.
        today = today.AddDays(1);
        Assert.Equal(FreeDailyQuotaService.DailyLimit, quota.Remaining);
        Assert.True(quota.TryConsumeForText("фраза"));
        Assert.Equal(FreeDailyQuotaService.DailyLimit - 1, quota.Remaining);
    }

    public void Dispose() => _registry.Dispose();
}
