using System.Runtime.InteropServices;

namespace Desktop.Services;

/// <summary>Состояние клавиш-модификаторов (user32); без user32 ничего не нажато и не отпускается.</summary>
internal static class KeyboardInputHelper
{
    private const ushort VkLWin = 0x5B;
    private const ushort VkRWin = 0x5C;

    /// <summary>Left and right Shift, Ctrl, Alt and Win.</summary>
    private static readonly ushort[] Modifiers = [0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, VkLWin, VkRWin];

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    /// <summary>Отпускает физически зажатые модификаторы, чтобы они не смешались со вставкой.</summary>
    public static void ReleaseAllModifiers()
    {
        try
        {
            var held = Modifiers.Where(IsDown).ToArray();
            if (held.Length > 0)
                NativeInputHelper.SendKeys(held.Select(key => (key, true, key is VkLWin or VkRWin)).ToArray());
        }
        catch (Exception ex) when (FocusHelper.IsNativeMissing(ex) || ex is System.ComponentModel.Win32Exception)
        {
        }
    }

    public static bool IsWindowsKeyDown()
    {
        try
        {
            return IsDown(VkLWin) || IsDown(VkRWin);
        }
        catch (Exception ex) when (FocusHelper.IsNativeMissing(ex))
        {
            return false;
        }
    }

    private static bool IsDown(ushort virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
}
