using Desktop.Helpers;

namespace Desktop.Models;

/// <summary>Настройки пользователя, которые хранит SettingsService.</summary>
public sealed record AppSettings(
    DictationModeId DictationMode,
    bool StartWithWindows,
    bool MuteAudioWhileRecording,
    RecordShortcutId Shortcut,
    ModeSwitchShortcutId ModeSwitch,
    bool ShowDictationIndicator,
    bool UseAppContext)
{
    /// <summary>
    /// A first start: Quick mode, Ctrl+Win to record, the indicator shown and the app context
    /// used; no autostart, no muting and no mode-switch hotkey until the user chooses them.
    /// </summary>
    public static AppSettings Default { get; } = new(
        DictationModeId.Quick,
        StartWithWindows: false,
        MuteAudioWhileRecording: false,
        RecordShortcutId.CtrlWin,
        ModeSwitchShortcutId.None,
        ShowDictationIndicator: true,
        UseAppContext: true);
}
