namespace Desktop.Forms.Onboarding;

/// <summary>Шаг 1: что делает программа и что предстоит настроить.</summary>
public sealed class WelcomeStepControl : OnboardingStepControl
{
    public WelcomeStepControl()
        : base("Добро пожаловать в " + Config.AppInfo.ProductName)
    {
        Column.Controls.Add(CreateText(
            "Диктуйте вместо набора в любом окне: зажмите сочетание клавиш, скажите фразу и отпустите — " +
            "текст появится там, где стоит курсор."));
        Column.Controls.Add(CreateText(
            "Настройка займёт пару минут: вход по email, загрузка модели распознавания и короткая практика.",
            MutedText));
    }
}
