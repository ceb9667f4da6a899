namespace Desktop.Forms.Onboarding;

/// <summary>
/// Основа шагов мастера: занимает всю область содержимого и начинается с заголовка и текста.
/// Дочерние элементы идут сверху вниз в одной колонке.
/// </summary>
public abstract class OnboardingStepControl : UserControl
{
    protected static readonly Color MutedText = Color.FromArgb(107, 107, 107);

    protected OnboardingStepControl(string title)
    {
        Dock = DockStyle.Fill;
        Column = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(0, 8, 0, 0)
        };
        Column.Controls.Add(new Label
        {
            Text = title,
            Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 10)
        });
        Controls.Add(Column);
    }

    /// <summary>Колонка содержимого шага.</summary>
    protected FlowLayoutPanel Column { get; }

    /// <summary>Абзац текста, переносимый по ширине шага.</summary>
    protected static Label CreateText(string text, Color? color = null) => new()
    {
        Text = text,
        ForeColor = color ?? SystemColors.ControlText,
        MaximumSize = new Size(460, 0),
        AutoSize = true,
        Margin = new Padding(0, 0, 0, 10)
    };
}
