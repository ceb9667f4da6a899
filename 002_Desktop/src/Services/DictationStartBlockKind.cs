namespace Desktop.Services;

/// <summary>Причина, по которой запуск записи заблокирован.</summary>
internal enum DictationStartBlockKind
{
    /// <summary>
    /// None is value 0, so a default kind means the start is not blocked.
    /// </summary>
    None,
    OnboardingRequired,
    LoginRequired,
    SubscriptionBlocked,
}
