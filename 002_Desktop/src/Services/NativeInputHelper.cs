/*
 * Sends paste shortcuts as synthetic key presses: each public method lists key-down and key-up
 * events in order, and SendKeys packs them into INPUT records and passes them to SendInput in one
 * call. The struct layouts mirror the native INPUT structure, so changing a field's order or size
 * breaks the call.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Desktop.Services;

/// <summary>
/// Сочетания вставки через SendInput. Ошибка (в том числе отсутствие user32) выходит наружу:
/// вызывающий её ловит и считает вставку неудавшейся.
/// </summary>
internal static class NativeInputHelper
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventExtendedKey = 0x0001;
    private const uint KeyEventKeyUp = 0x0002;
    private const ushort VkShift = 0x10;
    private const ushort VkControl = 0x11;
    private const ushort VkInsert = 0x2D;
    private const ushort VkV = 0x56;

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Union;
    }

    /// <summary>Sized by the mouse member, the largest, as SendInput expects.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>Ctrl+V.</summary>
    public static void SendPaste() =>
        SendKeys((VkControl, false, false), (VkV, false, false), (VkV, true, false), (VkControl, true, false));

    /// <summary>Shift+Insert (Insert — расширенная клавиша).</summary>
    public static void SendShiftInsertPaste() =>
        SendKeys((VkShift, false, false), (VkInsert, false, true), (VkInsert, true, true), (VkShift, true, false));

    /// <summary>
    /// The tuples are pressed and released in the order given; every key pressed needs a matching
    /// release later in the list, or it stays held down.
    /// </summary>
    internal static void SendKeys(params (ushort VirtualKey, bool Up, bool Extended)[] keys)
    {
        // Each tuple becomes a keyboard INPUT: Up sets KEYEVENTF_KEYUP and Extended sets
        // KEYEVENTF_EXTENDEDKEY, so (VkInsert, true, true) gives flags 0x0003. Scan code, time and
        // extra info stay zero.
        var inputs = keys.Select(key => new Input
        {
            Type = InputKeyboard,
            Union = new InputUnion
            {
                Keyboard = new KeyboardInput
                {
                    VirtualKey = key.VirtualKey,
                    Flags = (key.Up ? KeyEventKeyUp : 0) | (key.Extended ? KeyEventExtendedKey : 0),
                },
            },
        }).ToArray();

        // SendInput returns how many events it inserted, and fewer than given means the input was
        // blocked; SetLastError lets the thrown exception carry the native error. The size
        // argument must equal the native INPUT size or the call fails.
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
