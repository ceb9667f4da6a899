namespace Desktop.Forms.Onboarding;

/// <summary>
/// Шаг 4: практика. Пользователь зажимает сочетание и говорит; распознанный текст дописывается
/// в поле, и с непустым полем мастер пускает дальше.
/// </summary>
public sealed class PracticeStepControl : OnboardingStepControl
{
    public PracticeStepControl(string holdHint)
        : base("Попробуйте")
    {
        Column.Controls.Add(CreateText(holdHint + ", затем отпустите — текст появится ниже."));
        PracticeTextBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Size = new Size(460, 110),
            BackColor = SystemColors.Window,
            Margin = Padding.Empty
        };
        Column.Controls.Add(PracticeTextBox);
    }

    public TextBox PracticeTextBox { get; }
}
