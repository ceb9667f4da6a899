/*
 * Turns a window handle into a "process / window class" label and maps paste outcomes, insert
 * verdicts and transform fallback kinds to fixed strings; every method is static and stateless and
 * keeps no cache.
 */
using Desktop.Helpers;

namespace Desktop.Services;

/// <summary>
/// Human-readable labels for the notification-only diagnostic events (#3646).
/// The values are surfaced to the user, so they are Russian.
/// </summary>
internal static class DiagnosticTargetInfo
{
    public static string Describe(nint hwnd)
    {
        // A zero handle returns a fixed label before any helper is called, so the lookups below
        // never see an empty handle.
        if (hwnd == 0) return "нет окна";
        // Each failed lookup is replaced with "?" on its own, so a handle whose lookups both
        // return null still yields "? / ?".
        var processName = FocusHelper.TryGetProcessName(hwnd) ?? "?";
        var className = NativeWindowClassHelper.GetClassName(hwnd) ?? "?";
        return $"{processName} / {className}";
    }

    /// <summary>
    /// Enum values without a case fall through to their identifier via ToString, so a newly added
    /// member shows up untranslated rather than throwing.
    /// </summary>
    public static string PasteOutcome(DictationPasteOutcome outcome) => outcome switch
    {
        DictationPasteOutcome.SuccessConfirmed => "вставлено (подтверждено)",
        DictationPasteOutcome.SuccessUnconfirmed => "вставлено (без подтверждения)",
        DictationPasteOutcome.Failed => "не вставилось",
        DictationPasteOutcome.BlockedByPolicy => "цель заблокирована",
        _ => outcome.ToString(),
    };

    public static string InsertVerdict(DictationInsertVerdict verdict) => verdict switch
    {
        DictationInsertVerdict.Allowed => "можно вставлять",
        DictationInsertVerdict.BlockedByPolicy => "заблокирована",
        _ => verdict.ToString(),
    };

    public static string TransformFallback(TransformFallbackKind kind) => kind switch
    {
        TransformFallbackKind.SmartEditLimit => "лимит правок",
        TransformFallbackKind.TokenLimit => "лимит токенов",
        TransformFallbackKind.SubscriptionInactive => "подписка не активна",
        TransformFallbackKind.ServerError => "сервер ответил ошибкой",
        TransformFallbackKind.ServerUnavailable => "сервер недоступен",
        TransformFallbackKind.NotAuthenticated => "нет авторизации",
        TransformFallbackKind.LanguageMismatch => "не удалось восстановить русский текст",
        _ => kind.ToString(),
    };
}
