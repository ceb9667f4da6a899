/*
 * Runs a first-run wizard window that takes the user through a welcome page, sign-in with a
 * six-digit code sent to an email address, speech model download, a dictation practice and a
 * summary, then saves the chosen settings. The current page is held in _step. ShowStep switches
 * the step controls and refreshes the one shown, and UpdateFooter recomputes the Back and Next
 * buttons from _step, the model service's download state and the practice flags. Practice
 * recording is driven from outside the form through the public practice methods, which only flip
 * flags, stop the recorder or append recognized text. Model progress and state arrive through
 * ModelService events that are subscribed in the constructor and removed when the form closes.
 */
using Desktop.Controls;
using Desktop.Forms.Onboarding;
using Desktop.Helpers;
using Desktop.Models;
using Desktop.Services;
using SysDrawing = System.Drawing;
using SysForms = System.Windows.Forms;

namespace Desktop.Forms;

/// <summary>
/// Мастер первого запуска: welcome → аккаунт → модель → практика → готово.
/// </summary>
public sealed class OnboardingForm : SysForms.Form
{
    private const int HorizontalPadding = 24;
    private const int ContentWidth = 472;
    private const int FooterHeight = 68;
    /// <summary>
    /// Minimum gap between progress redraws in OnModelProgressChanged. A report of 100% or more,
    /// and the first report after a reset, bypass it.
    /// </summary>
    private const int ProgressUiIntervalMs = 200;

    private readonly ModelService _modelService;
    private readonly SettingsService _settingsService;
    private readonly SayPlusApiClient _gallaRiaApiClient;
    private readonly SubscriptionService _subscriptionService;
    /// <summary>
    /// When true, Finish skips saving settings and the onboarding-completed flag, but still invokes
    /// the callback and closes the dialog.
    /// </summary>
    private readonly bool _isDebugRun;
    /// <summary>
    /// Invoked only from Finish, with the result, just before the dialog closes with OK. Closing
    /// the window any other way does not call it.
    /// </summary>
    private readonly Action<OnboardingResult>? _onCompleted;
    /// <summary>
    /// Created by the form itself from the configured base URL rather than injected, so the form
    /// owns it and disposes it in OnboardingForm_FormClosed.
    /// </summary>
    private readonly AuthService _authService;
    private readonly RecordingService _recordingService;
    private readonly SpeechService _speechService;
    private readonly Services.HotkeyService _hotkeyService;
    private readonly SysForms.Label _stepIndicatorLabel;
    private readonly WelcomeStepControl _welcomeStep;
    private readonly ModelStepControl _modelStep;
    private readonly AuthStepControl _authStep;
    private readonly PracticeStepControl _practiceStep;
    private readonly CompleteStepControl _completeStep;
    private readonly SysForms.Button _backButton;
    private readonly SysForms.Button _nextButton;
    /// <summary>
    /// Stored as fields so that the exact same delegate instances can be unsubscribed from
    /// ModelService on close; a new lambda there would not match and would not be removed.
    /// </summary>
    private readonly EventHandler<ModelProgressEventArgs> _progressChangedHandler;
    private readonly EventHandler _modelStateChangedHandler;

    private OnboardingStep _step;
    /// <summary>
    /// Set once a pin was requested successfully, which shows the pin box and locks the email box.
    /// It feeds the Auth gate in CanProceed and is cleared by ResetAuthForm.
    /// </summary>
    private bool _authPinStep;
    /// <summary>
    /// Set when the first download starts and never cleared. Combined with IsDownloading, it hides
    /// Back on the model step while a download started here is running.
    /// </summary>
    private bool _modelDownloadStarted;
    private bool _practiceRecording;
    private bool _practiceTranscribing;
    /// <summary>
    /// Optional owner callback that hides its listening indicator. It runs only when a flagged
    /// practice recording is cancelled.
    /// </summary>
    private readonly Action? _hidePracticeListeningUi;
    
    /// <summary>
    /// Single shortcut used for the practice hint, the summary row and the saved Shortcut setting
    /// in Finish.
    /// </summary>
    private static RecordShortcutId OnboardingShortcut => RecordShortcutId.CtrlWin;

    public bool IsOnPracticeStep
    {
        get
        {
            // True only while the form is undisposed, shown and on the practice step, so callers
            // outside the form can check it before routing a recording here.
            return !this.IsDisposed && this.Visible && _step == OnboardingStep.Shortcut;
        }
    }

