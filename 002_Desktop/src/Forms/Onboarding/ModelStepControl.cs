using Desktop.Controls;

namespace Desktop.Forms.Onboarding;

/// <summary>Шаг 3: загрузка модели распознавания; карточка та же, что в настройках.</summary>
public sealed class ModelStepControl : OnboardingStepControl
{
    public ModelStepControl()
        : base("Модель распознавания")
    {
        Column.Controls.Add(CreateText(
            "Модель GigaAM v3 распознаёт речь прямо на компьютере, без интернета. Её нужно скачать один раз."));
        // Как в настройках: ширина колонки задана явно, без подгонки AutoSize.
        Card = new SpeechModelCard
        {
            AutoSize = false,
            Size = new Size(460, 108),
            Padding = new Padding(12),
            BackColor = Color.FromArgb(248, 248, 248),
            Margin = new Padding(0, 4, 0, 0)
        };
        Column.Controls.Add(Card);
    }

    public SpeechModelCard Card { get; }
}
