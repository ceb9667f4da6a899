namespace Desktop.Helpers;

/// <summary>
/// Времена показа toast'ов: фиксированные значения.
/// </summary>
public static class ToastDurations
{
    /// <summary>
    /// All values are in milliseconds: 2.5 s, 15 s and 20 s.
    /// </summary>
    public const int SwitchFeedbackMs = 2500;
    public const int ExplanationMs = 15000;
    public const int ReminderMs = 20000;
}
