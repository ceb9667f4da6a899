/*
 * Settings dialog. The constructor fills both shortcut combo boxes and copies the given
 * AppSettings into the controls. It then subscribes to the model service's progress and state
 * events. Save builds a new AppSettings from the controls, persists it, hands it to the caller's
 * callback and closes. The speech-model card's download, delete and cancel actions go to the model
 * service, and its progress updates are throttled. The handlers are kept in fields so Dispose can
 * detach the same delegate instances.
 */
using Desktop.Controls;
using Desktop.Helpers;
using Desktop.Models;
using Desktop.Services;

namespace Desktop.Forms;

/// <summary>
/// Окно настроек SayPlus.
/// </summary>
public partial class SettingsForm : Form
{
    private static readonly Color MutedText = Color.FromArgb(107, 107, 107);
    private static readonly Color DividerColor = Color.FromArgb(235, 233, 228);

    /// <summary>Интервал обновления процента загрузки (анти-дребезг).</summary>
    private const int ProgressUiIntervalMs = 200;

    private readonly ModelService _modelService;
    private readonly SettingsService _settingsService;
    private readonly Action<AppSettings> _onSaved;
    /// <summary>
    /// Stored once so Dispose removes exactly the delegate that was added; a new lambda or
    /// method-group conversion there would not match and would leave the subscription in place.
    /// </summary>
    private readonly EventHandler<ModelProgressEventArgs> _progressChangedHandler;
    private readonly EventHandler _stateChangedHandler;

    /// <summary>
    /// Throttle state for OnProgressChanged. A displayed percent of -1 means nothing has been drawn
    /// yet, so the next event is always shown.
    /// </summary>
    private DateTime _lastProgressUiUpdate = DateTime.MinValue;
    private int _lastDisplayedPercent = -1;

