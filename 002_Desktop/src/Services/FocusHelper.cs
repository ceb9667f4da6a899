using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Desktop.Services;

/// <summary>
/// Окно переднего плана, поле ввода в нём и возврат фокуса (user32). Где user32 нет (Mono),
/// каждый метод отвечает «не могу»: 0, false или null.
/// </summary>
internal static class FocusHelper
{
    private const int SwRestore = 9;

    private static readonly uint OwnProcessId = (uint)Process.GetCurrentProcess().Id;

    [StructLayout(LayoutKind.Sequential)]
    private struct GuiThreadInfo
    {
        public int Size;
        public int Flags;
        public nint Active;
        public nint Focus;
        public nint Capture;
        public nint MenuOwner;
        public nint MoveSize;
        public nint Caret;
        public Rectangle CaretRect;
    }

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern nint NativeGetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint attach, uint attachTo, bool doAttach);

    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    public static nint GetForegroundWindow()
    {
        try
        {
            return NativeGetForegroundWindow();
        }
        catch (Exception ex) when (IsNativeMissing(ex))
        {
            return 0;
        }
    }

    /// <summary>
    /// Поле с фокусом ввода внутри <paramref name="root"/>, если UI Automation признаёт его
    /// текстовым; иначе 0 (тогда вставка идёт в само активное окно).
    /// </summary>
    public static nint GetInputTarget(nint root)
    {
        if (root == 0)
            return 0;

        try
        {
            var threadId = GetWindowThreadProcessId(root, out _);
            var info = new GuiThreadInfo { Size = Marshal.SizeOf<GuiThreadInfo>() };
            if (threadId == 0 || !GetGUIThreadInfo(threadId, ref info) || info.Focus == 0)
                return 0;

            return TextInputAutomationProbe.IsEditableTextTarget(info.Focus) ? info.Focus : 0;
        }
        catch (Exception ex) when (IsNativeMissing(ex))
        {
            return 0;
        }
    }

    public static bool IsOwnProcessWindow(nint hwnd)
    {
        if (hwnd == 0)
            return false;

        try
        {
            GetWindowThreadProcessId(hwnd, out var processId);
            return processId == OwnProcessId;
        }
        catch (Exception ex) when (IsNativeMissing(ex))
        {
            return false;
        }
    }

    /// <summary>
    /// Выводит окно на передний план. Windows разрешает это только потоку, владеющему вводом,
    /// поэтому на время вызова ввод нашего потока присоединяется к потоку активного окна.
    /// </summary>
    public static bool TryActivateWindow(nint hwnd)
    {
        if (hwnd == 0)
            return false;

        try
        {
            if (IsIconic(hwnd))
                ShowWindow(hwnd, SwRestore);

            var foreground = NativeGetForegroundWindow();
            if (foreground == hwnd)
                return true;

            var currentThread = GetCurrentThreadId();
            var foregroundThread = foreground == 0 ? 0 : GetWindowThreadProcessId(foreground, out _);
            var attached = foregroundThread != 0 && foregroundThread != currentThread
                && AttachThreadInput(currentThread, foregroundThread, true);
            try
            {
                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
            }
            finally
            {
                if (attached)
                    AttachThreadInput(currentThread, foregroundThread, false);
            }

            return NativeGetForegroundWindow() == hwnd;
        }
        catch (Exception ex) when (IsNativeMissing(ex))
        {
            return false;
        }
    }

    public static string? TryGetProcessName(nint hwnd)
    {
        if (hwnd == 0)
            return null;

        try
        {
            GetWindowThreadProcessId(hwnd, out var processId);
            if (processId == 0)
                return null;

            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception ex) when (IsNativeMissing(ex) || ex is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Нет user32 (Mono вне Windows): вызов не дошёл до системы.</summary>
    internal static bool IsNativeMissing(Exception ex) => ex is DllNotFoundException or EntryPointNotFoundException;
}
