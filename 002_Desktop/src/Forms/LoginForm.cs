/*
 * Runs a two-step email sign-in dialog. The first press of the primary button sends the trimmed
 * email to RequestPinAsync and, on success, locks the email box and shows the PIN field. The
 * second press checks the PIN, verifies it with VerifyPinAsync, saves the email and token, then
 * closes with OK.
 */
using Desktop.Models;
using Desktop.Services;

namespace Desktop.Forms;

public sealed partial class LoginForm : Form
{
    private readonly AuthService _authService;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Set only after a successful PIN request and never reset, so the email box stays read-only
    /// from then on.
    /// </summary>
    private bool _pinStep;

    public LoginForm(AuthService authService, SettingsService settingsService)
    {
        _authService = authService;
        _settingsService = settingsService;
        InitializeComponent();

        // Prefills the last saved email, if there is one.
        var settings = _settingsService.LoadAuth();
        if (!string.IsNullOrWhiteSpace(settings.Email))
        {
            emailTextBox.Text = settings.Email;
        }
    }

    private async Task OnPrimaryClickAsync()
    {
        // Blocks repeat clicks or Enter presses while a request is awaited; the finally re-enables
        // the button on every exit, early returns and exceptions included.
        primaryButton.Enabled = false;
        try
        {
            if (!_pinStep)
            {
                var email = emailTextBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(email))
                {
                    statusLabel.ForeColor = Color.Firebrick;
                    statusLabel.Text = "Введите email";
                    return;
                }

                var (ok, message) = await _authService.RequestPinAsync(email);
                if (!ok)
                {
                    statusLabel.ForeColor = Color.Firebrick;
                    statusLabel.Text = message;
                    return;
                }

                _pinStep = true;
                emailTextBox.ReadOnly = true;
                pinPanel.Visible = true;
                primaryButton.Text = "Войти";
                statusLabel.ForeColor = Color.FromArgb(60, 120, 60);
                statusLabel.Text = message;
                pinTextBox.Focus();
                return;
            }

            var pin = pinTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(pin))
            {
                statusLabel.ForeColor = Color.Firebrick;
                statusLabel.Text = "Введите пин-код из письма";
                return;
            }
            // MaxLength caps the PIN at six characters, but an entry such as "12a456" still
            // reaches here and is rejected before any network call.
            if (pin.Length != 6 || !pin.All(char.IsDigit))
            {
                statusLabel.ForeColor = Color.Firebrick;
                statusLabel.Text = "Пин-код - 6 цифр";
                return;
            }

            var (verified, verifyMessage, token) = await _authService.VerifyPinAsync(emailTextBox.Text.Trim(), pin);
            // A verified result without a token is treated as a failure, so a blank token is never
            // saved.
            if (!verified || string.IsNullOrWhiteSpace(token))
            {
                statusLabel.ForeColor = Color.Firebrick;
                statusLabel.Text = verifyMessage;
                return;
            }

            _settingsService.SaveAuth(new AuthSettings(emailTextBox.Text.Trim(), token));
            DialogResult = DialogResult.OK;
            Close();
        }
        finally
        {
            primaryButton.Enabled = true;
        }
    }
}