    public SettingsForm(
        ModelService modelService,
        SettingsService settingsService,
        AppSettings current,
        Action<AppSettings> onSaved)
    {
        _modelService = modelService;
        _settingsService = settingsService;
        _onSaved = onSaved;
        _progressChangedHandler = OnProgressChanged;
        _stateChangedHandler = (_, _) => RefreshSpeechUi();

        InitializeComponent();
        versionLabel.Text = "Версия " + Config.AppInfo.Version;
        // The combo boxes must be filled before LoadFromSettings, because selection searches the
        // existing items by Id.
        InitializeRecordShortcutComboBox();
        InitializeModeSwitchShortcutComboBox();
        LoadFromSettings(current);

        // Events are subscribed only after every control exists, so a handler never touches an
        // uncreated control.
        _modelService.ProgressChanged += _progressChangedHandler;
        _modelService.StateChanged += _stateChangedHandler;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaching here keeps the model service from calling into this form's disposed
            // controls after the dialog closes.
            _modelService.ProgressChanged -= _progressChangedHandler;
            _modelService.StateChanged -= _stateChangedHandler;
            components?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void LoadFromSettings(AppSettings settings)
    {
        startWithWindowsCheckBox.Checked = settings.StartWithWindows;
        muteAudioWhileRecordingCheckBox.Checked = settings.MuteAudioWhileRecording;
        showDictationIndicatorCheckBox.Checked = settings.ShowDictationIndicator;
        useAppContextCheckBox.Checked = settings.UseAppContext;
        SelectShortcut(settings.Shortcut);
        SelectModeSwitchShortcut(settings.ModeSwitch);
    }

    private void InitializeRecordShortcutComboBox()
    {
        recordShortcutComboBox.Items.Clear();
        foreach (var id in RecordShortcut.All)
        {
            recordShortcutComboBox.Items.Add(
                new ShortcutComboBoxItem(id, RecordShortcut.GetDisplayName(id)));
        }
    }

    private void InitializeModeSwitchShortcutComboBox()
    {
        modeSwitchShortcutComboBox.Items.Clear();
        foreach (var id in ModeSwitchShortcut.All)
        {
            modeSwitchShortcutComboBox.Items.Add(
                new ModeSwitchComboBoxItem(id, ModeSwitchShortcut.GetDisplayName(id)));
        }
    }

    /// <summary>
    /// Linear search by Id. An id with no matching item falls back to the first entry instead of
    /// leaving the box unselected.
    /// </summary>
    private void SelectShortcut(RecordShortcutId id)
    {
        for (var i = 0; i < recordShortcutComboBox.Items.Count; i++)
        {
            if (recordShortcutComboBox.Items[i] is ShortcutComboBoxItem item && item.Id == id)
            {
                recordShortcutComboBox.SelectedIndex = i;
                return;
            }
        }

        recordShortcutComboBox.SelectedIndex = 0;
    }

    private void SelectModeSwitchShortcut(ModeSwitchShortcutId id)
    {
        for (var i = 0; i < modeSwitchShortcutComboBox.Items.Count; i++)
        {
            if (modeSwitchShortcutComboBox.Items[i] is ModeSwitchComboBoxItem item && item.Id == id)
            {
                modeSwitchShortcutComboBox.SelectedIndex = i;
                return;
            }
        }

        modeSwitchShortcutComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Falls back to CtrlWin when no item is selected.
    /// </summary>
    private RecordShortcutId GetSelectedShortcutId()
    {
        return recordShortcutComboBox.SelectedItem is ShortcutComboBoxItem item
            ? item.Id
            : RecordShortcutId.CtrlWin;
    }

    private ModeSwitchShortcutId GetSelectedModeSwitchShortcutId()
    {
        return modeSwitchShortcutComboBox.SelectedItem is ModeSwitchComboBoxItem item
            ? item.Id
            : ModeSwitchShortcutId.CtrlAltM;
    }

    /// <summary>
    /// Lets outside code sync this checkbox. The IsDisposed check turns a call after the form has
    /// closed into a no-op.
    /// </summary>
    public void SetShowDictationIndicatorChecked(bool value)
    {
        if (IsDisposed) return;
        showDictationIndicatorCheckBox.Checked = value;
    }

    private void SettingsForm_Shown(object? sender, EventArgs e)
    {
        RefreshSpeechUi();
    }

    private void SaveButton_Click(object? sender, EventArgs e)
    {
        // The dictation mode comes from DictationModes.Current, not from a control, so saving
        // keeps whatever mode is active.
        var settings = new AppSettings(
            DictationModes.Current,
            startWithWindowsCheckBox.Checked,
            muteAudioWhileRecordingCheckBox.Checked,
            GetSelectedShortcutId(),
            GetSelectedModeSwitchShortcutId(),
            showDictationIndicatorCheckBox.Checked,
            useAppContextCheckBox.Checked);

        // Persist first, then notify the caller, then close.
        _settingsService.Save(settings);
        _onSaved(settings);
        Close();
    }

    private void CancelButton_Click(object? sender, EventArgs e)
    {
        Close();
    }

    private async void DownloadButton_Click(object? sender, EventArgs e)
    {
        // The card switches to Downloading before the await so the UI responds at once.
        // Cancellation ends silently, any other failure is shown, and finally restores the card to
        // the service's real state.
        speechModelCard.SetState(ModelCardState.Downloading);
        try
        {
            await _modelService.DownloadAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Не удалось загрузить модель." + Environment.NewLine + Environment.NewLine + ex.Message,
                "SayPlus",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            RefreshSpeechUi();
        }
    }

    private async void DeleteButton_Click(object? sender, EventArgs e)
    {
        var result = MessageBox.Show(
            this,
            "Удалить модель GigaAM v3?",
            "SayPlus",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        // Any answer other than Yes leaves the model untouched.
        if (result != DialogResult.Yes)
        {
            return;
        }

        try
        {
            await _modelService.DeleteAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Не удалось удалить модель." + Environment.NewLine + Environment.NewLine + ex.Message,
                "SayPlus",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            RefreshSpeechUi();
        }
    }

    private void CancelDownloadButton_Click(object? sender, EventArgs e)
    {
        _modelService.CancelDownload();
    }

    /// <summary>
    /// Events at 100% or more, and the first event after a reset, are always drawn. Any other event
    /// needs both a new percent and 200 ms since the last draw. Example: 40% drawn at t, 41% at
    /// t+150 ms is dropped, 41% at t+250 ms is drawn.
    /// </summary>
    private void OnProgressChanged(object? sender, ModelProgressEventArgs e)
    {
        var now = DateTime.UtcNow;
        var intervalElapsed = (now - _lastProgressUiUpdate).TotalMilliseconds;
        var isCompletion = e.Percent >= 100;
        var percentChanged = e.Percent != _lastDisplayedPercent;

        if (!isCompletion && _lastDisplayedPercent >= 0)
        {
            if (!percentChanged || intervalElapsed < ProgressUiIntervalMs)
            {
                return;
            }
        }

        _lastProgressUiUpdate = now;
        _lastDisplayedPercent = e.Percent;

        speechModelCard.SetProgress(
            e.Percent,
            $"{FormatMegabytes(e.BytesDownloaded)} / {FormatMegabytes(e.TotalBytes)}");
    }

    private void RefreshSpeechUi()
    {
        // Clearing the throttle state while idle makes the first progress event of the next
        // download draw at once.
        if (!_modelService.IsDownloading)
        {
            _lastDisplayedPercent = -1;
            _lastProgressUiUpdate = DateTime.MinValue;
        }

        // A running download takes priority over the installed or not-installed state.
        if (_modelService.IsDownloading)
        {
            speechModelCard.SetState(ModelCardState.Downloading);
            return;
        }

        speechModelCard.SetState(
            _modelService.IsInstalled ? ModelCardState.Installed : ModelCardState.NotInstalled);
    }

    /// <summary>
    /// Converts with 1024×1024 and rounds with Math.Round's default to-even rule: 2,621,440 bytes
    /// is 2.5 and shows as "2 МБ", and 3,670,016 bytes is 3.5 and shows as "4 МБ".
    /// </summary>
    private static string FormatMegabytes(long bytes)
    {
        var megabytes = bytes / (1024d * 1024d);
        return $"{(int)Math.Round(megabytes)} МБ";
    }
}