    public bool IsPracticeRecording
    {
        get
        {
            return _practiceRecording;
        }
    }

    public bool IsPracticeTranscribing
    {
        get
        {
            return _practiceTranscribing;
        }
    }

    /// <summary>
    /// Claims the practice recording slot without starting any recording. It returns false while a
    /// recording or a transcription is already flagged, or while the model is not installed;
    /// otherwise it sets the flag and returns true.
    /// </summary>
    public bool TryBeginPracticeRecording()
    {
        if (_practiceTranscribing || _practiceRecording || !_modelService.IsInstalled)
        {
            return false;
        }

        _practiceRecording = true;
        return true;
    }

    /// <summary>
    /// Does nothing unless a practice recording is flagged. Otherwise it clears the flag, stops the
    /// recording service and hides the owner's listening UI. It is called on Back from the practice
    /// step, on entering that step and on close.
    /// </summary>
    public void CancelPracticeRecording()
    {
        if (!_practiceRecording)
        {
            return;
        }

        _practiceRecording = false;
        _recordingService.StopRecording();
        _hidePracticeListeningUi?.Invoke();
    }

    /// <summary>
    /// Only clears the flag. Unlike CancelPracticeRecording, it neither stops the recording service
    /// nor hides the listening UI.
    /// </summary>
    public void FinishPracticeRecording()
    {
        _practiceRecording = false;
    }

    /// <summary>
    /// While this flag is set, Next is disabled on the practice step and Back is disabled on every
    /// step.
    /// </summary>
    public void BeginPracticeTranscribing()
    {
        _practiceTranscribing = true;
        UpdateFooter();
    }

    public void EndPracticeTranscribing()
    {
        _practiceTranscribing = false;
        UpdateFooter();
    }

    /// <summary>
    /// Re-posts itself to the UI thread when called from another thread, because it touches
    /// controls.
    /// </summary>
    public void SetPracticeText(string text)
    {
        if (this.InvokeRequired)
        {
            this.BeginInvoke(new Action(() => SetPracticeText(text)));
            return;
        }

        // Appends the new text after one space to the trimmed existing text, or replaces blank
        // content. For example, "hello " plus "world" gives "hello world".
        var current = _practiceStep.PracticeTextBox.Text.Trim();
        _practiceStep.PracticeTextBox.Text = string.IsNullOrWhiteSpace(current)
            ? text
            : current + " " + text;
        // Puts the caret at the end with no selection, so the next appended chunk follows visibly.
        _practiceStep.PracticeTextBox.SelectionStart = _practiceStep.PracticeTextBox.Text.Length;
        _practiceStep.PracticeTextBox.SelectionLength = 0;
        this.Focus();
        UpdateFooter();
    }
    /// <summary>
    /// Throttle state for progress redraws. A value of -1 means nothing has been drawn yet, so the
    /// next report draws at once. RefreshModelUi resets both fields whenever no download is
    /// running.
    /// </summary>
    private DateTime _lastProgressUiUpdate = DateTime.MinValue;
    private int _lastDisplayedPercent = -1;

