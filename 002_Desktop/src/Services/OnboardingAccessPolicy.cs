using Desktop.Helpers;

namespace Desktop.Services;

/// <summary>Правила мастера первого запуска: когда можно уйти с шага входа и с каким режимом начать.</summary>
public static class OnboardingAccessPolicy
{
    /// <summary>
    /// Дальше пускает только вошедшего пользователя или того, кто уже получил код: тогда «Далее»
    /// проверяет введённый пин-код. До запроса кода кнопка закрыта.
    /// </summary>
    public static bool CanProceedFromAuth(bool isAuthenticated, bool pinStep) => isAuthenticated || pinStep;

    /// <summary>
    /// Первый режим — Быстрый: он работает на компьютере без сервера и не зависит от тарифа.
    /// </summary>
    public static DictationModeId GetDefaultDictationMode() => DictationModeId.Quick;
}
