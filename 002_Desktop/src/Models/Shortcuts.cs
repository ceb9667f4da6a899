namespace Desktop.Models;

/// <summary>Сочетания клавиш записи диктовки.</summary>
public enum RecordShortcutId
{
    CtrlWin,
    CtrlSpace,
    RightCtrl,
}

public enum CtrlSide
{
    Any,
    Left,
    Right,
}

/// <summary>None — сочетание выключено.</summary>
public enum ModeSwitchShortcutId
{
    /// <summary>
    /// None is value 0, so the default leaves mode switching off.
    /// </summary>
    None,
    CtrlAltM,
}
