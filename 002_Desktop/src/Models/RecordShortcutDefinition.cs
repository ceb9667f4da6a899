namespace Desktop.Models;

/// <summary>
/// Клавиши сочетания записи: какой Ctrl, нужны ли Win или пробел, и коды клавиш, которые
/// сочетание занимает (их отпускания ждут перед вставкой).
/// </summary>
public sealed record RecordShortcutDefinition(
    CtrlSide CtrlSide,
    bool RequiresWin,
    bool RequiresSpace,
    bool AllowWinKeysAsTrigger,
    int[] ReservedVks)
{
    private const int VkLControl = 0xA2;
    private const int VkRControl = 0xA3;
    private const int VkLWin = 0x5B;
    private const int VkRWin = 0x5C;
    private const int VkSpace = 0x20;

    /// <summary>
    /// Зажато ли сочетание при таком состоянии клавиш. Зажатый Win, который сочетанию не нужен,
    /// его не пускает: Win+Ctrl+… — системные сочетания.
    /// </summary>
    public bool IsHeld(Func<int, bool> isDown)
    {
        var ctrl = CtrlSide switch
        {
            CtrlSide.Left => isDown(VkLControl),
            CtrlSide.Right => isDown(VkRControl),
            _ => isDown(VkLControl) || isDown(VkRControl)
        };
        var win = isDown(VkLWin) || isDown(VkRWin);
        if (!ctrl || (RequiresSpace && !isDown(VkSpace)))
        {
            return false;
        }

        return RequiresWin ? win : !win || AllowWinKeysAsTrigger;
    }
}
