using Desktop.Services;

namespace Desktop.Helpers;

/// <summary>What the paywall says for one reason.</summary>
public sealed record PaywallScenarioData(
    string Headline,
    string Subtitle,
    bool Expired,
    DateTime? ExpiresAt,
    bool ShowBenefits);

/// <summary>
/// Тексты окна подписки по причине его показа.
/// </summary>
public static class PaywallScenario
{
    private const string SubscribeSubtitle = "Оформите подписку на сайте, чтобы пользоваться всеми режимами.";

    public static IEnumerable<string> BenefitLines { get; } =
    [
        "Режим «Грамотный»: чистка речи, пунктуация и ваш словарь",
        "Режим «Перевод»: диктуете по-русски, вставляется английский текст",
        "Распознавание на сервере с учётом ваших терминов",
        "Диктовка без дневного лимита фраз",
    ];

    public static string FreeModeSubtitle { get; } =
        $"Доступен режим «Быстрый»: {FreeDailyQuotaService.DailyLimit} фраз в день. "
        + "С подпиской ограничений нет и работают все режимы.";

    public static PaywallScenarioData Get(PaywallReason reason) => reason switch
    {
        PaywallReason.TrialDaysLeft2 => new(
            "Пробный период заканчивается через 2 дня", SubscribeSubtitle, false, null, true),
        PaywallReason.TrialDaysLeft1 => new(
            "Пробный период заканчивается завтра", SubscribeSubtitle, false, null, true),
        PaywallReason.TrialExpired => new(
            "Пробный период закончился", SubscribeSubtitle, true, null, true),
        PaywallReason.FreeDailyLimit => new(
            "Бесплатные фразы на сегодня закончились",
            $"Завтра снова будет {FreeDailyQuotaService.DailyLimit} фраз. С подпиской диктовка без ограничений.",
            false,
            null,
            true),
        PaywallReason.Blocked => new(
            "Подписка не активна", SubscribeSubtitle, true, null, true),
        PaywallReason.TooManyConcurrentDevices => new(
            "Подписка уже используется на другом устройстве",
            "Закройте программу на другом устройстве или выберите тариф на сайте.",
            false,
            null,
            true),
        PaywallReason.DeviceBlocked => new(
            "Это устройство отключено от подписки",
            "Выберите тариф на сайте или обратитесь в поддержку.",
            true,
            null,
            false),
        _ => new("Подписка", "Сменить или продлить тариф можно на сайте.", false, null, true),
    };

    /// <summary>The trial plan is named «Пробный» on the server.</summary>
    public static bool IsTrialPlanName(string? planName)
    {
        return planName is not null
            && (planName.IndexOf("Пробн", StringComparison.OrdinalIgnoreCase) >= 0
                || planName.IndexOf("Trial", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// The server sends the free plan with no expiry; a trial or a missing plan is not free mode.
    /// </summary>
    public static bool IsFreeMode(string planName, DateTime? expiresUtc)
    {
        return expiresUtc is null && !string.IsNullOrWhiteSpace(planName) && !IsTrialPlanName(planName);
    }

    public static string FormatExpiredHeadline(string planName, string? localDate)
    {
        return localDate is null
            ? $"Тариф «{planName}» закончился"
            : $"Тариф «{planName}» закончился {localDate}";
    }

    public static string GetExpiredSubtitle(bool isTrial)
    {
        return isTrial
            ? "Пробный период закончился. Оформите подписку на сайте, чтобы продолжить."
            : "Продлите подписку на сайте, чтобы снова пользоваться всеми режимами.";
    }
}