    public OnboardingForm(
        ModelService modelService,
        SettingsService settingsService,
        SayPlusApiClient gallaRiaApiClient,
        SubscriptionService subscriptionService,
        RecordingService recordingService,
        SpeechService speechService,
        Services.HotkeyService hotkeyService,
        AppSettings appSettings,
        bool isDebugRun,
        Action<OnboardingResult>? onCompleted = null,
        Action? hidePracticeListeningUi = null)
    {
        _modelService = modelService;
        _settingsService = settingsService;
        _gallaRiaApiClient = gallaRiaApiClient;
        _subscriptionService = subscriptionService;
        _recordingService = recordingService;
        _speechService = speechService;
        _hotkeyService = hotkeyService;
        _hidePracticeListeningUi = hidePracticeListeningUi;
        _isDebugRun = isDebugRun;
        _onCompleted = onCompleted;
        _authService = new AuthService(Config.ApiSettings.BaseUrl);
        _progressChangedHandler = OnModelProgressChanged;
        _modelStateChangedHandler = (_, _) => RefreshModelUi();

        AutoScaleDimensions = new SysDrawing.SizeF(7F, 15F);
        AutoScaleMode = SysForms.AutoScaleMode.Font;
        Text = "Добро пожаловать в GallaRia";
        FormBorderStyle = SysForms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = SysForms.FormStartPosition.CenterScreen;
        ClientSize = new SysDrawing.Size(520, 400);

        _stepIndicatorLabel = new SysForms.Label
        {
            AutoSize = true,
            Dock = SysForms.DockStyle.Fill,
            ForeColor = MutedText
        };

        var topBar = new SysForms.Panel
        {
            Dock = SysForms.DockStyle.Top,
            Height = 44,
            Padding = new SysForms.Padding(HorizontalPadding, 16, HorizontalPadding, 0)
        };
        topBar.Controls.Add(_stepIndicatorLabel);

        _welcomeStep = new WelcomeStepControl { Visible = false };
        _modelStep = new ModelStepControl { Visible = false };
        _authStep = new AuthStepControl { Visible = false };
        // The practice page receives the hold hint text for the same shortcut that Finish saves.
        _practiceStep = new PracticeStepControl(RecordShortcut.GetHoldHint(OnboardingShortcut)) { Visible = false };
        _completeStep = new CompleteStepControl { Visible = false };

        // These async lambdas rely on DownloadModelAsync and DeleteModelAsync, which catch their
        // own failures and report them in a message box.
        _modelStep.Card.DownloadClicked += async (_, _) => await DownloadModelAsync();
        _modelStep.Card.DeleteClicked += async (_, _) => await DeleteModelAsync();
        // Only asks the service to stop. DownloadModelAsync swallows the resulting
        // OperationCanceledException, and its finally block refreshes the card.
        _modelStep.Card.CancelClicked += (_, _) => _modelService.CancelDownload();

        _authStep.PrimaryButton.Click += async (_, _) => await OnAuthPrimaryClickAsync();
        _practiceStep.PracticeTextBox.TextChanged += (_, _) => UpdateFooter();

        var contentHost = new SysForms.Panel
        {
            Dock = SysForms.DockStyle.Fill,
            Padding = new SysForms.Padding(HorizontalPadding, 0, HorizontalPadding, 0),
            AutoScroll = true
        };
        // All five step controls share one host and stay in it. ShowStep toggles their visibility
        // and brings the current one to the front.
        contentHost.Controls.AddRange(
        [
            _welcomeStep,
            _modelStep,
            _authStep,
            _practiceStep,
            _completeStep
        ]);

        var footer = new SysForms.Panel
        {
            Dock = SysForms.DockStyle.Bottom,
            Height = FooterHeight,
            Padding = new SysForms.Padding(HorizontalPadding, 8, HorizontalPadding, 12)
        };

        // MaximumSize with a height of 1 keeps this Fill-docked panel a one-pixel line inside its
        // auto-sized row.
        var footerDivider = new SysForms.Panel
        {
            Dock = SysForms.DockStyle.Fill,
            Height = 1,
            MaximumSize = new SysDrawing.Size(0, 1),
            BackColor = DividerColor,
            Margin = new SysForms.Padding(0, 0, 0, 12)
        };

        _backButton = new SysForms.Button
        {
            Text = "← Назад",
            AutoSize = true,
            FlatStyle = SysForms.FlatStyle.Standard,
            Margin = SysForms.Padding.Empty
        };
        _backButton.Click += (_, _) => GoBack();

        _nextButton = new SysForms.Button
        {
            Text = "Далее →",
            Size = new SysDrawing.Size(120, 32),
            FlatStyle = SysForms.FlatStyle.Standard,
            Margin = SysForms.Padding.Empty
        };
        _nextButton.Click += async (_, _) => await GoNextAsync();

        var navigationButtons = new SysForms.FlowLayoutPanel
        {
            AutoSize = true,
            Dock = SysForms.DockStyle.Fill,
            FlowDirection = SysForms.FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = SysForms.Padding.Empty
        };
        // The flow panel holds only Next and sits in the right auto-sized column. The 100% middle
        // column pushes it away from Back in the left column.
        navigationButtons.Controls.Add(_nextButton);

        var footerLayout = new SysForms.TableLayoutPanel
        {
            ColumnCount = 3,
            Dock = SysForms.DockStyle.Fill,
            Margin = SysForms.Padding.Empty
        };
        footerLayout.ColumnStyles.Add(new SysForms.ColumnStyle(SysForms.SizeType.AutoSize));
        footerLayout.ColumnStyles.Add(new SysForms.ColumnStyle(SysForms.SizeType.Percent, 100F));
        footerLayout.ColumnStyles.Add(new SysForms.ColumnStyle(SysForms.SizeType.AutoSize));
        footerLayout.Controls.Add(_backButton, 0, 0);
        footerLayout.Controls.Add(navigationButtons, 2, 0);

        var footerContent = new SysForms.TableLayoutPanel
        {
            ColumnCount = 1,
            Dock = SysForms.DockStyle.Fill,
            Margin = SysForms.Padding.Empty,
            Padding = SysForms.Padding.Empty,
            RowCount = 2
        };
        footerContent.RowStyles.Add(new SysForms.RowStyle(SysForms.SizeType.AutoSize));
        footerContent.RowStyles.Add(new SysForms.RowStyle(SysForms.SizeType.AutoSize));
        footerContent.Controls.Add(footerDivider, 0, 0);
        footerContent.Controls.Add(footerLayout, 0, 1);
        footer.Controls.Add(footerContent);

        // WinForms docks the most recently added controls first, so the footer and the top bar
        // claim their edges before the Fill content host takes the remaining space.
        Controls.Add(contentHost);
        Controls.Add(topBar);
        Controls.Add(footer);

        // Paired with the removals in OnboardingForm_FormClosed, using the stored delegates.
        _modelService.ProgressChanged += _progressChangedHandler;
        _modelService.StateChanged += _modelStateChangedHandler;
        FormClosed += OnboardingForm_FormClosed;
        Load += (_, _) =>
        {
            // Sizing runs before the first step is shown, once the screen the form is on is known.
            EnsureFitsWorkingArea();
            ShowStep(OnboardingStep.Welcome);
        };
    }

