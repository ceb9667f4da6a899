/*
 * Keeps settings, sign-in, the subscription cache and daily counters as named values under one key
 * in HKEY_CURRENT_USER, through small typed read and write helpers that open the key anew on each
 * call. Strings hold enums, numbers and dates in invariant formats, booleans are DWORD 0 or 1, and
 * a null string removes the value. The start-with-Windows flag is kept apart: it lives in the
 * program's entry in the Run key, so Load and Save read and write that entry.
 */
using System.Globalization;
using System.Reflection;
using Desktop.Config;
using Desktop.Helpers;
using Desktop.Models;
using Microsoft.Win32;

namespace Desktop.Services;

/// <summary>
/// Settings, sign-in and cached state of the program, kept in the user's registry under
/// AppInfo.RegistryKeyPath; "start with Windows" is the program's value in the user's Run key.
/// </summary>
public sealed class SettingsService
{
    private const string DefaultRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string DateFormat = "yyyy-MM-dd";

    private readonly string _keyPath;
    private readonly string _runKeyPath;

    public SettingsService()
        : this(AppInfo.RegistryKeyPath, DefaultRunKeyPath) { }

    /// <summary>
    /// Takes both key paths, so another registry location can be used in place of the program's
    /// own.
    /// </summary>
    internal SettingsService(string keyPath, string runKeyPath)
    {
        _keyPath = keyPath;
        _runKeyPath = runKeyPath;
    }

    public AppSettings Load()
    {
        // Each value that is missing or unreadable falls back to its own default, so a partly
        // written key still loads.
        var defaults = AppSettings.Default;
        return new AppSettings(
            ReadEnum("DictationMode", defaults.DictationMode),
            IsRunEntryPresent(),
            ReadBool("MuteAudioWhileRecording", defaults.MuteAudioWhileRecording),
            ReadEnum("Shortcut", defaults.Shortcut),
            ReadEnum("ModeSwitch", defaults.ModeSwitch),
            ReadBool("ShowDictationIndicator", defaults.ShowDictationIndicator),
            ReadBool("UseAppContext", defaults.UseAppContext));
    }

    public void Save(AppSettings settings)
    {
        Write("DictationMode", settings.DictationMode.ToString());
        Write("MuteAudioWhileRecording", settings.MuteAudioWhileRecording);
        Write("Shortcut", settings.Shortcut.ToString());
        Write("ModeSwitch", settings.ModeSwitch.ToString());
        Write("ShowDictationIndicator", settings.ShowDictationIndicator);
        Write("UseAppContext", settings.UseAppContext);
        ApplyStartWithWindows(settings.StartWithWindows);
    }

    /// <summary>
    /// Writes only the mode and leaves the other saved settings as they are.
    /// </summary>
    public void SaveDictationMode(DictationModeId mode) => Write("DictationMode", mode.ToString());

    public bool IsOnboardingCompleted() => ReadBool("OnboardingCompleted", false);

    public void SaveOnboardingCompleted(bool completed) => Write("OnboardingCompleted", completed);

    public AuthSettings LoadAuth() => new(ReadString("Email"), ReadString("Token"));

    public void SaveAuth(AuthSettings auth)
    {
        Write("Email", auth.Email);
        Write("Token", auth.Token);
    }

    /// <summary>The email stays, so the sign-in form offers it again; the token goes.</summary>
    public void ClearAuth() => Delete("Token");

    public SubscriptionCache LoadSubscriptionCache() => new(
        ReadUtc("SubscriptionExpiresAtUtc"),
        ReadUtc("SubscriptionSyncedAtUtc"),
        ReadString("SubscriptionPlanName"),
        ReadBool("SubscriptionAllowsTranslation", false),
        ReadInt("SubscriptionRemainingPercent"));

    public void SaveSubscriptionCache(SubscriptionCache cache)
    {
        WriteUtc("SubscriptionExpiresAtUtc", cache.ExpiresAtUtc);
        WriteUtc("SubscriptionSyncedAtUtc", cache.SyncedAtUtc);
        Write("SubscriptionPlanName", cache.PlanName);
        Write("SubscriptionAllowsTranslation", cache.AllowsTranslation);
        // A null percent removes the value; ReadInt then returns null.
        Write("SubscriptionRemainingPercent", cache.RemainingPercent?.ToString(CultureInfo.InvariantCulture));
    }

