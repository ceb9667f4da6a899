using System.Diagnostics;
using System.Runtime.InteropServices;
using Desktop.Helpers;
using Desktop.Models;

namespace Desktop.Services;

/// <summary>
/// Горячие клавиши: сочетание записи (зажал — Activated, отпустил — Deactivated) через
/// низкоуровневый хук клавиатуры и сочетание смены режима через RegisterHotKey.
/// Где хук не ставится (Mono), об этом пишется в журнал диагностики, и программа работает
/// дальше: запись тогда начинается микрофоном на индикаторе, а сочетание записи ловится только
/// в окнах самой программы (например, на шаге практики мастера).
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const int WmHotkey = 0x0312;
    private const int ModAlt = 0x0001;
    private const int ModControl = 0x0002;
    private const int ModNoRepeat = 0x4000;
    private const int VkM = 0x4D;
    private const int VkLWin = 0x5B;
    private const int VkRWin = 0x5C;
    private const int VkSpace = 0x20;
    private const int VkControl = 0x11;
    private const int VkLControl = 0xA2;
    private const int VkRControl = 0xA3;
    /// <summary>Неназначенная клавиша: её нажатие до отпускания Win не даёт открыться меню «Пуск».</summary>
    private const byte VkMaskKey = 0xE8;
    private const int KeyEventFKeyUp = 0x0002;
    private const int LlkhfInjected = 0x10;
    private const int ModeSwitchHotkeyId = 0x4D31;

    private readonly SynchronizationContext? _syncContext;
    private readonly HashSet<int> _down = new();
    private readonly object _sync = new();
    private readonly LowLevelKeyboardProc _hookProc;
    private RecordShortcutDefinition _definition = RecordShortcut.GetDefinition(RecordShortcut.Default);
    private nint _hook;
    private HotkeyWindow? _hotkeyWindow;
    private OwnWindowsKeyFilter? _ownWindowsFilter;
    private bool _held;
    private bool _disposed;

    public event EventHandler? Activated;
    public event EventHandler? Deactivated;
    public event EventHandler? ModeSwitchPressed;

    public HotkeyService(SynchronizationContext? syncContext)
    {
        _syncContext = syncContext;
        _hookProc = HookCallback;
    }

    public bool IsModeSwitchHotkeyRegistered { get; private set; }

    private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    public void ApplyShortcut(RecordShortcutId id)
    {
        lock (_sync)
        {
            _definition = RecordShortcut.GetDefinition(id);
        }

        ReleaseIfHeld();
    }

    /// <summary>
    /// Регистрирует сочетание смены режима; None снимает его. Возвращает, зарегистрировано ли
    /// запрошенное сочетание (для None — true).
    /// </summary>
    public bool ApplyModeSwitchShortcut(ModeSwitchShortcutId id)
    {
        UnregisterModeSwitch();
        if (id == ModeSwitchShortcutId.None || _disposed)
        {
            return id == ModeSwitchShortcutId.None;
        }

        try
        {
            if (IsWindows)
            {
                _hotkeyWindow ??= new HotkeyWindow(this);
                IsModeSwitchHotkeyRegistered = RegisterHotKey(
                    _hotkeyWindow.Handle, ModeSwitchHotkeyId, ModControl | ModAlt | ModNoRepeat, VkM);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            IsModeSwitchHotkeyRegistered = false;
        }

        if (!IsModeSwitchHotkeyRegistered)
        {
            Report("сочетание " + ModeSwitchShortcut.GetDisplayName(id) + " не зарегистрировано");
        }

        return IsModeSwitchHotkeyRegistered;
    }

    public void Start()
    {
        if (_hook != 0 || _disposed)
        {
            return;
        }

        try
        {
            if (IsWindows)
            {
                using var module = Process.GetCurrentProcess().MainModule;
                _hook = SetWindowsHookEx(WhKeyboardLl, _hookProc, GetModuleHandle(module?.ModuleName), 0);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _hook = 0;
        }

        if (_hook != 0)
        {
            return;
        }

        Report("перехват клавиатуры недоступен: сочетание записи работает только в окнах программы, " +
               "диктовку начинает микрофон на индикаторе");
        _ownWindowsFilter = new OwnWindowsKeyFilter(this);
        System.Windows.Forms.Application.AddMessageFilter(_ownWindowsFilter);
    }

    /// <summary>
    /// Ждёт, пока отпущены клавиши сочетания записи, но не дольше timeoutMs: иначе зажатые
    /// Ctrl или Win сложились бы с клавишами вставки.
    /// </summary>
    public void WaitUntilRecordKeysReleased(int timeoutMs)
    {
        var deadline = Environment.TickCount + timeoutMs;
        while (AnyReservedKeyDown() && Environment.TickCount - deadline < 0)
        {
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_hook != 0)
        {
            UnhookWindowsHookEx(_hook);
            _hook = 0;
        }

        if (_ownWindowsFilter is not null)
        {
            System.Windows.Forms.Application.RemoveMessageFilter(_ownWindowsFilter);
            _ownWindowsFilter = null;
        }

        UnregisterModeSwitch();
        _hotkeyWindow?.DestroyHandle();
        _hotkeyWindow = null;
    }

    /// <summary>
    /// Учитывает нажатие или отпускание клавиши и возвращает true, если его нужно поглотить
    /// (пробел сочетания Ctrl+Space, чтобы он не печатался).
    /// </summary>
    private bool OnKey(int vk, bool down)
    {
        bool activated = false, deactivated = false, swallow = false, maskWin = false;
        lock (_sync)
        {
            if (down)
            {
                _down.Add(vk);
            }
            else
            {
                _down.Remove(vk);
            }

            var held = _definition.IsHeld(_down.Contains);
            if (held && !_held)
            {
                activated = true;
            }
            else if (!held && _held)
            {
                deactivated = true;
                maskWin = !down && vk is VkLWin or VkRWin;
            }

            _held = held;
            swallow = vk == VkSpace && _definition.RequiresSpace && (held || deactivated);
        }

        if (maskWin && _hook != 0)
        {
            // Win отпущен после записи: без лишнего нажатия система откроет «Пуск».
            keybd_event(VkMaskKey, 0, 0, 0);
            keybd_event(VkMaskKey, 0, KeyEventFKeyUp, 0);
        }

        if (activated)
        {
            Raise(Activated);
        }
        else if (deactivated)
        {
            Raise(Deactivated);
        }

        return swallow;
    }

    private void ReleaseIfHeld()
    {
        bool wasHeld;
        lock (_sync)
        {
            wasHeld = _held;
            _held = false;
        }

        if (wasHeld)
        {
            Raise(Deactivated);
        }
    }

    private bool AnyReservedKeyDown()
    {
        int[] reserved;
        lock (_sync)
        {
            reserved = _definition.ReservedVks;
            if (_hook == 0)
            {
                return reserved.Any(_down.Contains);
            }
        }

        return reserved.Any(vk => (GetAsyncKeyState(vk) & 0x8000) != 0);
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var message = (int)wParam;
            var vk = Marshal.ReadInt32(lParam);
            // Keys sent by the program itself (the paste, the Start-menu mask) are not the user's.
            var injected = (Marshal.ReadInt32(lParam, 8) & LlkhfInjected) != 0;
            var down = message is WmKeyDown or WmSysKeyDown;
            if ((down || message is WmKeyUp or WmSysKeyUp) && !injected && OnKey(vk, down))
            {
                return 1;
            }
        }

        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private void Raise(EventHandler? handler)
    {
        if (handler is null)
        {
            return;
        }

        // The hook must return quickly, so listeners run on a later pass of the UI loop.
        if (_syncContext is not null)
        {
            _syncContext.Post(_ => handler(this, EventArgs.Empty), null);
        }
        else
        {
            handler(this, EventArgs.Empty);
        }
    }

    private void UnregisterModeSwitch()
    {
        if (IsModeSwitchHotkeyRegistered && _hotkeyWindow is not null)
        {
            UnregisterHotKey(_hotkeyWindow.Handle, ModeSwitchHotkeyId);
        }

        IsModeSwitchHotkeyRegistered = false;
    }

    private static void Report(string text)
    {
        DiagnosticLogFile.Append("горячие клавиши: " + text);
        DiagnosticSession.Shared.Line("горячие клавиши: " + text);
    }

    /// <summary>Невидимое окно, которому приходит WM_HOTKEY смены режима.</summary>
    private sealed class HotkeyWindow : NativeWindow
    {
        private readonly HotkeyService _owner;

        public HotkeyWindow(HotkeyService owner)
        {
            _owner = owner;
            CreateHandle(new CreateParams());
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmHotkey && (int)m.WParam == ModeSwitchHotkeyId)
            {
                _owner.Raise(_owner.ModeSwitchPressed);
                return;
            }

            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// Замена хуку: клавиши, которые приходят окнам самой программы. Ctrl приходит как
    /// VK_CONTROL, и его сторону даёт бит расширенной клавиши (Windows) или код клавиши X11 в
    /// байте скан-кода (Mono: 105 — правый Ctrl); Win у Mono приходит без кода клавиши, только с
    /// кодом X11 133 или 134.
    /// </summary>
    private sealed class OwnWindowsKeyFilter : IMessageFilter
    {
        private const int X11RightControl = 105;
        private const int X11LeftSuper = 133;
        private const int X11RightSuper = 134;

        private readonly HotkeyService _owner;

        public OwnWindowsKeyFilter(HotkeyService owner) => _owner = owner;

        public bool PreFilterMessage(ref Message m)
        {
            var down = m.Msg is WmKeyDown or WmSysKeyDown;
            if (!down && m.Msg is not (WmKeyUp or WmSysKeyUp))
            {
                return false;
            }

            var vk = (int)m.WParam & 0xFF;
            var lParam = (long)m.LParam;
            var scan = (int)(lParam >> 16) & 0xFF;
            var extended = (lParam & (1L << 24)) != 0;
            vk = vk switch
            {
                VkControl => extended || scan == X11RightControl ? VkRControl : VkLControl,
                0 when scan == X11LeftSuper => VkLWin,
                0 when scan == X11RightSuper => VkRWin,
                _ => vk
            };
            return vk != 0 && _owner.OnKey(vk, down);
        }
    }

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, int fsModifiers, int vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);
}
