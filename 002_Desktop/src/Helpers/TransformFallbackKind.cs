/*
 * Kinds of post-dictation fallback, from server and limit problems to authentication and language
 * mismatch.
 */
namespace Desktop.Helpers;

/// <summary>
/// Тип fallback-обработки пост-диктовки.
/// </summary>
public enum TransformFallbackKind
{
    ServerUnavailable,
    SmartEditLimit,
    TokenLimit,
    SubscriptionInactive,
    ServerError,
    NotAuthenticated,
    LanguageMismatch,
}