    public void ClearSubscriptionCache()
    {
        Delete("SubscriptionExpiresAtUtc");
        Delete("SubscriptionSyncedAtUtc");
        Delete("SubscriptionPlanName");
        Delete("SubscriptionAllowsTranslation");
        Delete("SubscriptionRemainingPercent");
    }

    public DateTime? LoadReminderShownDate() => ReadDate("ReminderShownDate");

    /// <summary>
    /// Stored as yyyy-MM-dd, so the time of day is dropped and ReadDate gives back midnight of that
    /// day.
    /// </summary>
    public void SaveReminderShownDate(DateTime date) => Write("ReminderShownDate", date.ToString(DateFormat, CultureInfo.InvariantCulture));

    public void ClearReminderShownDate() => Delete("ReminderShownDate");

    /// <summary>The free phrases used on one local day: the day and its count.</summary>
    public (DateTime? Date, int Count) LoadFreePhrases() =>
        (ReadDate("FreePhrasesDate"), ReadInt("FreePhrasesCount") ?? 0);

    public void SaveFreePhrases(DateTime date, int count)
    {
        Write("FreePhrasesDate", date.ToString(DateFormat, CultureInfo.InvariantCulture));
        Write("FreePhrasesCount", count.ToString(CultureInfo.InvariantCulture));
    }

    private bool IsRunEntryPresent()
    {
        using var run = Registry.CurrentUser.OpenSubKey(_runKeyPath);
        // Only a non-empty string counts as an entry; an empty or non-string value reads as not
        // starting with Windows.
        return run?.GetValue(AppInfo.RunEntryName) is string command && command.Length > 0;
    }

    private void ApplyStartWithWindows(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(_runKeyPath);
        if (enabled)
        {
            // Quoted so a path with spaces stays one command; when the entry assembly is
            // unavailable, the base directory is used instead.
            var exePath = Assembly.GetEntryAssembly()?.Location ?? AppContext.BaseDirectory;
            run.SetValue(AppInfo.RunEntryName, "\"" + exePath + "\"");
        }
        else
        {
            // Removing an absent entry is not an error.
            run.DeleteValue(AppInfo.RunEntryName, throwOnMissingValue: false);
        }
    }

    private string? ReadString(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
        return key?.GetValue(name) as string;
    }

    private bool ReadBool(string name, bool fallback)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_keyPath);
        // Only a DWORD value counts, and any non-zero is true; a string or missing value gives the
        // fallback.
        return key?.GetValue(name) is int value ? value != 0 : fallback;
    }

    /// <summary>
    /// A missing or non-numeric value reads as null.
    /// </summary>
    private int? ReadInt(string name) =>
        int.TryParse(ReadString(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Enum.TryParse also accepts numbers such as "7"; IsDefined rejects those that name no member,
    /// so a stale or edited value gives the fallback. Parsing is case-sensitive.
    /// </summary>
    private T ReadEnum<T>(string name, T fallback) where T : struct =>
        Enum.TryParse<T>(ReadString(name), out var value) && Enum.IsDefined(typeof(T), value) ? value : fallback;

    /// <summary>
    /// RoundtripKind keeps the trailing Z of values written by WriteUtc, so they read back as UTC;
    /// a value without a zone reads as unspecified and is converted as if it were local.
    /// </summary>
    private DateTime? ReadUtc(string name) =>
        DateTime.TryParse(ReadString(name), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value.ToUniversalTime()
            : null;

    private DateTime? ReadDate(string name) =>
        DateTime.TryParseExact(ReadString(name), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value
            : null;

    /// <summary>
    /// Writes the value in UTC in the round-trip format with a trailing Z, which ReadUtc reads back
    /// unchanged; null removes the value.
    /// </summary>
    private void WriteUtc(string name, DateTime? value) =>
        Write(name, value?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));

    private void Write(string name, bool value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(_keyPath);
        // Booleans are DWORDs 1 or 0, the form ReadBool expects.
        key.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
    }

    /// <summary>A null value removes the entry.</summary>
    private void Write(string name, string? value)
    {
        if (value is null)
        {
            Delete(name);
            return;
        }

        // CreateSubKey opens the key or creates it if absent, so the first write works on a fresh
        // profile.
        using var key = Registry.CurrentUser.CreateSubKey(_keyPath);
        key.SetValue(name, value, RegistryValueKind.String);
    }

    private void Delete(string name)
    {
        // Opened for writing only if it exists; a missing key or value leaves nothing to delete.
        using var key = Registry.CurrentUser.OpenSubKey(_keyPath, writable: true);
        key?.DeleteValue(name, throwOnMissingValue: false);
    }
}
