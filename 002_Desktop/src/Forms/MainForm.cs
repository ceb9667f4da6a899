/*
 * Runs a hidden tray form that drives the whole dictation cycle. A record-hotkey press or an
 * indicator mic click first passes start gates for onboarding, sign-in and subscription, then
 * records audio. A key release, five seconds of indicator silence or the listening window's finish
 * request stops the recording. The audio is recognized locally or through the API client, the text
 * is transformed for the current mode, and it is pasted into the window that was in the foreground
 * when recording began. Mode, settings, subscription access and update state reach the tray menu,
 * tooltip and floating indicator through the Refresh methods, which run on the UI thread;
 * background work gets there through RunOnUiThread, Invoke or BeginInvoke. Two interlocked flags
 * keep starts and finishes from overlapping, and per-session fields carry the target window, mode,
 * context capture and cleanup doubts from the start of a recording to CompleteDictation.
 */
using Application.TransformText;
using Desktop.Helpers;
using Desktop.Models;
using Desktop.Services;
using Microsoft.Win32;

namespace Desktop.Forms;

public partial class MainForm : Form
{
    /// <summary>
    /// Silence limit for sessions started from the indicator, checked every IndicatorSilencePollMs.
    /// With 5000 and 250, a session reacts on the first tick at or past five seconds, so at most
    /// about a quarter second late.
    /// </summary>
    private const int IndicatorSilenceTimeoutMs = 5000;
    private const int IndicatorSilencePollMs = 250;
    private const string CleanupUnavailableMessage = "Чистка речи доступна на тарифе Стандарт.";
    private const string CleanupUnavailableToast = "Чистка речи доступна на тарифе Стандарт. Нажмите, чтобы выбрать тариф.";
    private const string TranslationUnavailableMessage = "Перевод доступен на тарифе Премиум.";
    private const string TranslationUnavailableToast = "Перевод доступен на тарифе Премиум. Нажмите, чтобы выбрать тариф.";
    private const string FreeModeCleanupMessage = "Чистка речи доступна по подписке.";
    private const string FreeModeCleanupToast = "Чистка речи доступна по подписке. Нажмите, чтобы выбрать тариф.";
    private const string LanguageMismatchToast = "Не удалось восстановить русский текст. Повторите фразу.";
    /// <summary>
    /// Process-wide diagnostic log; attempts are opened with BeginAttempt and closed with
    /// EndAttempt, and HasOpenAttempt is used below to tell whether a press is still in progress.
    /// </summary>
    private readonly DiagnosticSession _diagnostics = DiagnosticSession.Shared;
    private readonly TypingService _typingService = new TypingService();
    private readonly SettingsService _settings = new SettingsService();
    private readonly TrayToastService _trayToast = new TrayToastService();
    private readonly ModeSwitchToastService _modeSwitchToast = new ModeSwitchToastService();
    private readonly DictationIndicatorService _dictationIndicator = new DictationIndicatorService();
    private readonly DictationFallbackService _dictationFallback = new DictationFallbackService();
    private readonly DictationInsertTargetService _insertTarget = new DictationInsertTargetService();
    private readonly SystemAudioMuteService _systemAudioMute = new SystemAudioMuteService();
    private readonly UserWordsService _userWords = new UserWordsService();
    private readonly RecentDictationBuffer _recentDictationBuffer = new RecentDictationBuffer();
    /// <summary>
    /// In-memory copy of the settings; onboarding swaps the shortcut in it without saving, so it
    /// can differ from what SettingsService holds on disk.
    /// </summary>
    private AppSettings _appSettings = AppSettings.Default;
    private readonly AppUpdateService _updateService = new AppUpdateService();
    private readonly ModelService _modelService;
    private readonly SpeechService _speechService;
    private readonly HotkeyService _hotkeyService;
    private readonly RecordingService _recordingService;
    private readonly SayPlusApiClient _sayPlusApiClient;
    private readonly SubscriptionService _subscriptionService;
    private readonly FreeDailyQuotaService _freeQuota;
    /// <summary>
    /// Set when the user asks to exit or the system closes the app; it lets SetVisibleCore and
    /// FormClosing let the form actually close instead of hiding.
    /// </summary>
    private bool _isExiting;
    private bool _createControlCalled;
    private SettingsForm? _settingsForm;
    private AccountForm? _accountForm;
    private UpdateForm? _updateForm;
    private PaywallForm? _paywallForm;
    private OnboardingForm? _onboardingForm;
    /// <summary>
    /// Shortcuts saved when onboarding starts, so they can be put back if onboarding is cancelled
    /// or was a debug run.
    /// </summary>
    private RecordShortcutId _shortcutBeforeOnboarding;
    private ModeSwitchShortcutId _modeSwitchBeforeOnboarding;
    private ListeningForm? _listeningForm;
    private DiagnosticsForm? _diagnosticsForm;
    private DictionaryForm? _dictionaryForm;
    /// <summary>
    /// Mode frozen at the start of a recording; later steps use it even if the global mode is
    /// changed while the audio is processed.
    /// </summary>
    private DictationModeId _sessionMode;
    /// <summary>
    /// Shown as an offline marker in the tray tooltip; set on network failures and cleared after a
    /// successful server transform.
    /// </summary>
    private bool _cloudUnavailable;
    /// <summary>
    /// Short server error text kept for the toast shown after a ServerError fallback.
    /// </summary>
    private string? _lastTransformReason;
    /// <summary>
    /// Doubts from the last successful cleanup response, read by CompleteDictation; reset at the
    /// start of each transform and after the review dialog.
    /// </summary>
    private IReadOnlyList<CleanupDoubt> _dictationDoubts = Array.Empty<CleanupDoubt>();
    private readonly DictationContextCaptureService _dictationContextCapture;
    /// <summary>
    /// Background capture of text around the caret, started with the recording and consumed once by
    /// ResolveDictationContextAsync.
    /// </summary>
    private Task<DictationContext>? _dictationContextTask;
    /// <summary>
    /// Foreground window and its input control captured at the start of a recording; the paste goes
    /// back to them, and a restart after the doubt review keeps them.
    /// </summary>
    private IntPtr _targetWindow = IntPtr.Zero;
    private IntPtr _targetInputHwnd = IntPtr.Zero;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so a hotkey press and a mic click cannot run the gate
    /// checks at the same time; a second start while one is running is dropped.
    /// </summary>
    private int _hotkeyActivationInProgress;
    private bool _updateAvailable;
    private Icon? _trayIcon;
    private Icon? _trayUpdateIcon;
    private System.Windows.Forms.Timer? _updateCheckTimer;
    private bool _updateCheckInProgress;
    /// <summary>
    /// False until the constructor has finished its setup, so RefreshDictationIndicator does
    /// nothing during construction and a first-run onboarding dialog.
    /// </summary>
    private bool _dictationIndicatorReady;
    /// <summary>
    /// True only for a session started by the mic click; it enables the silence watch and the
    /// listening window's finish button.
    /// </summary>
    private bool _dictationFromIndicator;
    /// <summary>
    /// 0 or 1 guard shared by FinishDictationRecordingAsync and AbandonIndicatorClickSession, so a
    /// key release, a silence timeout and a finish click cannot stop the same recording twice.
    /// </summary>
    private int _dictationFinishInProgress;
    private System.Windows.Forms.Timer? _indicatorSilenceTimer;
    /// <summary>
    /// Silence-watch clock for indicator sessions: start time, time of the last bar level at or
    /// above the speech threshold, and whether any such level was seen.
    /// </summary>
    private DateTime _indicatorRecordingStartedUtc;
    private DateTime _indicatorLastSpeechUtc;
    private bool _indicatorHadSpeech;

    private System.ComponentModel.IContainer? components;
    private NotifyIcon notifyIcon;
    private ContextMenuStrip trayContextMenu;
    private ToolStripMenuItem quickMenuItem;
    private ToolStripMenuItem literateMenuItem;
    private ToolStripMenuItem translateMenuItem;
    private ToolStripSeparator settingsMenuSeparator;
    private ToolStripMenuItem settingsMenuItem;
    private ToolStripMenuItem accountMenuItem;
    private ToolStripMenuItem dictionaryMenuItem;
    private ToolStripMenuItem diagnosticsMenuItem;
    private ToolStripSeparator trayMenuSeparator;
    private ToolStripMenuItem checkForUpdatesMenuItem;
    private ToolStripMenuItem helpMenuItem;
    private ToolStripSeparator exitMenuSeparator;
    private ToolStripMenuItem exitMenuItem;

    public MainForm()
    {
        // InitializeComponent has to run first because the next calls write to notifyIcon and the
        // menu items it creates. ApplyUpdateAvailableUi also builds the tooltip before
        // _subscriptionService is assigned, which is why BuildTrayTooltip checks that field for
        // null.
        InitializeComponent();
        LoadTrayIcons();
        ApplyUpdateAvailableUi();
        notifyIcon.MouseClick += NotifyIcon_MouseClick;
        StartUpdateCheckTimer();
        // The tooltip built above still used AppSettings.Default; the loaded shortcut only appears
        // once RefreshOptionsAccess rebuilds the tooltip further down.
        _appSettings = _settings.Load();
        DictationModes.SetCurrent(_appSettings.DictationMode);

        // Read after InitializeComponent has created controls on this thread, so this is the
        // WinForms context of the UI thread, and the services built with it are tied to that
        // thread.
        var syncContext = SynchronizationContext.Current;
        _modelService = new ModelService(syncContext);
        _speechService = new SpeechService(_modelService);
        _hotkeyService = new HotkeyService(syncContext);
        _recordingService = new RecordingService(syncContext);
        _sayPlusApiClient = new SayPlusApiClient(Config.ApiSettings.BaseUrl);
        _dictationContextCapture = new DictationContextCaptureService(_recentDictationBuffer);
        _freeQuota = new FreeDailyQuotaService(_settings);
        // The free quota is passed as a delegate, so the subscription service reads the current
        // remaining count on each call rather than a copy taken now.
        _subscriptionService = new SubscriptionService(
            _sayPlusApiClient,
            _settings,
            () => _freeQuota.Remaining);
        // Uses the cached subscription state to lock modes. If the saved mode is no longer allowed
        // it switches and saves a lower one; its indicator refresh is skipped because
        // _dictationIndicatorReady is still false.
        RefreshOptionsAccess();
        _sayPlusApiClient.SetBearerToken(_settings.LoadAuth().Token);

        // All handlers are wired before Start so that no activation or mode-switch press is raised
        // with nobody listening.
        _recordingService.BarLevelsChanged += (_, levels) => OnRecordingBarLevelsChanged(levels);
        _hotkeyService.Activated += (_, _) => OnHotkeyActivated();
        _hotkeyService.Deactivated += (_, _) => OnHotkeyDeactivated();
        _hotkeyService.ModeSwitchPressed += (_, _) => OnModeSwitchHotkeyPressed();
        _hotkeyService.ApplyShortcut(_appSettings.Shortcut);
        _hotkeyService.ApplyModeSwitchShortcut(_appSettings.ModeSwitch);
        _hotkeyService.Start();

        _dictationIndicator.ModeChosen += (_, mode) => OnIndicatorModeChosen(mode);
        _dictationIndicator.OpenDictionaryRequested += (_, _) => OnIndicatorDictionaryRequested();
        _dictationIndicator.MicClicked += (_, _) => OnIndicatorMicClicked();
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

        // On first run onboarding is shown with ShowDialog, so the constructor waits here until it
        // closes. Hotkeys are already running at that point, which is what lets the practice step
        // in OnHotkeyActivated receive presses.
        if (!_settings.IsOnboardingCompleted())
        {
            OpenOnboardingForm(isDebugRun: false);
        }
        else if (_settings.LoadAuth().IsAuthenticated)
        {
            _ = SyncSubscriptionAsync();
        }

        // Fire-and-forget; WarmUpSpeechAsync reports its own failure in a balloon and returns at
        // once when no model is installed.
        _ = WarmUpSpeechAsync();
        _dictationIndicatorReady = true;
        RefreshDictationIndicator();

        // Timers are stopped and dropped before the services are disposed, so no further tick
        // reaches an object disposed after them.
        FormClosed += (_, _) =>
        {
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            _updateCheckTimer?.Stop();
            _updateCheckTimer?.Dispose();
            _updateCheckTimer = null;
            _indicatorSilenceTimer?.Stop();
            _indicatorSilenceTimer?.Dispose();
            _indicatorSilenceTimer = null;
            _speechService.Dispose();
            _modelService.Dispose();
            _recordingService.Dispose();
            _systemAudioMute.Dispose();
            _hotkeyService.Dispose();
            _trayToast.Dismiss();
            _modeSwitchToast.Dismiss();
            _dictationFallback.Dismiss();
            _dictationIndicator.Dispose();
            CloseDiagnosticsWindow();
            _sayPlusApiClient.Dispose();
            _trayIcon?.Dispose();
            _trayUpdateIcon?.Dispose();
        };
    }