    /// <summary>
    /// Shrinks the window when it exceeds the working area minus a 32px margin, with limits floored
    /// at 320×280, then recenters it. For example, on a working area 300px high the limit is
    /// max(280, 268) = 280, so the 400px client area plus borders is cut to a height of 280.
    /// </summary>
    private void EnsureFitsWorkingArea()
    {
        var workingArea = SysForms.Screen.FromControl(this).WorkingArea;
        var maxWidth = Math.Max(320, workingArea.Width - 32);
        var maxHeight = Math.Max(280, workingArea.Height - 32);
        if (Width <= maxWidth && Height <= maxHeight)
        {
            return;
        }

        Size = new SysDrawing.Size(Math.Min(Width, maxWidth), Math.Min(Height, maxHeight));
        CenterToScreen();
    }

    private void ShowStep(OnboardingStep step)
    {
        _step = step;
        _welcomeStep.Visible = step == OnboardingStep.Welcome;
        _modelStep.Visible = step == OnboardingStep.Model;
        _authStep.Visible = step == OnboardingStep.Auth;
        _practiceStep.Visible = step == OnboardingStep.Shortcut;
        _completeStep.Visible = step == OnboardingStep.Complete;
        _welcomeStep.Enabled = _welcomeStep.Visible;
        _modelStep.Enabled = _modelStep.Visible;
        _authStep.Enabled = _authStep.Visible;
        _practiceStep.Enabled = _practiceStep.Visible;
        _completeStep.Enabled = _completeStep.Visible;

        SysForms.Control visibleStep = step switch
        {
            OnboardingStep.Welcome => _welcomeStep,
            OnboardingStep.Model => _modelStep,
            OnboardingStep.Auth => _authStep,
            OnboardingStep.Shortcut => _practiceStep,
            _ => _completeStep
        };
        visibleStep.BringToFront();

        // The number shown is the enum's numeric value plus one, so a value of 1 shows "Шаг 2 из
        // 5". The total of 5 is fixed.
        _stepIndicatorLabel.Text = $"Шаг {(int)step + 1} из 5";

        if (step == OnboardingStep.Model)
        {
            RefreshModelUi();
            // When the model is already installed, speech warm-up starts in the background and the
            // task is not awaited, so the page appears immediately.
            if (_modelService.IsInstalled)
            {
                _ = WarmUpPracticeSpeechAsync();
            }
        }

        if (step == OnboardingStep.Auth)
        {
            RefreshAuthUi();
        }

        if (step == OnboardingStep.Shortcut)
        {
            // Entering the practice page discards any earlier recording, transcription flag and
            // text, so Next stays disabled until new text arrives.
            ResetPracticeStep();
        }

        if (step == OnboardingStep.Complete)
        {
            RefreshCompleteSummary();
        }

        UpdateFooter();
    }

