/*
 * Builds the controls for the sign-in step and exposes them as properties; the step attaches no
 * handlers of its own, so the wizard reads and drives them. Body text, a hidden signed-in panel
 * and a top-down form column are stacked in the base Column. The column holds the email box, a
 * hidden pin-code panel, the primary button and the status label. SetPinVisible shows or hides the
 * pin caption and box together.
 */
namespace Desktop.Forms.Onboarding;

/// <summary>
/// Шаг 2: вход по email и пин-коду из письма. Кнопка шага запрашивает код; введённый код
/// проверяет «Далее» мастера. Вошедшему пользователю показывается только его email.
/// </summary>
public sealed class AuthStepControl : OnboardingStepControl
{
    private readonly Panel _pinPanel;

    public AuthStepControl()
        : base("Вход")
    {
        BodyLabel = CreateText("Введите email — мы пришлём на него пин-код для входа.");

        SignedInLabel = new Label { AutoSize = true, Margin = Padding.Empty };
        // Starts hidden, and nothing in this class shows it.
        SignedInPanel = new Panel { AutoSize = true, Margin = new Padding(0, 0, 0, 10), Visible = false };
        SignedInPanel.Controls.Add(SignedInLabel);

        EmailTextBox = new TextBox { Width = 300, Margin = new Padding(0, 2, 0, 10) };
        // MaxLength caps typed input at six characters; the characters are not filtered here.
        PinTextBox = new TextBox { Width = 120, MaxLength = 6, Margin = new Padding(0, 2, 0, 10) };
        // Holds the caption and the pin box, so one Visible flag toggles both.
        _pinPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Margin = Padding.Empty,
            Visible = false
        };
        _pinPanel.Controls.Add(new Label { Text = "Пин-код из письма", AutoSize = true, Margin = Padding.Empty });
        _pinPanel.Controls.Add(PinTextBox);

        PrimaryButton = new Button { Text = "Получить код", AutoSize = true, Margin = new Padding(0, 0, 0, 10) };
        // A width limit of 460 with a height of 0 wraps the status at 460 px and lets it grow in
        // height.
        StatusLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            ForeColor = MutedText,
            Margin = Padding.Empty
        };

        var form = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Margin = Padding.Empty
        };
        form.Controls.Add(new Label { Text = "Email", AutoSize = true, Margin = Padding.Empty });
        form.Controls.AddRange([EmailTextBox, _pinPanel, PrimaryButton, StatusLabel]);
        // Exposed as one control, so the email, pin, button and status can be shown or hidden as a
        // unit.
        FormLayout = form;

        Column.Controls.AddRange([BodyLabel, SignedInPanel, FormLayout]);
    }

    public Label BodyLabel { get; }

    public Label SignedInLabel { get; }

    public Panel SignedInPanel { get; }

    /// <summary>Email, код, кнопка и статус.</summary>
    public Control FormLayout { get; }

    public TextBox EmailTextBox { get; }

    public TextBox PinTextBox { get; }

    public Button PrimaryButton { get; }

    public Label StatusLabel { get; }

    public void SetPinVisible(bool visible)
    {
        _pinPanel.Visible = visible;
    }
}
