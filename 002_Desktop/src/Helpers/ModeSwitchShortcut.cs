using Desktop.Models;

namespace Desktop.Helpers;

/// <summary>
/// Сочетания переключения режима диктовки; порядок All — порядок в настройках.
/// </summary>
public static class ModeSwitchShortcut
{
    public static IEnumerable<ModeSwitchShortcutId> All { get; } =
    [
        ModeSwitchShortcutId.None,
        ModeSwitchShortcutId.CtrlAltM
    ];

    public static string GetDisplayName(ModeSwitchShortcutId id) => id switch
    {
        ModeSwitchShortcutId.None => "Выключено",
        ModeSwitchShortcutId.CtrlAltM => "Ctrl+Alt+M",
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, null)
    };
}