    private void UpdateFooter()
    {
        // On the model page, Back is hidden only while a download started by this form is still
        // running. On Auth and Shortcut it is always shown, and on Welcome and Complete it is
        // hidden.
        _backButton.Visible = _step switch
        {
            OnboardingStep.Model => !_modelDownloadStarted || !_modelService.IsDownloading,
            OnboardingStep.Auth or OnboardingStep.Shortcut => true,
            _ => false
        };
        // Computed for every step, so any running download or practice transcription disables Back
        // even where it is visible.
        _backButton.Enabled = !_modelService.IsDownloading && !_practiceTranscribing;

        _nextButton.Text = _step switch
        {
            OnboardingStep.Welcome => "Начать",
            OnboardingStep.Complete => "Готово",
            _ => "Далее →"
        };
        _nextButton.Enabled = CanProceed();
    }

    private bool CanProceed()
    {
        // Model requires an installed model; Auth delegates to the access policy using the saved
        // sign-in and the pin flag; Shortcut needs non-blank text and no transcription in
        // progress; Welcome and Complete are always open.
        return _step switch
        {
            OnboardingStep.Model => _modelService.IsInstalled,
            // Гейт = пройденная авторизация (вошёл по коду), не подписка.
            OnboardingStep.Auth => OnboardingAccessPolicy.CanProceedFromAuth(
                _settingsService.LoadAuth().IsAuthenticated, _authPinStep),
            // Гейт — распознанный текст в поле и законченная расшифровка.
            OnboardingStep.Shortcut => !string.IsNullOrWhiteSpace(_practiceStep.PracticeTextBox.Text) && !_practiceTranscribing,
            _ => true
        };
    }

    /// <summary>
    /// Advances one step, or finishes on Complete. If the user is already signed in, Auth is passed
    /// straight through without pin verification.
    /// </summary>
    private async Task GoNextAsync()
    {
        if (_step == OnboardingStep.Complete)
        {
            Finish();
            return;
        }

        // The gate is the saved auth state, not _authPinStep, so a user who signed in earlier
        // skips verification.
        if (_step == OnboardingStep.Auth && !_settingsService.LoadAuth().IsAuthenticated)
        {
            // Disabled during the await so that a second click cannot start a parallel
            // verification. The finally block recomputes the footer on success, failure or
            // exception.
            _nextButton.Enabled = false;
            try
            {
                if (!await TryVerifyPinAsync())
                {
                    return;
                }
            }
            finally
            {
                UpdateFooter();
            }
        }

        ShowStep(GetNextStep(_step));
    }

    /// <summary>
    /// Leaving the practice page stops any flagged recording. Leaving Auth resets the pin form, so
    /// returning to Auth starts again from the email field.
    /// </summary>
    private void GoBack()
    {
        if (_step == OnboardingStep.Shortcut)
        {
            CancelPracticeRecording();
        }

        if (_step == OnboardingStep.Auth)
        {
            ResetAuthForm();
        }

        ShowStep(GetPreviousStep(_step));
    }

    /// <summary>
    /// Navigation order is Welcome, Auth, Model, Shortcut, Complete, the same as the enum order.
    /// </summary>
    private OnboardingStep GetNextStep(OnboardingStep step)
    {
        return step switch
        {
            OnboardingStep.Welcome => OnboardingStep.Auth,
            OnboardingStep.Auth => OnboardingStep.Model,
            OnboardingStep.Model => OnboardingStep.Shortcut,
            _ => OnboardingStep.Complete
        };
    }

    /// <summary>
    /// The default of Welcome covers Welcome itself and Complete, although Back is hidden on both.
    /// </summary>
    private static OnboardingStep GetPreviousStep(OnboardingStep step)
    {
        return step switch
        {
            OnboardingStep.Auth => OnboardingStep.Welcome,
            OnboardingStep.Model => OnboardingStep.Auth,
            OnboardingStep.Shortcut => OnboardingStep.Model,
            _ => OnboardingStep.Welcome
        };
    }

