/*
 * Maps each record-shortcut choice to the key rules it requires and to the user-facing text shown
 * for it. GetDefinition returns which Ctrl side counts, whether Win or Space must also be held,
 * and which virtual-key codes the shortcut reserves. The text methods return labels, tray hints
 * and hold hints for the same ids. Every switch covers the three ids in All and throws
 * ArgumentOutOfRangeException for any other value, so adding an id means extending each switch.
 */
using Desktop.Models;

namespace Desktop.Helpers;

public static class RecordShortcut
{
    /// <summary>
    /// These are Windows virtual-key codes for left and right Ctrl, left and right Win, and Space;
    /// each definition lists the ones it reserves in ReservedVks.
    /// </summary>
    private const int VkLControl = 0xA2;
    private const int VkRControl = 0xA3;
    private const int VkLWin = 0x5B;
    private const int VkRWin = 0x5C;
    private const int VkSpace = 0x20;

    public const RecordShortcutId Default = RecordShortcutId.CtrlWin;

    /// <summary>
    /// Holds the same three ids every switch below handles, and Default is one of them.
    /// </summary>
    public static IEnumerable<RecordShortcutId> All { get; } =
    [
        RecordShortcutId.CtrlWin,
        RecordShortcutId.CtrlSpace,
        RecordShortcutId.RightCtrl
    ];

    /// <summary>
    /// RightCtrl uses CtrlSide.Right and reserves only VkRControl, so left Ctrl is not among its
    /// codes. CtrlWin reserves both Ctrl and both Win codes and is the only definition that sets
    /// AllowWinKeysAsTrigger.
    /// </summary>
    public static RecordShortcutDefinition GetDefinition(RecordShortcutId id) => id switch
    {
        RecordShortcutId.CtrlWin => new RecordShortcutDefinition(
            CtrlSide.Any,
            RequiresWin: true,
            RequiresSpace: false,
            AllowWinKeysAsTrigger: true,
            ReservedVks: new[] { VkLControl, VkRControl, VkLWin, VkRWin }),
        RecordShortcutId.CtrlSpace => new RecordShortcutDefinition(
            CtrlSide.Any,
            RequiresWin: false,
            RequiresSpace: true,
            AllowWinKeysAsTrigger: false,
            ReservedVks: new[] { VkLControl, VkRControl, VkSpace }),
        RecordShortcutId.RightCtrl => new RecordShortcutDefinition(
            CtrlSide.Right,
            RequiresWin: false,
            RequiresSpace: false,
            AllowWinKeysAsTrigger: false,
            ReservedVks: new[] { VkRControl }),
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, null)
    };

    public static string GetDisplayName(RecordShortcutId id) => id switch
    {
        RecordShortcutId.CtrlWin => "Ctrl+Win",
        RecordShortcutId.CtrlSpace => "Ctrl+Space",
        RecordShortcutId.RightCtrl => "Правый Ctrl",
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, null)
    };

    public const string MenuText = "Речь";

    public static string GetTrayHint(RecordShortcutId id) => id switch
    {
        RecordShortcutId.CtrlWin => "Ctrl+Win - говорить",
        RecordShortcutId.CtrlSpace => "Ctrl+Space - говорить",
        RecordShortcutId.RightCtrl => "Правый Ctrl - говорить",
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, null)
    };

    public static string GetHoldHint(RecordShortcutId id) => id switch
    {
        RecordShortcutId.CtrlWin => "Зажмите Ctrl+Win и говорите",
        RecordShortcutId.CtrlSpace => "Зажмите Ctrl+Space и говорите",
        RecordShortcutId.RightCtrl => "Зажмите правый Ctrl и говорите",
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, null)
    };

    /// <summary>
    /// For example, CtrlSpace yields "Диктовать Ctrl+Space"; an unknown id throws from
    /// GetDisplayName.
    /// </summary>
    public static string GetIndicatorHint(RecordShortcutId id) => $"Диктовать {GetDisplayName(id)}";
}
