using System.Runtime.InteropServices;
using Desktop.Helpers;

namespace Desktop.Services;

/// <summary>
/// Вставка в классические Win32-поля (Edit, RichEdit) сообщением WM_PASTE и проверка, что текст
/// дошёл: длина поля выросла ровно на вставку вместо выделения.
/// </summary>
internal static class NativeEditPasteHelper
{
    private const uint WmGetTextLength = 0x000E;
    private const uint WmPaste = 0x0302;
    private const uint EmGetSel = 0x00B0;
    private const uint SmtoAbortIfHung = 0x0002;
    private const uint MessageTimeoutMs = 1000;
    private const int ConfirmPolls = 6;
    private const int ConfirmPollMs = 50;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint hwnd, uint message, nint wParam, nint lParam, uint flags, uint timeoutMs, out nint result);

    public static bool IsClassicEdit(nint hwnd)
    {
        var className = NativeWindowClassHelper.GetClassName(hwnd);
        return className is not null
            && (className.Equals("Edit", StringComparison.OrdinalIgnoreCase)
                || className.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>WM_PASTE синхронен: к возврату поле уже вставило буфер.</summary>
    public static bool TryPasteFromClipboard(nint hwnd) => TrySend(hwnd, WmPaste, out _);

    public static bool TryReadSnapshot(nint hwnd, out EditFieldSnapshot snapshot)
    {
        snapshot = default;
        // With null pointers EM_GETSEL packs start and end into the result's low and high words,
        // which also works across processes.
        if (!TrySend(hwnd, WmGetTextLength, out var length) || !TrySend(hwnd, EmGetSel, out var selection))
            return false;

        var packed = (long)selection;
        snapshot = new EditFieldSnapshot((int)length, (int)(packed & 0xFFFF), (int)((packed >> 16) & 0xFFFF));
        return true;
    }

    /// <summary>
    /// Ждёт, пока длина поля станет прежней длиной без выделения плюс вставка. Нажатия клавиш
    /// обрабатываются асинхронно, поэтому поле опрашивается несколько раз.
    /// </summary>
    public static bool TryWaitForInsertConfirmed(nint hwnd, EditFieldSnapshot before, int insertLength, Action<int> sleep)
    {
        var expected = before.TextLength - Math.Abs(before.SelectionEnd - before.SelectionStart) + insertLength;
        for (var poll = 0; poll < ConfirmPolls; poll++)
        {
            if (TryReadSnapshot(hwnd, out var now) && now.TextLength == expected)
                return true;

            sleep(ConfirmPollMs);
        }

        return false;
    }

    private static bool TrySend(nint hwnd, uint message, out nint result)
    {
        result = 0;
        if (hwnd == 0)
            return false;

        try
        {
            return SendMessageTimeout(hwnd, message, 0, 0, SmtoAbortIfHung, MessageTimeoutMs, out result) != 0;
        }
        catch (Exception ex) when (FocusHelper.IsNativeMissing(ex))
        {
            return false;
        }
    }
}