    /// <summary>
    /// Reads auth before saving, so the result reports whether sign-in was completed at the moment
    /// Finish runs.
    /// </summary>
    private void Finish()
    {
        var auth = _settingsService.LoadAuth();
        var defaultMode = OnboardingAccessPolicy.GetDefaultDictationMode();
        // The mode-switch shortcut is saved only if the hotkey service reports it registered.
        // RefreshCompleteSummary attempts that registration when the summary is shown.
        var modeSwitchShortcut = _hotkeyService.IsModeSwitchHotkeyRegistered
            ? ModeSwitchShortcutId.CtrlAltM
            : ModeSwitchShortcutId.None;

        if (!_isDebugRun)
        {
            // The with expression copies the loaded settings and replaces only these four values;
            // all other saved settings are kept.
            var settings = _settingsService.Load() with
            {
                DictationMode = defaultMode,
                ModeSwitch = modeSwitchShortcut,
                Shortcut = OnboardingShortcut,
                StartWithWindows = _completeStep.StartWithWindowsCheckBox.Checked
            };

            _settingsService.Save(settings);
            _settingsService.SaveOnboardingCompleted(true);
        }

        var result = new OnboardingResult(true, auth.IsAuthenticated, defaultMode);
        _onCompleted?.Invoke(result);
        DialogResult = SysForms.DialogResult.OK;
        Close();
    }

    /// <summary>
    /// When signed in, shows the signed-in panel in place of the form. Otherwise it shows the form
    /// and pre-fills the saved email only if the box is empty, so text the user typed is kept.
    /// </summary>
    private void RefreshAuthUi()
    {
        var auth = _settingsService.LoadAuth();
        var email = auth.Email;
        if (auth.IsAuthenticated)
        {
            _authStep.BodyLabel.Visible = false;
            _authStep.SignedInLabel.Text = "Вы вошли как " + auth.Email;
            _authStep.SignedInPanel.Visible = true;
            _authStep.FormLayout.Visible = false;
            return;
        }

        _authStep.BodyLabel.Visible = true;
        _authStep.SignedInPanel.Visible = false;
        _authStep.FormLayout.Visible = true;
        if (string.IsNullOrWhiteSpace(_authStep.EmailTextBox.Text) && !string.IsNullOrWhiteSpace(email))
        {
            _authStep.EmailTextBox.Text = email;
        }
    }

    /// <summary>
    /// Returns the auth page to its email-entry state: email editable, pin hidden and cleared,
    /// request button shown, status blank.
    /// </summary>
    private void ResetAuthForm()
    {
        _authPinStep = false;
        _authStep.EmailTextBox.ReadOnly = false;
        _authStep.SetPinVisible(false);
        _authStep.PinTextBox.Clear();
        _authStep.PrimaryButton.Text = "Получить код";
        _authStep.PrimaryButton.Visible = true;
        _authStep.StatusLabel.Text = string.Empty;
        _authStep.StatusLabel.ForeColor = MutedText;
    }

