using System.Runtime.InteropServices;
using System.Text;

namespace Desktop.Helpers;

/// <summary>Имя оконного класса (user32); null, если его не прочитать.</summary>
internal static class NativeWindowClassHelper
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetClassNameW")]
    private static extern int NativeGetClassName(nint hwnd, StringBuilder className, int maxCount);

    public static string? GetClassName(nint hwnd)
    {
        if (hwnd == 0)
            return null;

        try
        {
            var builder = new StringBuilder(256);
            var length = NativeGetClassName(hwnd, builder, builder.Capacity);
            return length > 0 ? builder.ToString() : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
