namespace Desktop.Forms;

/// <summary>Шаги мастера первого запуска.</summary>
public enum OnboardingStep
{
    /// <summary>
    /// Welcome is value 0, the default for an unset step.
    /// </summary>
    Welcome,
    Auth,
    Model,
    Shortcut,
    Complete,
}