    /// <summary>
    /// Callback given to SettingsForm. It compares the new settings with the current _appSettings
    /// before replacing it, so hotkeys are only registered again when a shortcut actually changed.
    /// </summary>
    private void ApplySettings(AppSettings settings)
    {
        if (settings.Shortcut != _appSettings.Shortcut)
        {
            _hotkeyService.ApplyShortcut(settings.Shortcut);
        }

        if (settings.ModeSwitch != _appSettings.ModeSwitch)
        {
            _hotkeyService.ApplyModeSwitchShortcut(settings.ModeSwitch);
        }

        // Turning app context off drops the remembered phrases and any capture still running, so
        // nothing gathered under the old setting reaches the server.
        if (_appSettings.UseAppContext && !settings.UseAppContext)
        {
            _recentDictationBuffer.Clear();
            _dictationContextTask = null;
        }

        _appSettings = settings;
        // Mode, menu locks and indicator all follow the new settings; RefreshOptionsAccess may
        // still lower the chosen mode if the subscription does not allow it.
        DictationModes.SetCurrent(settings.DictationMode);
        RefreshOptionsAccess();
        RefreshDictationIndicator();
    }

    /// <summary>
    /// Pushes the stored token to the API client even when the user is already signed in, so a
    /// token saved by another form is picked up. Otherwise it shows a modal login. Background
    /// callers reach it through RunOnUiThread, which waits for it to finish, and then read LoadAuth
    /// again to see whether sign-in succeeded; a cancelled login changes nothing.
    /// </summary>
    private void EnsureAuthenticated()
    {
        var auth = _settings.LoadAuth();
        _sayPlusApiClient.SetBearerToken(auth.Token);
        if (auth.IsAuthenticated)
        {
            return;
        }

        using var authService = new AuthService(Config.ApiSettings.BaseUrl);
        using var loginForm = new LoginForm(authService, _settings);
        if (loginForm.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        auth = _settings.LoadAuth();
        _sayPlusApiClient.SetBearerToken(auth.Token);
        _ = SyncSubscriptionAsync();
    }

    /// <summary>
    /// A second call while onboarding is open only brings the window forward. Otherwise the record
    /// shortcut is switched to CtrlWin in memory only, and the FormClosed handler puts back the
    /// saved shortcuts unless onboarding ended with OK outside a debug run.
    /// </summary>
    private void OpenOnboardingForm(bool isDebugRun)
    {
        if (_onboardingForm is { IsDisposed: false })
        {
            _onboardingForm.WindowState = FormWindowState.Normal;
            _onboardingForm.BringToFront();
            _onboardingForm.Activate();
            return;
        }

        _shortcutBeforeOnboarding = _appSettings.Shortcut;
        _modeSwitchBeforeOnboarding = _appSettings.ModeSwitch;
        _hotkeyService.ApplyShortcut(RecordShortcutId.CtrlWin);
        _appSettings = _appSettings with { Shortcut = RecordShortcutId.CtrlWin };
        RefreshDictationModeUi();

        _onboardingForm = new OnboardingForm(
            _modelService,
            _settings,
            _sayPlusApiClient,
            _subscriptionService,
            _recordingService,
            _speechService,
            _hotkeyService,
            _appSettings,
            isDebugRun,
            ApplyOnboardingResult,
            HidePracticeListeningUi);
        RefreshDictationIndicator();

        _onboardingForm.FormClosed += (_, _) =>
        {
            // A completed run has already reloaded settings in ApplyOnboardingResult, so the
            // shortcuts are put back only for a cancelled run or a debug run; the debug run always
            // restores, because it must not leave the CtrlWin override behind.
            if (_onboardingForm is null || _onboardingForm.DialogResult != DialogResult.OK || isDebugRun)
            {
                _hotkeyService.ApplyShortcut(_shortcutBeforeOnboarding);
                _hotkeyService.ApplyModeSwitchShortcut(_modeSwitchBeforeOnboarding);
                _appSettings = _appSettings with
                {
                    Shortcut = _shortcutBeforeOnboarding,
                    ModeSwitch = _modeSwitchBeforeOnboarding
                };
                RefreshDictationModeUi();
            }

            _onboardingForm = null;
            RefreshDictationIndicator();
        };

        // The debug run is modeless so the app keeps working beside it; the real run is modal and
        // blocks its caller until it closes.
        if (isDebugRun)
        {
            _onboardingForm.Show();
            _onboardingForm.WindowState = FormWindowState.Normal;
            _onboardingForm.BringToFront();
            _onboardingForm.Activate();
        }
        else
        {
            _onboardingForm.ShowDialog(this);
        }
    }

    /// <summary>
    /// Callback from the onboarding form. It reloads settings from SettingsService so the shortcuts
    /// and flags saved during onboarding replace the in-memory CtrlWin override, then applies the
    /// chosen mode on top. An incomplete result changes nothing.
    /// </summary>
    private void ApplyOnboardingResult(OnboardingResult result)
    {
        if (!result.Completed)
        {
            return;
        }

        _appSettings = _settings.Load();
        DictationModes.SetCurrent(result.DictationMode);
        _appSettings = _appSettings with { DictationMode = result.DictationMode };
        _hotkeyService.ApplyShortcut(_appSettings.Shortcut);
        _hotkeyService.ApplyModeSwitchShortcut(_appSettings.ModeSwitch);
        RefreshOptionsAccess();
        RefreshDictationModeUi();
        RefreshDictationIndicator();
        _sayPlusApiClient.SetBearerToken(_settings.LoadAuth().Token);
        if (result.IsAuthenticated)
        {
            _ = SyncSubscriptionAsync();
        }

        _ = WarmUpSpeechAsync();
    }

    /// <summary>
    /// Skipped when there is no sign-in. The finally step re-applies mode locks even if the sync
    /// fails, and RunOnUiThread works whichever thread the continuation resumes on.
    /// </summary>
    private async Task SyncSubscriptionAsync()
    {
        if (!_settings.LoadAuth().IsAuthenticated)
        {
            return;
        }

        try
        {
            await _subscriptionService.SyncAsync();
        }
        catch
        {
            // Ошибка синхронизации не блокирует запуск.
        }
        finally
        {
            RunOnUiThread(RefreshOptionsAccess);
        }
    }

    /// <summary>
    /// Each mode item carries its DictationModeId in Tag, set in InitializeComponent. Locked modes
    /// only show a toast that opens the paywall when clicked, and the current mode stays as it was.
    /// </summary>
    private void DictationModeMenuItem_Click(object? sender, EventArgs e)
    {
        if (sender is not ToolStripMenuItem { Tag: DictationModeId modeId })
        {
            return;
        }

        if (modeId == DictationModeId.Translate && !_subscriptionService.CanUseTranslation())
        {
            ShowUnavailableToast(TranslationUnavailableToast);
            return;
        }

        if (modeId == DictationModeId.Literate && !_subscriptionService.CanUseLiterate())
        {
            ShowUnavailableToast(CleanupUnavailableToastText);
            return;
        }

        SetActiveDictationMode(modeId);
    }

    /// <summary>
    /// Mode changes are refused while recording, listening or finishing, so a session never
    /// switches mode halfway through.
    /// </summary>
    private void OnModeSwitchHotkeyPressed()
    {
        if (IsDictationBusy)
        {
            _diagnostics.Line("режим не переключён: идёт диктовка");
            return;
        }

        CycleDictationMode();
    }

    private void CycleDictationMode()
    {
        // Only modes the subscription allows are offered to GetNext, so cycling skips locked
        // modes, and the toast shows the new mode.
        var next = DictationModes.GetNext(
            DictationModes.Current,
            _subscriptionService.CanUseTranslation(),
            _subscriptionService.CanUseLiterate());
        SetActiveDictationMode(next, showToast: true);
    }

    /// <summary>
    /// Busy means any of three things: audio capture is running, the listening window is showing,
    /// or a finish is in progress.
    /// </summary>
    private bool IsDictationBusy =>
        _recordingService.IsRecording || _listeningForm is { Visible: true } || _dictationFinishInProgress != 0;

    /// <summary>
    /// Invoke is synchronous, so callers on background threads wait until the action has run; the
    /// auth checks after RunOnUiThread(EnsureAuthenticated) rely on that.
    /// </summary>
    private void RunOnUiThread(Action action)
    {
        if (InvokeRequired)
        {
            Invoke(action);
            return;
        }

        action();
    }

    private void ShowTrayToast(string body, int durationMs = ToastDurations.ExplanationMs, Action? onClick = null, string? title = null)
    {
        _trayToast.Show(title ?? "SayPlus", body, onClick, durationMs);
    }

    /// <summary>
    /// Shown for 20 seconds; the click handler goes through RunOnUiThread so the paywall always
    /// opens on the UI thread.
    /// </summary>
    private void ShowUnavailableToast(string body)
    {
        ShowTrayToast(
            body,
            20_000,
            () => RunOnUiThread(() => OpenPaywallForm(PaywallReason.Manual)));
    }

    /// <summary>
    /// Changes the global mode, saves it and updates the in-memory settings, the menu and the
    /// indicator. While busy the call is ignored unless force is set; CompleteDictation needs force
    /// because it runs while _dictationFinishInProgress is still 1.
    /// </summary>
    private void SetActiveDictationMode(
        DictationModeId id,
        bool showToast = false,
        bool force = false)
    {
        if (!force && IsDictationBusy)
        {
            return;
        }

        DictationModes.SetCurrent(id);
        _settings.SaveDictationMode(id);
        _appSettings = _appSettings with { DictationMode = id };
        RefreshDictationModeUi();

        // An open listening window shows the mode name and remaining percent, so it is updated at
        // once.
        if (_listeningForm is { Visible: true })
        {
            ApplySessionToListeningForm();
        }

        if (showToast)
        {
            ShowModeSwitchToast();
            if (_diagnostics.HasOpenAttempt)
            {
                _diagnostics.Line("режим: " + DictationModes.GetName(id));
            }
        }
    }

    /// <summary>
    /// Not shown while the indicator is expanded. When the indicator is enabled the toast is
    /// anchored to its pill; without it, anchor stays null. It lasts 1500.
    /// </summary>
    private void ShowModeSwitchToast()
    {
        if (_dictationIndicator.IsExpanded)
        {
            return;
        }

        RefreshDictationIndicator();

        Form? anchor = null;
        if (_appSettings.ShowDictationIndicator)
        {
            anchor = _dictationIndicator.PreparePillAnchorForOverlay();
        }

        _modeSwitchToast.Show(DictationModes.Current, GetVisibleDictationModes(), anchor, 1500);
    }

    private void RefreshDictationModeUi()
    {
        quickMenuItem.Checked = DictationModes.Current == DictationModeId.Quick;
        literateMenuItem.Checked = DictationModes.Current == DictationModeId.Literate;
        translateMenuItem.Checked = DictationModes.Current == DictationModeId.Translate;
        notifyIcon.Text = BuildTrayTooltip();
        RefreshDictationIndicator();
    }

    private IReadOnlyList<DictationModeId> GetVisibleDictationModes()
    {
        return DictationModes.GetVisibleModes(
            _subscriptionService.CanUseTranslation(),
            _subscriptionService.CanUseLiterate());
    }

    /// <summary>
    /// Hands the indicator everything it needs to decide how to show itself: whether it is enabled,
    /// whether listening or onboarding is open, the shortcut hint, the current mode and the modes
    /// allowed.
    /// </summary>
    private void RefreshDictationIndicator()
    {
        if (!_dictationIndicatorReady)
        {
            return;
        }

        _dictationIndicator.Apply(
            _appSettings.ShowDictationIndicator,
            _listeningForm is { Visible: true },
            _onboardingForm is { IsDisposed: false },
            _appSettings.Shortcut,
            DictationModes.Current,
            GetVisibleDictationModes());
    }

    /// <summary>
    /// Marshalled with RunOnUiThread so the indicator is moved on the UI thread whichever thread
    /// raised the display event.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        RunOnUiThread(_dictationIndicator.Reposition);
    }

