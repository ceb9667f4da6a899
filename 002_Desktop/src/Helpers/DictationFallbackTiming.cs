/*
 * Millisecond timings for fallback messages: auto-dismiss, dismiss after copy, fade-out, timer
 * tick and copy feedback.
 */
namespace Desktop.Helpers;

/// <summary>Времена показа и закрытия fallback-сообщений пост-диктовки.</summary>
internal static class DictationFallbackTiming
{
    public const int AutoDismissMs = 10000;
    public const int AfterCopyDismissMs = 4000;
    public const int FadeOutMs = 250;
    public const int TimerTickMs = 50;
    public const int CopyFeedbackMs = 2000;
}