    /// <summary>
    /// Requests a pin for the trimmed email. The button is disabled during the request and
    /// re-enabled in finally, including on the early returns. On success it switches to pin mode
    /// and shows the service's message in green.
    /// </summary>
    private async Task OnAuthPrimaryClickAsync()
    {
        _authStep.PrimaryButton.Enabled = false;
        try
        {
            var email = _authStep.EmailTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                _authStep.StatusLabel.ForeColor = SysDrawing.Color.Firebrick;
                _authStep.StatusLabel.Text = "Введите email";
                return;
            }

            var (success, message) = await _authService.RequestPinAsync(email);
            if (!success)
            {
                _authStep.StatusLabel.ForeColor = SysDrawing.Color.Firebrick;
                _authStep.StatusLabel.Text = message;
                return;
            }

            _authPinStep = true;
            _authStep.EmailTextBox.ReadOnly = true;
            _authStep.SetPinVisible(true);
            _authStep.PrimaryButton.Visible = false;
            _authStep.StatusLabel.ForeColor = SysDrawing.Color.FromArgb(60, 120, 60);
            _authStep.StatusLabel.Text = message;
            // Needed because _authPinStep just changed, and the Auth gate in CanProceed depends on
            // it.
            UpdateFooter();

            // Focus is posted with BeginInvoke so it runs after the current message finishes, once
            // the pin box has become visible. The IsDisposed check covers a form closed in
            // between.
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed)
                {
                    _authStep.PinTextBox.Focus();
                    _authStep.PinTextBox.Select();
                }
            }));
        }
        finally
        {
            _authStep.PrimaryButton.Enabled = true;
        }
    }

    /// <summary>
    /// Checks the code locally before calling the service. It must be non-blank and exactly six
    /// characters that are all char.IsDigit, so "12345" and "12a456" are rejected and "123456"
    /// passes. A successful verification also needs a non-blank token.
    /// </summary>
    private async Task<bool> TryVerifyPinAsync()
    {
        var code = _authStep.PinTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            _authStep.StatusLabel.ForeColor = SysDrawing.Color.Firebrick;
            _authStep.StatusLabel.Text = "Введите пин-код из письма";
            return false;
        }

        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            _authStep.StatusLabel.ForeColor = SysDrawing.Color.Firebrick;
            _authStep.StatusLabel.Text = "Пин-код - 6 цифр";
            return false;
        }

        // The email is read again from the box, which is read-only since the pin was requested, so
        // it matches the address the code was sent to.
        var (success, message, token) = await _authService.VerifyPinAsync(_authStep.EmailTextBox.Text.Trim(), code);
        if (!success || string.IsNullOrWhiteSpace(token))
        {
            _authStep.StatusLabel.ForeColor = SysDrawing.Color.Firebrick;
            _authStep.StatusLabel.Text = message;
            return false;
        }

        // Saves the sign-in and sets the bearer token on the API client before the subscription
        // sync, which presumably needs that token.
        _settingsService.SaveAuth(new AuthSettings(_authStep.EmailTextBox.Text.Trim(), token));
        _gallaRiaApiClient.SetBearerToken(token);
        // A failed subscription sync only sets a status message; verification still returns true.
        await SyncSubscriptionAsync();
        return true;
    }

    /// <summary>
    /// A null state or an exception is reported the same way, as a status warning, and neither
    /// stops the wizard.
    /// </summary>
    private async Task SyncSubscriptionAsync()
    {
        try
        {
            var state = await _subscriptionService.SyncAsync();
            if (state is null)
            {
                _authStep.StatusLabel.ForeColor = SysDrawing.Color.Firebrick;
                _authStep.StatusLabel.Text = "Вход выполнен, но не удалось проверить подписку. Проверьте интернет.";
            }
        }
        catch
        {
            _authStep.StatusLabel.ForeColor = SysDrawing.Color.Firebrick;
            _authStep.StatusLabel.Text = "Вход выполнен, но не удалось проверить подписку. Проверьте интернет.";
        }
    }

    private void ResetPracticeStep()
    {
        CancelPracticeRecording();
        _practiceTranscribing = false;
        _practiceStep.PracticeTextBox.Clear();
    }

    /// <summary>
    /// Checks IsInstalled again, so callers may invoke it without their own check. Otherwise it
    /// returns a completed task.
    /// </summary>
    private Task WarmUpPracticeSpeechAsync()
    {
        if (!_modelService.IsInstalled)
        {
            return Task.CompletedTask;
        }

        return _speechService.WarmUpAsync();
    }

    /// <summary>
    /// Marks the download as started and shows the downloading card before awaiting, so
    /// UpdateFooter hides Back at once.
    /// </summary>
    private async Task DownloadModelAsync()
    {
        _modelDownloadStarted = true;
        _modelStep.Card.SetState(ModelCardState.Downloading);
        UpdateFooter();

        try
        {
            await _modelService.DownloadAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            SysForms.MessageBox.Show(
                this,
                "Не удалось загрузить модель." + Environment.NewLine + Environment.NewLine + ex.Message,
                "GallaRia",
                SysForms.MessageBoxButtons.OK,
                SysForms.MessageBoxIcon.Error);
        }
        finally
        {
            // Runs for every outcome. It rebuilds the card and footer, and warms up speech if the
            // model is now installed.
            RefreshModelUi();
            UpdateFooter();
            if (_modelService.IsInstalled)
            {
                _ = WarmUpPracticeSpeechAsync();
            }
        }
    }

    /// <summary>
    /// Deletion needs an explicit Yes in the confirmation box; any other answer returns without
    /// changes.
    /// </summary>
    private async Task DeleteModelAsync()
    {
        var answer = SysForms.MessageBox.Show(
            this,
            "Удалить модель GigaAM v3?",
            "GallaRia",
            SysForms.MessageBoxButtons.YesNo,
            SysForms.MessageBoxIcon.Question);

        if (answer != SysForms.DialogResult.Yes)
        {
            return;
        }

        try
        {
            await _modelService.DeleteAsync();
        }
        catch (Exception ex)
        {
            SysForms.MessageBox.Show(
                this,
                "Не удалось удалить модель." + Environment.NewLine + Environment.NewLine + ex.Message,
                "GallaRia",
                SysForms.MessageBoxButtons.OK,
                SysForms.MessageBoxIcon.Error);
        }
        finally
        {
            // Rebuilding the card after a failed delete too keeps it matching the service's real
            // state.
            RefreshModelUi();
            UpdateFooter();
        }
    }

    /// <summary>
    /// Redraws are skipped when the download is not complete, something has already been drawn, and
    /// either the percent is unchanged or less than 200ms have passed. For example, after 41% at
    /// t=0, a report of 42% at 150ms is skipped, 42% at 250ms is drawn, and 100% is always drawn.
    /// </summary>
    private void OnModelProgressChanged(object? sender, ModelProgressEventArgs e)
    {
        var now = DateTime.UtcNow;
        var elapsed = (now - _lastProgressUiUpdate).TotalMilliseconds;
        var isComplete = e.Percent >= 100;
        var percentChanged = e.Percent != _lastDisplayedPercent;

        if (!isComplete && _lastDisplayedPercent >= 0 && (!percentChanged || elapsed < ProgressUiIntervalMs))
        {
            return;
        }

        _lastProgressUiUpdate = now;
        _lastDisplayedPercent = e.Percent;
        _modelStep.Card.SetProgress(
            e.Percent,
            $"{FormatMegabytes(e.BytesDownloaded)} / {FormatMegabytes(e.TotalBytes)}");
    }

    /// <summary>
    /// When no download is running, resets the throttle so that the first report of the next
    /// download draws at once. During a download it only sets the Downloading state and returns
    /// without updating the footer.
    /// </summary>
    private void RefreshModelUi()
    {
        if (!_modelService.IsDownloading)
        {
            _lastDisplayedPercent = -1;
            _lastProgressUiUpdate = DateTime.MinValue;
        }

        if (_modelService.IsDownloading)
        {
            _modelStep.Card.SetState(ModelCardState.Downloading);
            return;
        }

        _modelStep.Card.SetState(_modelService.IsInstalled
            ? ModelCardState.Installed
            : ModelCardState.NotInstalled);
        UpdateFooter();
    }

    /// <summary>
    /// Fills the summary from the saved auth, the policy's default mode and the fixed recording
    /// shortcut.
    /// </summary>
    private void RefreshCompleteSummary()
    {
        var auth = _settingsService.LoadAuth();
        _completeStep.AccountValue.Text = auth.Email;
        _completeStep.ModelValue.Text = "GigaAM v3";
        var defaultMode = OnboardingAccessPolicy.GetDefaultDictationMode();
        _completeStep.ModeValue.Text = DictationModes.GetName(defaultMode);
        _completeStep.RecordShortcutValue.Text = RecordShortcut.GetDisplayName(OnboardingShortcut);

        // Tries to register Ctrl+Alt+M each time the summary is shown. The mode-switch row is
        // shown only if that succeeds, and Finish later saves the shortcut based on the hotkey
        // service's registered state.
        if (_hotkeyService.ApplyModeSwitchShortcut(ModeSwitchShortcutId.CtrlAltM))
        {
            _completeStep.ModeSwitchValue.Text = ModeSwitchShortcut.GetDisplayName(ModeSwitchShortcutId.CtrlAltM);
            _completeStep.SetModeSwitchVisible(true);
            return;
        }

        _completeStep.SetModeSwitchVisible(false);
    }

    /// <summary>
    /// Converts using binary megabytes, then rounds with Math.Round's default banker's rounding.
    /// For example, 157286400 bytes gives 150 МБ, and exactly 2.5 MB shows as 2 МБ.
    /// </summary>
    private static string FormatMegabytes(long bytes)
    {
        var mb = bytes / (1024.0 * 1024.0);
        return $"{(int)Math.Round(mb)} МБ";
    }

    /// <summary>
    /// Stops any flagged practice recording, unsubscribes the stored model handlers and disposes
    /// the auth service this form created.
    /// </summary>
    private void OnboardingForm_FormClosed(object? sender, SysForms.FormClosedEventArgs e)
    {
        CancelPracticeRecording();
        _modelService.ProgressChanged -= _progressChangedHandler;
        _modelService.StateChanged -= _modelStateChangedHandler;
        _authService.Dispose();
    }

    private static readonly SysDrawing.Color MutedText = SysDrawing.Color.FromArgb(107, 107, 107);
    private static readonly SysDrawing.Color DividerColor = SysDrawing.Color.FromArgb(235, 233, 228);
}
