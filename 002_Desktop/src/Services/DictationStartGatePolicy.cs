using Desktop.Helpers;

namespace Desktop.Services;

/// <summary>
/// Чистую функцию пришлось выделить, чтобы порядок проверок покрыть тестом:
/// подписка проверяется только по уже авторизованному клиенту, иначе «не вошёл»
/// и «подписка неактивна» слипались бы в одно бесполезное сообщение.
/// </summary>
internal sealed record DictationStartGateResult(
    DictationStartBlockKind Kind,
    PaywallReason? PaywallReason = null);

internal static class DictationStartGatePolicy
{
    /// <summary>
    /// The order of checks decides which reason is reported: onboarding, then login, then
    /// subscription. A subscription reason is reported only for a signed-in user.
    /// </summary>
    public static DictationStartGateResult Evaluate(
        bool onboardingCompleted,
        bool isAuthenticated,
        PaywallReason? subscriptionBlockReason = null)
    {
        if (!onboardingCompleted)
            return new(DictationStartBlockKind.OnboardingRequired);

        if (!isAuthenticated)
            return new(DictationStartBlockKind.LoginRequired);

        // A null reason means the subscription does not block; any non-null reason is passed on
        // with the block.
        if (subscriptionBlockReason is { } reason)
            return new(DictationStartBlockKind.SubscriptionBlocked, reason);

        return new(DictationStartBlockKind.None);
    }
}