    private void LoadTrayIcons()
    {
        var resourcesDir = Path.Combine(AppContext.BaseDirectory, "Resources");
        var normalPath = Path.Combine(resourcesDir, "app.ico");
        var updatePath = Path.Combine(resourcesDir, "app-update.ico");

        // Falls back first to the executable's own icon and then to the stock application icon.
        // The update icon falls back to the normal one, so both fields may hold the same object.
        _trayIcon = File.Exists(normalPath)
            ? new Icon(normalPath)
            : Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath) ?? SystemIcons.Application;
        _trayUpdateIcon = File.Exists(updatePath) ? new Icon(updatePath) : _trayIcon;
    }

    /// <summary>
    /// The first tick comes five minutes after start; UpdateCheckTimer_Tick then stretches the
    /// interval.
    /// </summary>
    private void StartUpdateCheckTimer()
    {
        _updateCheckTimer = new System.Windows.Forms.Timer
        {
            Interval = (int)TimeSpan.FromMinutes(5).TotalMilliseconds
        };
        _updateCheckTimer.Tick += UpdateCheckTimer_Tick;
        _updateCheckTimer.Start();
    }

    private void UpdateCheckTimer_Tick(object? sender, EventArgs e)
    {
        if (_updateCheckTimer is null)
        {
            return;
        }

        // After the first tick the interval becomes 12 hours. A start at 09:00 therefore checks at
        // 09:05 and again at 21:05.
        if (_updateCheckTimer.Interval != (int)TimeSpan.FromHours(12).TotalMilliseconds)
        {
            _updateCheckTimer.Interval = (int)TimeSpan.FromHours(12).TotalMilliseconds;
        }

        _ = SilentCheckForUpdatesAsync();
    }

    /// <summary>
    /// The in-progress flag stops overlapping checks, and only installed builds check at all.
    /// IsDisposed is tested after the await because the form may have closed while the request was
    /// running; errors change nothing.
    /// </summary>
    private async Task SilentCheckForUpdatesAsync()
    {
        if (_updateCheckInProgress)
        {
            return;
        }

        _updateCheckInProgress = true;
        try
        {
            if (!_updateService.IsInstalled)
            {
                return;
            }

            var update = await _updateService.CheckForUpdatesAsync(UpdateTrigger.Background);
            if (IsDisposed)
            {
                return;
            }

            SetUpdateAvailable(update is not null);
        }
        catch
        {
            // Фоновая проверка — без тревоги пользователя.
        }
        finally
        {
            _updateCheckInProgress = false;
        }
    }

    /// <summary>
    /// Can be called from the background update check, so it re-posts itself with BeginInvoke,
    /// which does not wait, and the flag and icon change on the UI thread.
    /// </summary>
    private void SetUpdateAvailable(bool available)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetUpdateAvailable(available)));
            return;
        }

        _updateAvailable = available;
        ApplyUpdateAvailableUi();
    }

    /// <summary>
    /// Swaps the tray icon and the menu caption, then rebuilds the tooltip, whose last line becomes
    /// the update notice.
    /// </summary>
    private void ApplyUpdateAvailableUi()
    {
        notifyIcon.Icon = _updateAvailable
            ? _trayUpdateIcon ?? _trayIcon ?? SystemIcons.Application
            : _trayIcon ?? SystemIcons.Application;

        checkForUpdatesMenuItem.Text = _updateAvailable
            ? "Доступно обновление…"
            : "Проверить обновления…";

        notifyIcon.Text = BuildTrayTooltip();
    }

    /// <summary>
    /// A left click opens the update window only while an update is known; right clicks are left to
    /// the context menu.
    /// </summary>
    private void NotifyIcon_MouseClick(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !_updateAvailable)
        {
            return;
        }

        OpenUpdateForm();
    }

    /// <summary>
    /// Free-mode users see a subscription hint and paying users see a plan hint; the toast variant
    /// also says that clicking opens plan choice.
    /// </summary>
    private string CleanupUnavailableHint =>
        _subscriptionService.IsFreeMode() ? FreeModeCleanupMessage : CleanupUnavailableMessage;

    private string CleanupUnavailableToastText =>
        _subscriptionService.IsFreeMode() ? FreeModeCleanupToast : CleanupUnavailableToast;

    /// <summary>
    /// Lowers a mode the subscription no longer allows. For example, a current Translate mode with
    /// cleanup still allowed becomes Literate, and with neither allowed it becomes Quick.
    /// SetActiveDictationMode ignores the change while a dictation is busy, so the lowering then
    /// waits for the next refresh.
    /// </summary>
    private void RefreshOptionsAccess()
    {
        var canTranslate = _subscriptionService.CanUseTranslation();
        var canCleanup = _subscriptionService.CanUseLiterate();

        if (DictationModes.Current == DictationModeId.Translate && !canTranslate)
        {
            SetActiveDictationMode(canCleanup ? DictationModeId.Literate : DictationModeId.Quick);
        }
        else if (DictationModes.Current == DictationModeId.Literate && !canCleanup)
        {
            SetActiveDictationMode(DictationModeId.Quick);
        }

        // Locked items stay in the menu but are disabled, with the reason as a tooltip; the menu's
        // ShowItemToolTips is turned on in InitializeComponent so these hints appear.
        literateMenuItem.Enabled = canCleanup;
        literateMenuItem.ToolTipText = canCleanup ? string.Empty : CleanupUnavailableHint;

        translateMenuItem.Enabled = canTranslate;
        translateMenuItem.ToolTipText = canTranslate ? string.Empty : TranslationUnavailableMessage;

        RefreshDictationModeUi();
    }

    /// <summary>
    /// Builds up to three lines: the product name with the mode, plus an offline marker; in free
    /// mode the phrases left out of the daily limit; then either the update notice or the shortcut
    /// hint. A paying user with no update gets two lines.
    /// </summary>
    private string BuildTrayTooltip()
    {
        var mode = "SayPlus · " + DictationModes.CurrentDisplayName + (_cloudUnavailable ? " · без сети" : string.Empty);
        var hint = RecordShortcut.GetTrayHint(_appSettings.Shortcut);

        var lines = new List<string> { mode };
        if (_subscriptionService is not null && _subscriptionService.IsFreeMode())
        {
            lines.Add(
                $"Бесплатный режим: осталось {_subscriptionService.FreeRemaining} " +
                $"из {FreeDailyQuotaService.DailyLimit} фраз на сегодня");
        }

        lines.Add(_updateAvailable ? "Доступно обновление" : hint);
        var tooltip = string.Join("\n", lines);
        // NotifyIcon.Text on .NET Framework throws when given more than 63 characters, so the joined
        // tooltip is cut at that length. For example, a 70-character tooltip becomes its first 63 characters,
        // which can split the last line.
        return tooltip.Length <= 63 ? tooltip : tooltip[..63];
    }

    /// <summary>
    /// Without an installed model the window shows setup mode and no mode or percent; otherwise it
    /// shows the session mode and the cached remaining percent.
    /// </summary>
    private void ApplySessionToListeningForm()
    {
        if (!_modelService.IsInstalled)
        {
            _listeningForm?.SetSetupRequiredMode();
            return;
        }

        _listeningForm?.SetDictationMode(DictationModes.Current);
        _listeningForm?.SetRemainingPercent(_subscriptionService.LoadCache().RemainingPercent);
    }

    protected override void SetVisibleCore(bool value)
    {
        // The form is never shown, so its handle is created here. Without a handle, InvokeRequired
        // would report false and BeginInvoke would fail for calls coming back from background
        // work.
        if (!IsHandleCreated)
        {
            CreateHandle();
        }

        // Mono's WinForms ticks no Timer until the main form has loaded, which its
        // OnCreateControl marks; this form is never shown, so it is called here, once. The handle
        // may already exist by then, as when the first start's onboarding dialog was owned by it.
        if (!_createControlCalled)
        {
            _createControlCalled = true;
            OnCreateControl();
        }

        // The form only becomes visible when exit is under way and visibility is asked for; any
        // other show request is passed on as a hide, keeping the form out of sight while the tray
        // icon stays.
        base.SetVisibleCore(_isExiting && value);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            // Read when the window handle is created. SetVisibleCore forces that early, so the
            // extra style bit is set on the handle that exists for the whole run before exit.
            var cp = base.CreateParams;
            if (!_isExiting)
            {
                cp.ExStyle |= 0x80;
            }

            return cp;
        }
    }

    private void OnIndicatorMicClicked()
    {
        _ = OnIndicatorMicClickedCoreAsync();
    }

    /// <summary>
    /// Shares the activation flag with the hotkey path, so a click during a running hotkey gate
    /// check, or the other way round, is dropped. The gate check may show dialogs, and recording
    /// then starts on the UI thread.
    /// </summary>
    private async Task OnIndicatorMicClickedCoreAsync()
    {
        if (Interlocked.CompareExchange(ref _hotkeyActivationInProgress, 1, 0) != 0)
        {
            return;
        }

        try
        {
            _diagnostics.BeginAttempt(DateTime.Now);
            _diagnostics.Line("нажал микрофон");

            if (await TryBlockDictationStartAsync())
            {
                _diagnostics.EndAttempt();
                return;
            }

            RunOnUiThread(StartDictationRecordingFromIndicator);
        }
        finally
        {
            Interlocked.Exchange(ref _hotkeyActivationInProgress, 0);
        }
    }

    /// <summary>
    /// Same start sequence as StartDictationRecording, but it marks the session as an indicator
    /// session, places the listening window above the pill and starts the silence watch that ends
    /// the session without a key release.
    /// </summary>
    private void StartDictationRecordingFromIndicator()
    {
        _sessionMode = DictationModes.Current;
        _dictationFromIndicator = true;
        _targetWindow = FocusHelper.GetForegroundWindow();
        _targetInputHwnd = FocusHelper.GetInputTarget(_targetWindow);
        BeginDictationContextCapture();
        _diagnostics.Line("режим: " + DictationModes.GetName(_sessionMode));
        _diagnostics.Line("цель: " + DiagnosticTargetInfo.Describe(_targetWindow));

        ShowListeningFormFromIndicator();
        ApplySessionToListeningForm();

        // Without a model the window stays in setup mode and no audio is captured; the attempt
        // stays open until the window is dismissed.
        if (!_modelService.IsInstalled)
        {
            _listeningForm?.SetSetupRequiredMode();
            _diagnostics.Line("модель не установлена");
            return;
        }

        _listeningForm?.SetListeningMode();
        if (_appSettings.MuteAudioWhileRecording)
        {
            _systemAudioMute.Mute();
        }

        _recordingService.StartRecording();
        LogRecordingStart();
        StartIndicatorSilenceWatch();
    }

    /// <summary>
    /// Resets the silence clock and reuses a single timer. Removing the handler before adding it
    /// keeps one subscription even when the watch starts many times.
    /// </summary>
    private void StartIndicatorSilenceWatch()
    {
        _indicatorHadSpeech = false;
        _indicatorRecordingStartedUtc = DateTime.UtcNow;
        _indicatorLastSpeechUtc = _indicatorRecordingStartedUtc;

        _indicatorSilenceTimer ??= new System.Windows.Forms.Timer
        {
            Interval = IndicatorSilencePollMs
        };

        _indicatorSilenceTimer.Tick -= OnIndicatorSilenceTimerTick;
        _indicatorSilenceTimer.Tick += OnIndicatorSilenceTimerTick;
        _indicatorSilenceTimer.Start();
    }

    private void StopIndicatorSilenceWatch()
    {
        _indicatorSilenceTimer?.Stop();
    }

    /// <summary>
    /// Level bars are forwarded to the window in every session, but speech is only tracked for an
    /// indicator session that is recording. For example, levels 0.02, 0.30 and 0.10 give a peak of
    /// 0.30, which counts as speech if it is at least SpeechDetectionThreshold.
    /// </summary>
    private void OnRecordingBarLevelsChanged(float[] levels)
    {
        _listeningForm?.SetBarLevels(levels);
        if (!_dictationFromIndicator || !_recordingService.IsRecording)
        {
            return;
        }

        var peak = 0f;
        foreach (var level in levels)
        {
            peak = Math.Max(peak, level);
        }

        if (peak < RecordingService.SpeechDetectionThreshold)
        {
            return;
        }

        _indicatorHadSpeech = true;
        _indicatorLastSpeechUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Two rules. If no speech has been heard five seconds after the start, the session is dropped
    /// without recognition. Once speech has been heard, five seconds after the last loud level the
    /// recording is finished and recognized; for example, speech last heard at 3.0 s finishes on
    /// the first tick at or after 8.0 s. Ticks during a finish do nothing.
    /// </summary>
    private void OnIndicatorSilenceTimerTick(object? sender, EventArgs e)
    {
        if (!_dictationFromIndicator || !_recordingService.IsRecording)
        {
            StopIndicatorSilenceWatch();
            return;
        }

        if (_dictationFinishInProgress != 0)
        {
            return;
        }

        var now = DateTime.UtcNow;
        if (!_indicatorHadSpeech)
        {
            if ((now - _indicatorRecordingStartedUtc).TotalMilliseconds >= IndicatorSilenceTimeoutMs)
            {
                AbandonIndicatorClickSession();
            }

            return;
        }

        if ((now - _indicatorLastSpeechUtc).TotalMilliseconds >= IndicatorSilenceTimeoutMs)
        {
            _ = FinishDictationRecordingAsync("тишина");
        }
    }

    /// <summary>
    /// Takes the same flag as FinishDictationRecordingAsync, so it cannot race a finish that has
    /// already begun. It stops capture, restores audio and closes the attempt without any
    /// recognition.
    /// </summary>
    private void AbandonIndicatorClickSession()
    {
        if (Interlocked.CompareExchange(ref _dictationFinishInProgress, 1, 0) != 0)
        {
            return;
        }

        try
        {
            StopIndicatorSilenceWatch();
            if (!_dictationFromIndicator || !_recordingService.IsRecording)
            {
                return;
            }

            _diagnostics.Line("тишина 5 сек, речи не было");
            _recordingService.StopRecording();
            _systemAudioMute.Restore();
            if (_diagnostics.HasOpenAttempt)
            {
                _diagnostics.Line("до распознавания не дошли");
                _diagnostics.EndAttempt();
            }

            HideListeningForm();
        }
        finally
        {
            Interlocked.Exchange(ref _dictationFinishInProgress, 0);
        }
    }

    /// <summary>
    /// Handler for the listening window's finish request; it only acts in indicator sessions,
    /// because hotkey sessions end when the key is released.
    /// </summary>
    private void FinishIndicatorDictation()
    {
        if (!_dictationFromIndicator)
        {
            return;
        }

        _ = FinishDictationRecordingAsync("крестик");
    }

    /// <summary>
    /// During the onboarding practice step the press is handled right here, without the start
    /// gates. Recording always runs in Quick mode, and the onboarding form decides whether practice
    /// may begin; the matching release is handled in OnHotkeyDeactivated.
    /// </summary>
    private void OnHotkeyActivated()
    {
        if (_onboardingForm is { IsDisposed: false, IsOnPracticeStep: true })
        {
            _diagnostics.BeginAttempt(DateTime.Now);
            _diagnostics.Line("нажал " + RecordShortcut.GetDisplayName(_appSettings.Shortcut) + " (практика)");
            if (_onboardingForm.TryBeginPracticeRecording())
            {
                ShowListeningForm();
                _listeningForm?.SetDictationMode(DictationModeId.Quick);
                _listeningForm?.SetListeningMode();
                if (_appSettings.MuteAudioWhileRecording)
                {
                    _systemAudioMute.Mute();
                }

                _recordingService.StartRecording();
                LogRecordingStart();
            }
            else
            {
                _diagnostics.Line("практика не началась");
                _diagnostics.EndAttempt();
            }

            return;
        }

        _ = OnHotkeyActivatedCoreAsync();
    }

    /// <summary>
    /// The gate checks may open login or onboarding dialogs and refresh the subscription over the
    /// network, so they run before anything is recorded. The flag drops a second press that comes
    /// in while the first is still being checked.
    /// </summary>
    private async Task OnHotkeyActivatedCoreAsync()
    {
        if (Interlocked.CompareExchange(ref _hotkeyActivationInProgress, 1, 0) != 0)
        {
            return;
        }

        try
        {
            _diagnostics.BeginAttempt(DateTime.Now);
            _diagnostics.Line("нажал " + RecordShortcut.GetDisplayName(_appSettings.Shortcut));

            if (await TryBlockDictationStartAsync())
            {
                _diagnostics.EndAttempt();
                return;
            }

            // A release during the gate checks has already finished this attempt, so nothing is
            // recorded for it; a recording started now would outlive the released key.
            if (!_diagnostics.HasOpenAttempt)
            {
                return;
            }

            RunOnUiThread(() => StartDictationRecording());
        }
        finally
        {
            Interlocked.Exchange(ref _hotkeyActivationInProgress, 0);
        }
    }

    /// <summary>
    /// Starts a hotkey session. keepTarget is true only after a "say again" from the doubt review,
    /// where the foreground window is this app's dialog rather than the real target. Context
    /// capture starts here so it runs while the user speaks.
    /// </summary>
    private void StartDictationRecording(bool keepTarget = false)
    {
        StopIndicatorSilenceWatch();
        _sessionMode = DictationModes.Current;
        _dictationFromIndicator = false;
        if (!keepTarget)
        {
            _targetWindow = FocusHelper.GetForegroundWindow();
            _targetInputHwnd = FocusHelper.GetInputTarget(_targetWindow);
        }

        BeginDictationContextCapture();
        _diagnostics.Line("режим: " + DictationModes.GetName(_sessionMode));
        _diagnostics.Line("цель: " + DiagnosticTargetInfo.Describe(_targetWindow));

        ShowListeningForm();
        ApplySessionToListeningForm();

        if (!_modelService.IsInstalled)
        {
            _listeningForm?.SetSetupRequiredMode();
            _diagnostics.Line("модель не установлена");
            return;
        }

        _listeningForm?.SetListeningMode();
        if (_appSettings.MuteAudioWhileRecording)
        {
            _systemAudioMute.Mute();
        }

        _recordingService.StartRecording();
        LogRecordingStart();
    }

    /// <summary>
    /// Hotkey sessions show the window without taking focus, so the target app keeps its caret; an
    /// open diagnostics window is moved next to it.
    /// </summary>
    private void ShowListeningForm()
    {
        EnsureListeningForm();
        _listeningForm!.SetIndicatorSession(false);
        _listeningForm.ShowInactive();
        _diagnosticsForm?.RepositionNextTo(_listeningForm);
        RefreshDictationIndicator();
    }

    /// <summary>
    /// The window sits above the indicator pill when the pill is visible; otherwise it is shown in
    /// its default place.
    /// </summary>
    private void ShowListeningFormFromIndicator()
    {
        EnsureListeningForm();
        var pill = _dictationIndicator.VisiblePill;
        _listeningForm!.SetIndicatorSession(true);
        if (pill is { IsDisposed: false, Visible: true })
        {
            _listeningForm.ShowInactiveAbove(pill);
        }
        else
        {
            _listeningForm.ShowInactive();
        }

        _diagnosticsForm?.RepositionNextTo(_listeningForm);
        RefreshDictationIndicator();
    }

    /// <summary>
    /// Reuses the live window, or builds a new one when it has been closed or disposed; the finish
    /// handler is added once per instance.
    /// </summary>
    private void EnsureListeningForm()
    {
        if (_listeningForm is { IsDisposed: false })
        {
            return;
        }

        _listeningForm = new ListeningForm();
        _listeningForm.FinishRequested += (_, _) => FinishIndicatorDictation();
    }

    /// <summary>
    /// Ends a recording and takes the audio through recognition, symbol normalization, mode
    /// transform and leading-filler cutting, then hands the result to CompleteDictation on the UI
    /// thread. A second caller while the flag is set returns at once.
    /// </summary>
    private async Task FinishDictationRecordingAsync(string releaseLine)
    {
        if (Interlocked.CompareExchange(ref _dictationFinishInProgress, 1, 0) != 0)
        {
            return;
        }

        try
        {
        StopIndicatorSilenceWatch();
        // It continues when either an attempt is open or capture is running, so a release after a
        // failed start still closes the attempt, and audio with no open diagnostics attempt is
        // still processed.
        var hasAttempt = _diagnostics.HasOpenAttempt;
        if (!hasAttempt && !_recordingService.IsRecording)
        {
            return;
        }

        if (hasAttempt)
        {
            _diagnostics.MarkReleased();
            _diagnostics.Line(releaseLine);
        }
        var wav = _recordingService.StopRecording();
        // System audio is restored right after capture stops, before recognition, so it does not
        // stay muted while the text is processed.
        _systemAudioMute.Restore();
        if (hasAttempt)
        {
            LogRecordingOutcome(wav);
        }

        // A null result or a recording judged silent ends the session before recognition, so no
        // server or model time is spent on it.
        if (wav is null || !_recordingService.LastRecordingHadSpeech)
        {
            if (hasAttempt)
            {
                _diagnostics.Line("до распознавания не дошли");
                _diagnostics.EndAttempt();
            }

            HideListeningForm();
            return;
        }

        // An indicator session keeps the window where it was above the pill; a hotkey session
        // shows it again in its default place. Both switch it to thinking mode.
        if (_dictationFromIndicator)
        {
            EnsureListeningForm();
            ApplySessionToListeningForm();
            _listeningForm?.SetThinkingMode();
        }
        else
        {
            ShowListeningForm();
            ApplySessionToListeningForm();
            _listeningForm?.SetThinkingMode();
        }

        _diagnostics.Line("расшифровываю");

        try
        {
            try
            {
                // The session mode is used, not the current one, because the user may change mode
                // while the audio is processed. cloudFailed tells the transform step to skip the
                // server.
                var (raw, cloudFailed) = await RecognizeSpeechAsync(wav, _sessionMode);
                LogTranscriptionResult(raw);
                // Empty recognized text shows a warning; the return goes through the finally step,
                // which hides the window and closes the attempt.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    notifyIcon.ShowBalloonTip(4000, "SayPlus", "Не удалось распознать речь.", ToolTipIcon.Warning);
                    return;
                }

                var transform = await ResolveTextToInsertAsync(
                    ApplySpokenSymbols(raw),
                    _sessionMode,
                    cloudFailed);
                var dictationResult = ApplyLeadingFillerCut(transform, _sessionMode);
                // CompleteDictation runs synchronously on the UI thread while the finish flag is
                // still 1, which is why it must force any mode change.
                RunOnUiThread(() => CompleteDictation(dictationResult));
                return;
            }
            catch (Exception ex)
            {
                _diagnostics.Line("ошибка распознавания", ex);
                RunOnUiThread(() =>
                {
                    // The inner exception's message is preferred, so wrapped failures show their
                    // underlying cause in the balloon.
                    var message = ex.InnerException?.Message ?? ex.Message;
                    notifyIcon.ShowBalloonTip(8000, "SayPlus", message, ToolTipIcon.Error);
                });
                return;
            }
        }
        finally
        {
            // This runs on every path, including empty text and errors, so the listening form is
            // hidden and the diagnostic attempt closed, unless a "say again" from the doubt review
            // has already started the next recording, which keeps both.
            if (!_recordingService.IsRecording)
            {
                RunOnUiThread(HideListeningForm);
                _diagnostics.EndAttempt();
            }
        }
        }
        finally
        {
            Interlocked.Exchange(ref _dictationFinishInProgress, 0);
        }
    }

    /// <summary>
    /// Callback given to onboarding, and also used after practice, to undo the mute and hide the
    /// listening window.
    /// </summary>
    private void HidePracticeListeningUi()
    {
        _systemAudioMute.Restore();
        HideListeningForm();
    }

    /// <summary>
    /// async void because it is an event callback; exceptions from the practice path are caught
    /// inside. In practice the audio is always recognized by the local model and the text goes to
    /// the onboarding form instead of being pasted, and nothing happens unless a practice recording
    /// is running.
    /// </summary>
    private async void OnHotkeyDeactivated()
    {
        if (_onboardingForm is { IsDisposed: false, IsOnPracticeStep: true } onboarding)
        {
            if (!onboarding.IsPracticeRecording)
            {
                return;
            }

            _diagnostics.MarkReleased();
            _diagnostics.Line("отпустил");
            var wav = _recordingService.StopRecording();
            onboarding.FinishPracticeRecording();
            _systemAudioMute.Restore();
            LogRecordingOutcome(wav);

            if (wav is null || !_recordingService.LastRecordingHadSpeech)
            {
                _diagnostics.Line("до распознавания не дошли");
                _diagnostics.EndAttempt();
                HidePracticeListeningUi();
                return;
            }

            ShowListeningForm();
            _listeningForm?.SetDictationMode(DictationModeId.Quick);
            _listeningForm?.SetThinkingMode();
            onboarding.BeginPracticeTranscribing();
            _diagnostics.Line("расшифровываю");
            try
            {
                var raw = (await _speechService.TranscribeAsync(wav)).Trim();
                LogTranscriptionResult(raw);
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    onboarding.SetPracticeText(raw);
                }
            }
            catch (Exception ex)
            {
                _diagnostics.Line("ошибка распознавания", ex);
            }
            finally
            {
                onboarding.EndPracticeTranscribing();
                HidePracticeListeningUi();
                _diagnostics.EndAttempt();
            }

            return;
        }

        await FinishDictationRecordingAsync("отпустил");
    }

    private void CompleteDictation((string Text, DictationModeId? FallbackMode, TransformFallbackKind? FallbackKind) result)
    {
        // Checked in order: sign-in and language failures stop with a toast; a suspect Literate
        // text is refused; limit fallbacks reset the mode to Quick; cleanup doubts may open a
        // review. Then the text is pasted, remembered for context, counted against the free quota
        // and followed by at most one fallback toast or a reminder.
        var (text, fallbackMode, fallbackKind) = result;
        if (fallbackKind == TransformFallbackKind.NotAuthenticated)
        {
            HideListeningForm();
            ShowTrayToast("Сначала войдите в аккаунт.");
            return;
        }

        if (fallbackKind == TransformFallbackKind.LanguageMismatch)
        {
            HideListeningForm();
            ShowTrayToast(LanguageMismatchToast);
            return;
        }

        // Cleanup output that RussianTextGuard marks as suspect is not pasted; the user is asked
        // to say it again.
        if (_sessionMode == DictationModeId.Literate && RussianTextGuard.IsSuspect(text))
        {
            _diagnostics.Line("вставка отменена: обнаружена нерусская кириллица");
            HideListeningForm();
            ShowTrayToast(LanguageMismatchToast);
            return;
        }

        // FallbackMode is set only by the limit and inactive-subscription fallbacks, and the text
        // from those fallbacks is still pasted below after the switch to Quick.
        if (fallbackMode is not null)
        {
            SetActiveDictationMode(DictationModeId.Quick, force: true);
            _diagnostics.Line("режим сброшен на быстрый: лимит правок");
        }

        // Сомнения показываются только в обычном результате, не при fallback'ах,
        // и только если облако вернуло непустой список.
        if (fallbackKind is null
            && _sessionMode == DictationModeId.Literate
            && _dictationDoubts.Count > 0)
        {
            HideListeningForm();
            _diagnostics.Line($"сомнения: показано окно, мест {_dictationDoubts.Count}");
            // A modal review on the UI thread. Retry starts a new recording for the same target,
            // OK takes ResultText, and any other result drops the text. The doubts are cleared on
            // each of these paths so they cannot reappear for a later dictation.
            using var doubtReview = new DoubtReviewForm(text, _dictationDoubts);
            var doubtResult = doubtReview.ShowDialog();
            if (doubtResult == DialogResult.Retry)
            {
                _dictationDoubts = Array.Empty<CleanupDoubt>();
                _diagnostics.Line("сомнения: человек сказал заново");
                RestartDictationAfterReview();
                return;
            }

            if (doubtResult != DialogResult.OK)
            {
                _dictationDoubts = Array.Empty<CleanupDoubt>();
                _diagnostics.Line("сомнения: вставка отменена пользователем");
                return;
            }

            text = doubtReview.ResultText;
            _diagnostics.Line($"сомнения: выбрано замен {doubtReview.SelectedReplacementCount}");
            _dictationDoubts = Array.Empty<CleanupDoubt>();

            // The replacements the user picked are checked again, because they can bring back text
            // the guard refuses.
            if (RussianTextGuard.IsSuspect(text))
            {
                _diagnostics.Line("вставка после выбора отменена: обнаружена нерусская кириллица");
                ShowTrayToast(LanguageMismatchToast);
                return;
            }
        }

        HideListeningForm();
        // The target is activated again because the listening window or the review dialog may have
        // taken focus; the 60 ms pause gives the switch time before the keys are waited on and the
        // paste runs.
        if (_targetWindow != IntPtr.Zero)
        {
            FocusHelper.TryActivateWindow(_targetWindow);
            Thread.Sleep(60);
        }

        // Waits, bounded by 500, for the record shortcut keys to be released before pasting, so
        // held keys do not mix with the paste keystrokes.
        _hotkeyService.WaitUntilRecordKeysReleased(500);

        // Starts as BlockedByPolicy, so a target the insert check does not allow is reported as
        // blocked, and ShouldShowFallback decides from that whether the text is shown in the
        // fallback window.
        var pasteOutcome = DictationPasteOutcome.BlockedByPolicy;
        var insertVerdict = _insertTarget.Evaluate(_targetWindow);
        _diagnostics.Line("вставка в " + DiagnosticTargetInfo.Describe(
            _targetInputHwnd != IntPtr.Zero ? _targetInputHwnd : _targetWindow) + ": " + DiagnosticTargetInfo.InsertVerdict(insertVerdict));
        if (insertVerdict == DictationInsertVerdict.Allowed)
        {
            pasteOutcome = _typingService.PasteText(text, _targetWindow, _targetInputHwnd, false);
        }

        var showFallback = pasteOutcome.ShouldShowFallback();
        _diagnostics.Line("итог: " + DiagnosticTargetInfo.PasteOutcome(pasteOutcome) + (showFallback ? ", показан fallback" : ""));

        // Only cleanup results that were pasted, confirmed or not, are remembered as earlier
        // phrases for later context capture.
        if (_appSettings.UseAppContext
            && _sessionMode == DictationModeId.Literate
            && pasteOutcome is DictationPasteOutcome.SuccessConfirmed or DictationPasteOutcome.SuccessUnconfirmed)
        {
            _recentDictationBuffer.Add(text);
        }

        // The free quota is counted whatever the paste outcome was; RecordFreePhraseIfNeeded does
        // nothing outside free mode.
        RecordFreePhraseIfNeeded(text);

        if (showFallback)
        {
            _dictationFallback.Show(text);
        }

        if (fallbackKind == TransformFallbackKind.NotAuthenticated)
        {
            return;
        }

        // Each remaining fallback kind gets its own toast and returns, so the trial reminder
        // appears only after a result with no fallback toast.
        if (fallbackKind == TransformFallbackKind.SmartEditLimit)
        {
            ShowTrayToast(
                "Лимит грамотных правок исчерпан, чистка речи выключена. Словарь продолжает работать. Режим переключён на «Быстрый».");
            return;
        }

        if (fallbackKind == TransformFallbackKind.TokenLimit)
        {
            ShowTrayToast(
                "Лимит ИИ исчерпан, чистка речи выключена. Словарь продолжает работать. Режим переключён на «Быстрый».");
            return;
        }

        if (fallbackKind == TransformFallbackKind.SubscriptionInactive)
        {
            ShowTrayToast(
                "Чистка речи недоступна: подписка не активна. Словарь продолжает работать. Режим переключён на «Быстрый».");
            RunOnUiThread(() => OpenPaywallForm(PaywallReason.Manual));
            return;
        }

        if (fallbackKind == TransformFallbackKind.ServerError)
        {
            ShowTrayToast("Чистка не сработала: " + (_lastTransformReason ?? "сервер ответил ошибкой"));
            return;
        }

        if (fallbackKind == TransformFallbackKind.ServerUnavailable)
        {
            ShowTrayToast("Нет связи с сервером: текст распознан без чистки. Словарь продолжает работать.");
            return;
        }

        TryShowTrialReminder();
    }

    /// <summary>
    /// Runs from inside CompleteDictation after a "say again". It refocuses the kept target and
    /// starts recording without reading the foreground window, which at that moment would be the
    /// review dialog's owner.
    /// </summary>
    private void RestartDictationAfterReview()
    {
        HideListeningForm();
        if (_targetWindow != IntPtr.Zero)
        {
            FocusHelper.TryActivateWindow(_targetWindow);
            Thread.Sleep(60);
        }

        StartDictationRecording(keepTarget: true);
    }

    /// <summary>
    /// TryConsumeForText decides whether this text counts as a phrase; only a phrase it accepts
    /// updates the log and tooltip, and the toast fires on the phrase that brings the count to
    /// exactly 0.
    /// </summary>
    private void RecordFreePhraseIfNeeded(string text)
    {
        if (!_subscriptionService.IsFreeMode())
        {
            return;
        }

        if (!_freeQuota.TryConsumeForText(text))
        {
            return;
        }

        _diagnostics.Line($"бесплатные фразы: осталось {_freeQuota.Remaining}");
        notifyIcon.Text = BuildTrayTooltip();

        if (_freeQuota.Remaining == 0)
        {
            ShowTrayToast("Бесплатные фразы на сегодня закончились.");
        }
    }

    /// <summary>
    /// Does nothing until a model is installed; ApplyOnboardingResult calls it again so a model
    /// installed during onboarding is loaded then.
    /// </summary>
    private async Task WarmUpSpeechAsync()
    {
        if (!_modelService.IsInstalled)
        {
            return;
        }

        try
        {
            await _speechService.WarmUpAsync();
        }
        catch (Exception ex)
        {
            notifyIcon.ShowBalloonTip(5000, "SayPlus", "Не удалось загрузить модель распознавания: " + ex.Message, ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// Also ends the indicator-session state, so a later finish request or silence tick ignores the
    /// closed session.
    /// </summary>
    private void HideListeningForm()
    {
        StopIndicatorSilenceWatch();
        _dictationFromIndicator = false;
        _listeningForm?.HideInactive();
        RefreshDictationIndicator();
    }

    /// <summary>
    /// Form normalization runs first and the user dictionary second, so dictionary entries match
    /// the normalized words. The dictionary is loaded from UserWordsService on each call, so edits
    /// take effect on the next dictation.
    /// </summary>
    private string ApplyLocalTerms(string raw)
    {
        var formNormalized = ApplyLocalForm(raw);
        var terms = _userWords.Load();
        if (terms.Count == 0)
        {
            return formNormalized;
        }

        var (result, replacements) = LocalTermReplacer.Replace(formNormalized, terms);
        _diagnostics.Line($"словарь локально: {terms.Count} слов, {replacements.Count} замен");

        if (replacements.Count == 0)
        {
            return formNormalized;
        }

        foreach (var replacement in replacements)
        {
            _diagnostics.Line("  " + replacement.From + " -> " + replacement.To);
        }

        return result;
    }

    private (string Text, DictationModeId? FallbackMode, TransformFallbackKind? FallbackKind) ApplyLeadingFillerCut(
        (string Text, DictationModeId? FallbackMode, TransformFallbackKind? FallbackKind) result,
        DictationModeId mode)
    {
        // Leading filler is cut only from untranslated text, and only when there is any text.
        if (DictationModes.ToTransformArgs(mode).Translation != TranslationTargetId.None
            || string.IsNullOrWhiteSpace(result.Text))
        {
            return result;
        }

        // Only the text is replaced; the fallback fields of the incoming result are passed through
        // unchanged.
        var (text, cuts) = LeadingFillerCutter.Apply(result.Text);
        if (cuts.Count == 0)
        {
            return result;
        }

        _diagnostics.Line($"отсечка подводки: {cuts.Count} кусков");
        foreach (var cut in cuts)
        {
            _diagnostics.Line("  " + cut);
        }

        return (text, result.FallbackMode, result.FallbackKind);
    }

    // Локальная нормализация знаков применяется до облака в любом режиме,
    // в том числе при недоступном сервере.
    private string ApplySpokenSymbols(string raw)
    {
        // When nothing was replaced the original string is returned as it is, and nothing is
        // logged.
        var (result, replacements) = SpokenSymbolNormalizer.Apply(raw);
        if (replacements.Count == 0)
        {
            return raw;
        }

        _diagnostics.Line($"знаки до облака: {replacements.Count} замен");
        foreach (var replacement in replacements)
        {
            _diagnostics.Line("  " + replacement.From + " -> " + replacement.To);
        }

        return result;
    }

    /// <summary>
    /// Normalization is skipped for text the guard marks as suspect or that is not mostly Russian,
    /// so foreign text is never rewritten by the Russian rules.
    /// </summary>
    private string ApplyLocalForm(string raw)
    {
        if (RussianTextGuard.IsSuspect(raw) || !CleanupFidelityGuard.IsMostlyRussian(raw))
        {
            return raw;
        }

        var (result, replacements) = TextNormalizer.Apply(raw);
        if (replacements.Count == 0)
        {
            return raw;
        }

        _diagnostics.Line($"форма локально: {replacements.Count} замен");
        foreach (var replacement in replacements)
        {
            _diagnostics.Line("  " + replacement.From + " -> " + replacement.To);
        }

        return result;
    }

    private void BeginDictationContextCapture()
    {
        // Cleared first so a capture left from an earlier session is never used; only Literate
        // sessions with app context on start a new one.
        _dictationContextTask = null;
        if (_sessionMode != DictationModeId.Literate || !_appSettings.UseAppContext)
        {
            return;
        }

        // Чтение контекста в фоне, пока идёт распознавание речи.
        _dictationContextTask = _dictationContextCapture.CaptureAsync(_targetWindow, _targetInputHwnd);
    }

    /// <summary>
    /// Takes the task and clears the field, so a capture is used once. Settings and mode are
    /// checked again because app context may have been switched off while the user spoke. A failed
    /// capture yields null and the cleanup runs without context.
    /// </summary>
    private async Task<DictationContext?> ResolveDictationContextAsync()
    {
        var task = _dictationContextTask;
        _dictationContextTask = null;
        if (task is null || !_appSettings.UseAppContext || _sessionMode != DictationModeId.Literate)
        {
            return null;
        }

        try
        {
            var context = await task;
            if (context is not null)
            {
                _diagnostics.Line(
                    $"контекст: заголовок {context.WindowTitle?.Length ?? 0}, " +
                    $"фраз {context.PreviousPhrases?.Count ?? 0}, " +
                    $"до {context.FieldBefore?.Length ?? 0}, после {context.FieldAfter?.Length ?? 0}");
            }

            return context;
        }
        catch
        {
            _diagnostics.Line("контекст: поле недоступно, продолжаем без него");
            return null;
        }
    }

    private async Task<string> TranscribeLocallyAsync(byte[] wav)
    {
        // Shared by the Quick path and every cloud fallback; the result is trimmed like the cloud
        // text.
        var raw = (await _speechService.TranscribeAsync(wav)).Trim();
        _diagnostics.Line("локально: текст готов");
        return raw;
    }

    /// <summary>
    /// «Быстрый» распознаёт на этом компьютере. «Грамотный» и «Перевод» отдают звук со словарём
    /// серверу; при исчерпанном лимите минут или отказе сервера звук распознаётся здесь же, а без
    /// связи с сервером ещё и ставится CloudFailed, чтобы чистку не пытаться.
    /// </summary>
    private async Task<(string Text, bool CloudFailed)> RecognizeSpeechAsync(byte[] wav, DictationModeId mode)
    {
        if (mode == DictationModeId.Quick)
        {
            return (await TranscribeLocallyAsync(wav), false);
        }

        try
        {
            // The catch clauses are tried in order, so an audio-limit exception is handled by the
            // filtered clause first even if it is also the API exception type. Only exceptions
            // outside that type set the offline marker and return CloudFailed true.
            var text = (await _sayPlusApiClient.TranscribeAsync(wav, _userWords.Load())).Trim();
            _diagnostics.Line("облако: текст готов");
            return (text, false);
        }
        catch (Exception ex) when (_sayPlusApiClient.IsAudioSecondsLimitExceededException(ex))
        {
            _diagnostics.Line("облако: лимит минут распознавания, распознаём локально");
            RunOnUiThread(() => ShowTrayToast(AudioSecondsLimitMessages.Body));
            return (await TranscribeLocallyAsync(wav), false);
        }
        catch (SayPlusApiException ex)
        {
            // A refusal such as an expired sign-in is left to the cleanup step, which signs in
            // again; the sound itself is recognized here.
            _diagnostics.Line("облако: отказ сервера, распознаём локально", ex);
            return (await TranscribeLocallyAsync(wav), false);
        }
        catch (Exception ex)
        {
            _cloudUnavailable = true;
            _diagnostics.Line("облако недоступно, распознаём локально", ex);
            return (await TranscribeLocallyAsync(wav), true);
        }
    }

    private async Task<(string Text, DictationModeId? FallbackMode, TransformFallbackKind? FallbackKind)> ResolveTextToInsertAsync(
        string raw,
        DictationModeId mode,
        bool cloudFailed)
    {
        // Cleared at the start so doubts from an earlier dictation are never shown for this one.
        _dictationDoubts = Array.Empty<CleanupDoubt>();

        // Quick — детерминированные правила локально, серверная обработка не вызывается.
        if (mode == DictationModeId.Quick)
        {
            _diagnostics.Line("быстрый режим: сервер не нужен, работает словарь");
            return (ApplyLocalTerms(raw), null, null);
        }

        // When the cloud could not be reached during recognition, the server is not tried again;
        // the local text with the dictionary is pasted and the chosen mode is kept.
        if (cloudFailed)
        {
            _diagnostics.Line("облако недоступно: вставляем локальный текст, режим сохраняем");
            return (ApplyLocalTerms(raw), null, null);
        }

        // Background callers show login through RunOnUiThread and wait; if the user still has not
        // signed in, an empty NotAuthenticated result makes CompleteDictation show a toast and
        // paste nothing.
        if (!_settings.LoadAuth().IsAuthenticated)
        {
            _diagnostics.Line("сервер: нет авторизации");
            RunOnUiThread(EnsureAuthenticated);
            if (!_settings.LoadAuth().IsAuthenticated)
            {
                return (string.Empty, null, TransformFallbackKind.NotAuthenticated);
            }
        }

        var (cleanupMode, translation) = DictationModes.ToTransformArgs(mode);
        _diagnostics.Line("серверная обработка: " + DictationModes.GetName(mode));
        var terms = _userWords.Load();
        _diagnostics.Line($"словарь: {terms.Count} слов отдан серверу");
        // Without translation the dictionary and form rules are applied locally before sending,
        // and context is fetched. With translation the raw text is sent and no context is used.
        var prepared = translation == TranslationTargetId.None ? ApplyLocalTerms(raw) : raw;
        var context = translation == TranslationTargetId.None
            ? await ResolveDictationContextAsync()
            : null;
        // At most two tries. The second is reached only after an unauthorized response on the
        // first try and a successful new sign-in; any other failure returns at once.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var (text, remainingPercent, contextCandidate, doubts) = await _sayPlusApiClient.TransformAsync(
                    prepared,
                    cleanupMode,
                    translation,
                    terms,
                    context: context);
                if (contextCandidate is not null)
                {
                    _diagnostics.Line("контекстный кандидат: " + contextCandidate);
                }

                // The remaining percent from each successful response updates both the cache and
                // the open listening window.
                _subscriptionService.UpdateRemainingPercent(remainingPercent);
                RunOnUiThread(() => _listeningForm?.SetRemainingPercent(remainingPercent));
                // Only for untranslated results. If the sent text was fine but the answer is
                // suspect, the local text is used; if both are suspect, nothing is pasted.
                if (translation == TranslationTargetId.None && RussianTextGuard.IsSuspect(text))
                {
                    if (!RussianTextGuard.IsSuspect(prepared))
                    {
                        _diagnostics.Line("после чистки: нерусский ответ отклонён, возвращаем исходник");
                        return (ApplyLocalTerms(raw), null, null);
                    }

                    _diagnostics.Line("после чистки: нерусские исходник и ответ, вставка отменена");
                    return (string.Empty, null, TransformFallbackKind.LanguageMismatch);
                }

                // Сомнения сохраняются только после успешного ответа сервера.
                _dictationDoubts = doubts;
                if (doubts.Count > 0)
                {
                    _diagnostics.Line($"сервер: сомнительных мест {doubts.Count}");
                }

                _diagnostics.Line($"сервер: ок, {text.Length} символов");
                _cloudUnavailable = false;
                _lastTransformReason = null;
                return (text, null, null);
            }
            catch (Exception ex)
            {
                // An unauthorized error on the first try opens login and retries. An unauthorized
                // error on the second try falls through to the generic server-error handling
                // below.
                if (attempt == 0 && _sayPlusApiClient.IsUnauthorizedException(ex))
                {
                    _diagnostics.Line("сервер: нет авторизации, повторный вход");
                    RunOnUiThread(EnsureAuthenticated);
                    if (!_settings.LoadAuth().IsAuthenticated)
                    {
                        return (string.Empty, null, TransformFallbackKind.NotAuthenticated);
                    }

                    continue;
                }

                if (_sayPlusApiClient.IsLanguageMismatchException(ex))
                {
                    _diagnostics.Line("сервер: не удалось восстановить русский текст, вставка отменена");
                    return (string.Empty, null, TransformFallbackKind.LanguageMismatch);
                }

                // The limit and inactive-subscription cases mark the quota as 0 and return the
                // local text with the session mode as FallbackMode, which makes CompleteDictation
                // switch to Quick.
                if (_sayPlusApiClient.IsSmartEditLimitExceededException(ex))
                {
                    _subscriptionService.UpdateRemainingPercent(0);
                    RunOnUiThread(() => _listeningForm?.SetRemainingPercent(0));
                    _diagnostics.Line(
                        "сервер: " + DiagnosticTargetInfo.TransformFallback(TransformFallbackKind.SmartEditLimit) + ", вставляем сырой текст");
                    return (ApplyLocalTerms(raw), mode, TransformFallbackKind.SmartEditLimit);
                }

                if (_sayPlusApiClient.IsTokenLimitExceededException(ex))
                {
                    _subscriptionService.UpdateRemainingPercent(0);
                    RunOnUiThread(() => _listeningForm?.SetRemainingPercent(0));
                    _diagnostics.Line("сервер: " + DiagnosticTargetInfo.TransformFallback(TransformFallbackKind.TokenLimit) + ", вставляем сырой текст");
                    return (ApplyLocalTerms(raw), mode, TransformFallbackKind.TokenLimit);
                }

                if (_sayPlusApiClient.IsSubscriptionInactiveException(ex))
                {
                    _subscriptionService.UpdateRemainingPercent(0);
                    RunOnUiThread(() => _listeningForm?.SetRemainingPercent(0));
                    _diagnostics.Line("сервер: " + DiagnosticTargetInfo.TransformFallback(TransformFallbackKind.SubscriptionInactive));
                    return (ApplyLocalTerms(raw), mode, TransformFallbackKind.SubscriptionInactive);
                }

                // Any other failure keeps a short reason and writes the full type and message to
                // the log file. The API exception type counts as a server error, and everything
                // else counts as a network loss that sets the offline marker.
                _lastTransformReason = DescribeTransformFailure(ex);
                DiagnosticLogFile.Append(
                    "чистка не удалась: " + ex.GetType().Name + ": " + ex.Message);
                if (ex is SayPlusApiException)
                {
                    _diagnostics.Line("сервер: " + DiagnosticTargetInfo.TransformFallback(TransformFallbackKind.ServerError) + ", вставляем сырой текст");
                    _diagnostics.Line("ответ сервера с ошибкой", ex);
                    return (ApplyLocalTerms(raw), null, TransformFallbackKind.ServerError);
                }

                _cloudUnavailable = true;
                _diagnostics.Line("сервер: " + DiagnosticTargetInfo.TransformFallback(TransformFallbackKind.ServerUnavailable) + ", вставляем сырой текст");
                _diagnostics.Line("ошибка сети", ex);
                return (ApplyLocalTerms(raw), null, TransformFallbackKind.ServerUnavailable);
            }
        }

        _cloudUnavailable = true;
        return (ApplyLocalTerms(raw), null, TransformFallbackKind.ServerUnavailable);
    }

    /// <summary>
    /// Line breaks become spaces so the reason fits in one toast line; a 150-character message
    /// becomes its first 120 characters plus an ellipsis, 121 characters in all.
    /// </summary>
    private static string DescribeTransformFailure(Exception ex)
    {
        var message = ex.Message.Replace("\r", " ").Replace("\n", " ").Trim();
        return message.Length > 120
            ? message[..120] + "…"
            : message;
    }

    private void LogRecordingStart()
    {
        // A start error is logged instead of the device, because no capture began.
        if (_recordingService.LastStartError is not null)
        {
            _diagnostics.Line("запись не началась: " + _recordingService.LastStartError);
            return;
        }

        var device = string.IsNullOrWhiteSpace(_recordingService.LastCaptureDeviceName)
            ? "неизвестно"
            : _recordingService.LastCaptureDeviceName;
        _diagnostics.Line("запись началась, устройство: " + device);
    }

    private void LogRecordingOutcome(byte[]? wav)
    {
        var bytes = _recordingService.LastBytesRecorded;
        var peak = _recordingService.LastPeakLevel;
        // Length is worked out from byte count at 32000 bytes per second: 64000 bytes give 64000 ×
        // 1000 / 32000 = 2000 ms, and zero or negative counts give 0.
        var ms = bytes <= 0 ? 0L : bytes * 1000L / 32000L;
        _diagnostics.Line($"запись: {bytes} байт PCM, {ms} мс, пик {peak.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
        // One line per stop reason explains why the audio was or was not passed on; only Ok also
        // logs the WAV size.
        switch (_recordingService.LastStopReason)
        {
            case RecordingStopReason.TooShort:
                _diagnostics.Line($"отсев: короче {RecordingService.MinimumRecordingBytes} байт (~200 мс)");
                break;
            case RecordingStopReason.NoSpeech:
                _diagnostics.Line("отсев: пик " + peak.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) +
                                   " ниже порога " + RecordingService.SpeechDetectionThreshold.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                break;
            case RecordingStopReason.NotStarted:
                _diagnostics.Line("отсев: записи не было");
                break;
            case RecordingStopReason.Failed:
                _diagnostics.Line("отсев: ошибка записи: " + (_recordingService.LastStartError ?? "неизвестно"));
                break;
            case RecordingStopReason.Ok:
                _diagnostics.Line("речь: да");
                if (wav is not null)
                {
                    _diagnostics.Line($"WAV {wav.Length} байт");
                }
                break;
        }
    }

    private void LogTranscriptionResult(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            _diagnostics.Line("текст пустой");
            return;
        }

        _diagnostics.Line($"текст: \"{raw}\" ({raw.Length} символов)");
    }

    /// <summary>
    /// The item has CheckOnClick set, so its Checked state has already flipped when this runs, and
    /// the new state tells whether to open or close the window.
    /// </summary>
    private void DiagnosticsMenuItem_Click(object? sender, EventArgs e)
    {
        if (diagnosticsMenuItem.Checked)
        {
            ShowDiagnosticsWindow();
        }
        else
        {
            CloseDiagnosticsWindow();
        }
    }

    private void ShowDiagnosticsWindow()
    {
        if (_diagnosticsForm is { IsDisposed: false })
        {
            _diagnosticsForm.Show();
            _diagnosticsForm.BringToFront();
            _diagnosticsForm.Activate();
            diagnosticsMenuItem.Checked = true;
            return;
        }

        // The log callback checks the window is still alive, because it may fire after the window
        // closes; closing the window stops logging and unchecks the menu item.
        _diagnosticsForm = new DiagnosticsForm();
        _diagnosticsForm.FormClosed += (_, _) =>
        {
            _diagnostics.Stop();
            _diagnosticsForm = null;
            diagnosticsMenuItem.Checked = false;
        };

        // Logging starts with a snapshot of the machine, the shortcut and the mode, followed by
        // the lines of later attempts.
        var snapshot = MachineSnapshotCollector.Capture(_modelService, _appSettings.Shortcut, DictationModes.CurrentDisplayName);
        _diagnostics.Start(MachineSnapshotFormatter.Format(snapshot), text =>
        {
            if (_diagnosticsForm is { IsDisposed: false })
            {
                _diagnosticsForm.SetLog(text);
            }
        });

        _diagnosticsForm.Show();
        _diagnosticsForm.RepositionNextTo(_listeningForm);
        diagnosticsMenuItem.Checked = true;
    }

    /// <summary>
    /// Logging stops before the window closes, and the field and menu check are reset even when no
    /// window was open.
    /// </summary>
    private void CloseDiagnosticsWindow()
    {
        _diagnostics.Stop();
        if (_diagnosticsForm is { IsDisposed: false })
        {
            _diagnosticsForm.Close();
        }

        _diagnosticsForm = null;
        diagnosticsMenuItem.Checked = false;
    }

    /// <summary>
    /// One settings window at a time; it receives ApplySettings as its callback, and closing it
    /// clears the field so the next click builds a new window.
    /// </summary>
    private void SettingsMenuItem_Click(object? sender, EventArgs e)
    {
        if (_settingsForm is null || _settingsForm.IsDisposed)
        {
            _settingsForm = new SettingsForm(_modelService, _settings, _appSettings, ApplySettings);
            _settingsForm.FormClosed += (_, _) => _settingsForm = null;
        }

        _settingsForm.Show();
        _settingsForm.WindowState = FormWindowState.Normal;
        _settingsForm.BringToFront();
        _settingsForm.Activate();
    }

    /// <summary>
    /// Same checks as the tray menu: a locked mode shows a toast that opens the paywall instead of
    /// being applied.
    /// </summary>
    private void OnIndicatorModeChosen(DictationModeId mode)
    {
        if (mode == DictationModeId.Translate && !_subscriptionService.CanUseTranslation())
        {
            ShowUnavailableToast(TranslationUnavailableToast);
            return;
        }

        if (mode == DictationModeId.Literate && !_subscriptionService.CanUseLiterate())
        {
            ShowUnavailableToast(CleanupUnavailableToastText);
            return;
        }

        SetActiveDictationMode(mode);
    }

    private void OnIndicatorDictionaryRequested()
    {
        OpenDictionaryForm();
    }

    private void OpenDictionaryForm()
    {
        if (_dictionaryForm is null || _dictionaryForm.IsDisposed)
        {
            _dictionaryForm = new DictionaryForm(_userWords);
            _dictionaryForm.FormClosed += (_, _) => _dictionaryForm = null;
        }

        _dictionaryForm.Show();
        _dictionaryForm.WindowState = FormWindowState.Normal;
        _dictionaryForm.BringToFront();
        _dictionaryForm.Activate();
    }

    private void DictionaryMenuItem_Click(object? sender, EventArgs e)
    {
        OpenDictionaryForm();
    }

    /// <summary>
    /// The account window gets callbacks to open the paywall and to re-apply mode locks on the UI
    /// thread after subscription changes; its data is refreshed each time it is opened.
    /// </summary>
    private void AccountMenuItem_Click(object? sender, EventArgs e)
    {
        if (_accountForm is null || _accountForm.IsDisposed)
        {
            _accountForm = new AccountForm(
                _sayPlusApiClient,
                _subscriptionService,
                _settings,
                Config.ApiSettings.BaseUrl,
                () => OpenPaywallForm(PaywallReason.Manual),
                () => RunOnUiThread(RefreshOptionsAccess));
            _accountForm.FormClosed += (_, _) => _accountForm = null;
        }

        _accountForm.RefreshAccount();
        _accountForm.Show();
        _accountForm.WindowState = FormWindowState.Normal;
        _accountForm.BringToFront();
        _accountForm.Activate();
    }

    private void CheckForUpdatesMenuItem_Click(object? sender, EventArgs e)
    {
        OpenUpdateForm();
    }

    private void HelpMenuItem_Click(object? sender, EventArgs e)
    {
        // A failure to open the help page is reported in a toast instead of escaping the menu
        // handler.
        try
        {
            ShellOpener.Open(Config.WebSettings.HelpUrl);
        }
        catch (Exception ex)
        {
            ShowTrayToast("Не удалось открыть справку: " + ex.Message);
        }
    }

    private void OpenUpdateForm()
    {
        if (_updateForm is null || _updateForm.IsDisposed)
        {
            _updateForm = new UpdateForm();
            _updateForm.FormClosed += (_, _) => _updateForm = null;
        }

        _updateForm.Show();
        _updateForm.WindowState = FormWindowState.Normal;
        _updateForm.BringToFront();
        _updateForm.Activate();
    }

    /// <summary>
    /// One paywall window; if it is already open it is switched to the new reason rather than
    /// rebuilt.
    /// </summary>
    private void OpenPaywallForm(PaywallReason reason = PaywallReason.Manual)
    {
        if (_paywallForm is null || _paywallForm.IsDisposed)
        {
            _paywallForm = new PaywallForm(_subscriptionService, _settings, reason);
            _paywallForm.FormClosed += (_, _) => _paywallForm = null;
        }
        else
        {
            _paywallForm.ApplyScenario(reason);
        }

        _paywallForm.Show();
        _paywallForm.WindowState = FormWindowState.Normal;
        _paywallForm.BringToFront();
        _paywallForm.Activate();
    }

    /// <summary>
    /// Returns true when the start must be dropped. Onboarding is checked first, then sign-in, then
    /// the subscription after a refresh, and each block opens the matching window on the UI thread.
    /// </summary>
    private async Task<bool> TryBlockDictationStartAsync()
    {
        var gateResult = DictationStartGatePolicy.Evaluate(
            _settings.IsOnboardingCompleted(),
            _settings.LoadAuth().IsAuthenticated,
            null);

        if (gateResult.Kind == DictationStartBlockKind.OnboardingRequired)
        {
            _diagnostics.Line("старт отсечён: онбординг");
            RunOnUiThread(() => OpenOnboardingForm(isDebugRun: false));
            return true;
        }

        // A login block lets the user sign in now; the start only continues if the sign-in worked.
        if (gateResult.Kind == DictationStartBlockKind.LoginRequired)
        {
            RunOnUiThread(EnsureAuthenticated);
            if (!_settings.LoadAuth().IsAuthenticated)
            {
                _diagnostics.Line("старт отсечён: вход");
                return true;
            }
        }

        // A refresh that succeeds and allows dictation re-applies the mode locks. A refresh that
        // fails with a block shows a network hint, and the block still applies.
        var checkResult = await _subscriptionService.GetBlockReasonAfterRefreshAsync(_settings.LoadAuth().IsAuthenticated);
        if (checkResult.RefreshAttempted && !checkResult.RefreshFailed && checkResult.BlockReason is null)
        {
            RunOnUiThread(RefreshOptionsAccess);
        }

        if (checkResult.RefreshAttempted && checkResult.RefreshFailed && checkResult.BlockReason is not null)
        {
            RunOnUiThread(() => ShowTrayToast("Не удалось проверить подписку. Проверьте подключение к интернету."));
        }

        // Onboarding and sign-in were checked above, so here only the subscription reason decides,
        // and a blocked start opens the paywall for that reason.
        var subscriptionGateResult = DictationStartGatePolicy.Evaluate(true, true, checkResult.BlockReason);
        if (subscriptionGateResult.Kind == DictationStartBlockKind.SubscriptionBlocked
            && subscriptionGateResult.PaywallReason is { } reason)
        {
            _diagnostics.Line("старт отсечён: пейволл");
            RunOnUiThread(() => OpenPaywallForm(reason));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shows at most one reminder per reason per day unless force is set; the day is marked right
    /// after the toast is queued or shown.
    /// </summary>
    private void TryShowTrialReminder(bool force = false)
    {
        var reminder = _subscriptionService.GetReminderReason();
        if (reminder is null)
        {
            return;
        }

        if (!force && !_subscriptionService.ShouldShowReminderToday(reminder.Value))
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(() =>
            {
                var text = _subscriptionService.GetReminderBalloonText(reminder.Value);
                _trayToast.Show(
                    "SayPlus",
                    text,
                    () => OpenPaywallForm(PaywallReason.Manual),
                    ToastDurations.ReminderMs);
            });
        }
        else
        {
            var text = _subscriptionService.GetReminderBalloonText(reminder.Value);
            _trayToast.Show(
                "SayPlus",
                text,
                () => OpenPaywallForm(PaywallReason.Manual),
                ToastDurations.ReminderMs);
        }

        if (!force)
        {
            _subscriptionService.MarkReminderShownToday(reminder.Value);
        }
    }

    /// <summary>
    /// BeginInvoke defers Shutdown until this menu click has finished; _isExiting is set first so
    /// the close that follows is not turned into a hide.
    /// </summary>
    private void ExitMenuItem_Click(object? sender, EventArgs e)
    {
        _isExiting = true;
        notifyIcon.Visible = false;
        BeginInvoke(Shutdown);
    }

    private void Shutdown()
    {
        _recentDictationBuffer.Clear();
        CloseChildForms();
        Close();
    }

    private void CloseChildForms()
    {
        _listeningForm?.Close();
        _diagnosticsForm?.Close();
        _settingsForm?.Close();
        _dictionaryForm?.Close();
        _accountForm?.Close();
        _updateForm?.Close();
        _paywallForm?.Close();
        _onboardingForm?.Close();
    }

    /// <summary>
    /// System and Application.Exit closes always go through, and so does a close after Exit was
    /// chosen from the menu. Any other close, such as a user close, is cancelled and the form is
    /// only hidden. Remembered phrases are cleared on every path that actually exits.
    /// </summary>
    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        var allowClose = e.CloseReason == CloseReason.ApplicationExitCall
                         || e.CloseReason == CloseReason.TaskManagerClosing
                         || e.CloseReason == CloseReason.WindowsShutDown;

        if (allowClose)
        {
            _isExiting = true;
            _recentDictationBuffer.Clear();
            notifyIcon.Visible = false;
            CloseChildForms();
            return;
        }

        if (_isExiting)
        {
            _recentDictationBuffer.Clear();
            notifyIcon.Visible = false;
            return;
        }

        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Disposes the container, which owns the tray icon and context menu created in
    /// InitializeComponent.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the tray menu and icon. Each mode item carries its DictationModeId in Tag for
    /// DictationModeMenuItem_Click, the diagnostics item toggles with CheckOnClick, and the form
    /// starts minimized and out of the taskbar.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        trayContextMenu = new ContextMenuStrip(components);
        quickMenuItem = new ToolStripMenuItem();
        literateMenuItem = new ToolStripMenuItem();
        translateMenuItem = new ToolStripMenuItem();
        settingsMenuSeparator = new ToolStripSeparator();
        settingsMenuItem = new ToolStripMenuItem();
        accountMenuItem = new ToolStripMenuItem();
        dictionaryMenuItem = new ToolStripMenuItem();
        diagnosticsMenuItem = new ToolStripMenuItem();
        trayMenuSeparator = new ToolStripSeparator();
        checkForUpdatesMenuItem = new ToolStripMenuItem();
        helpMenuItem = new ToolStripMenuItem();
        exitMenuSeparator = new ToolStripSeparator();
        exitMenuItem = new ToolStripMenuItem();
        notifyIcon = new NotifyIcon(components);
        trayContextMenu.SuspendLayout();
        SuspendLayout();
        //
        // trayContextMenu
        //
        trayContextMenu.Items.AddRange(new ToolStripItem[]
        {
            quickMenuItem,
            literateMenuItem,
            translateMenuItem,
            settingsMenuSeparator,
            settingsMenuItem,
            accountMenuItem,
            dictionaryMenuItem,
            trayMenuSeparator,
            checkForUpdatesMenuItem,
            diagnosticsMenuItem,
            helpMenuItem,
            exitMenuSeparator,
            exitMenuItem
        });
        trayContextMenu.Name = "trayContextMenu";
        trayContextMenu.ShowItemToolTips = true;
        trayContextMenu.Size = new Size(180, 192);
        //
        // quickMenuItem
        //
        quickMenuItem.Name = "quickMenuItem";
        quickMenuItem.Size = new Size(159, 22);
        quickMenuItem.Tag = DictationModeId.Quick;
        quickMenuItem.Text = "Быстрый";
        quickMenuItem.Click += DictationModeMenuItem_Click;
        //
        // literateMenuItem
        //
        literateMenuItem.Name = "literateMenuItem";
        literateMenuItem.Size = new Size(159, 22);
        literateMenuItem.Tag = DictationModeId.Literate;
        literateMenuItem.Text = "Грамотный";
        literateMenuItem.Click += DictationModeMenuItem_Click;
        //
        // translateMenuItem
        //
        translateMenuItem.Name = "translateMenuItem";
        translateMenuItem.Size = new Size(159, 22);
        translateMenuItem.Tag = DictationModeId.Translate;
        translateMenuItem.Text = "Перевод";
        translateMenuItem.Click += DictationModeMenuItem_Click;
        //
        // settingsMenuSeparator
        //
        settingsMenuSeparator.Name = "settingsMenuSeparator";
        settingsMenuSeparator.Size = new Size(156, 6);
        //
        // settingsMenuItem
        //
        settingsMenuItem.Name = "settingsMenuItem";
        settingsMenuItem.Size = new Size(159, 22);
        settingsMenuItem.Text = "Настройки…";
        settingsMenuItem.Click += SettingsMenuItem_Click;
        //
        // accountMenuItem
        //
        accountMenuItem.Name = "accountMenuItem";
        accountMenuItem.Size = new Size(159, 22);
        accountMenuItem.Text = "Аккаунт…";
        accountMenuItem.Click += AccountMenuItem_Click;
        //
        // dictionaryMenuItem
        //
        dictionaryMenuItem.Name = "dictionaryMenuItem";
        dictionaryMenuItem.Size = new Size(159, 22);
        dictionaryMenuItem.Text = "Словарь…";
        dictionaryMenuItem.Click += DictionaryMenuItem_Click;
        //
        // trayMenuSeparator
        //
        trayMenuSeparator.Name = "trayMenuSeparator";
        trayMenuSeparator.Size = new Size(176, 6);
        //
        // checkForUpdatesMenuItem
        //
        checkForUpdatesMenuItem.Name = "checkForUpdatesMenuItem";
        checkForUpdatesMenuItem.Size = new Size(179, 22);
        checkForUpdatesMenuItem.Text = "Проверить обновления…";
        checkForUpdatesMenuItem.Click += CheckForUpdatesMenuItem_Click;
        //
        // diagnosticsMenuItem
        //
        diagnosticsMenuItem.Name = "diagnosticsMenuItem";
        diagnosticsMenuItem.Size = new Size(159, 22);
        diagnosticsMenuItem.Text = "Диагностика";
        diagnosticsMenuItem.CheckOnClick = true;
        diagnosticsMenuItem.Click += DiagnosticsMenuItem_Click;
        //
        // helpMenuItem
        //
        helpMenuItem.Name = "helpMenuItem";
        helpMenuItem.Size = new Size(179, 22);
        helpMenuItem.Text = "Справка";
        helpMenuItem.Click += HelpMenuItem_Click;
        //
        // exitMenuSeparator
        //
        exitMenuSeparator.Name = "exitMenuSeparator";
        exitMenuSeparator.Size = new Size(176, 6);
        //
        // exitMenuItem
        //
        exitMenuItem.Name = "exitMenuItem";
        exitMenuItem.Size = new Size(179, 22);
        exitMenuItem.Text = "Выход";
        exitMenuItem.Click += ExitMenuItem_Click;
        //
        // notifyIcon
        //
        notifyIcon.ContextMenuStrip = trayContextMenu;
        notifyIcon.Text = "SayPlus";
        notifyIcon.Visible = true;
        //
        // MainForm
        //
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Name = "MainForm";
        ShowInTaskbar = false;
        Text = "SayPlus";
        WindowState = FormWindowState.Minimized;
        FormClosing += MainForm_FormClosing;
        trayContextMenu.ResumeLayout(false);
        ResumeLayout(false);
    }
}
