namespace Desktop.Services;

/// <summary>
/// Counts the phrases a user without an active subscription dictates on one local day; a new day
/// starts again from the full allowance.
/// </summary>
public sealed class FreeDailyQuotaService
{
    public const int DailyLimit = 10;

    private readonly SettingsService _settings;
    private readonly Func<DateTime> _today;

    public FreeDailyQuotaService(SettingsService settings)
        : this(settings, static () => DateTime.Today) { }

    internal FreeDailyQuotaService(SettingsService settings, Func<DateTime> today)
    {
        _settings = settings;
        _today = today;
    }

    public int Remaining => Math.Max(0, DailyLimit - UsedToday());

    /// <summary>
    /// Counts one phrase for non-blank text while any remain today; false when nothing was counted.
    /// </summary>
    public bool TryConsumeForText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var used = UsedToday();
        if (used >= DailyLimit)
            return false;

        _settings.SaveFreePhrases(_today().Date, used + 1);
        return true;
    }

    private int UsedToday()
    {
        var (date, count) = _settings.LoadFreePhrases();
        return date == _today().Date ? count : 0;
    }
}
