using System.Runtime.InteropServices;

namespace Desktop.Services;

/// <summary>
/// Буфер обмена через user32: снимок всех форматов пользователя до вставки и его возврат после,
/// запись и чтение текста. Без user32 (Mono) снимок пуст, а запись и чтение не удаются.
/// </summary>
internal sealed class ClipboardSnapshot
{
    private const uint CfUnicodeText = 13;
    private const uint GmemMoveable = 0x0002;
    private const int OpenAttempts = 10;

    /// <summary>Handles of these formats are GDI objects, not global memory, and are skipped.</summary>
    private static readonly HashSet<uint> GdiFormats = [2, 3, 9, 14, 0x80, 0x82, 0x83, 0x8E];

    private readonly IReadOnlyList<(uint Format, byte[] Data)> _items;
    private readonly bool _captured;

    private ClipboardSnapshot(IReadOnlyList<(uint Format, byte[] Data)> items, bool captured)
    {
        _items = items;
        _captured = captured;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern uint EnumClipboardFormats(uint format);

    [DllImport("user32.dll")]
    private static extern nint GetClipboardData(uint format);

    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(nint memory);

    public static ClipboardSnapshot Capture()
    {
        var items = new List<(uint, byte[])>();
        try
        {
            if (!TryOpen())
                return new ClipboardSnapshot(items, false);

            try
            {
                uint format = 0;
                while ((format = EnumClipboardFormats(format)) != 0)
                {
                    if (GdiFormats.Contains(format))
                        continue;

                    var data = ReadGlobal(GetClipboardData(format));
                    if (data is not null)
                        items.Add((format, data));
                }
            }
            finally
            {
                CloseClipboard();
            }

            return new ClipboardSnapshot(items, true);
        }
        catch (Exception ex) when (FocusHelper.IsNativeMissing(ex))
        {
            return new ClipboardSnapshot(items, false);
        }
    }

    /// <summary>Возвращает снятое содержимое; если снять не удалось, буфер не трогается.</summary>
    public void Restore()
    {
        if (!_captured)
            return;

        try
        {
            if (!TryOpen())
                return;

            try
            {
                EmptyClipboard();
                foreach (var (format, data) in _items)
                    SetGlobal(format, data);
            }
            finally
            {
                CloseClipboard();
            }
        }
        catch (Exception ex) when (FocusHelper.IsNativeMissing(ex))
        {
        }
    }

    public static bool TrySetText(string text)
    {
        try
        {
            if (!TryOpen())
                return false;

            try
            {
                var bytes = new byte[(text.Length + 1) * 2];
                System.Text.Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, 0);
                return EmptyClipboard() && SetGlobal(CfUnicodeText, bytes);
            }
            finally
            {
                CloseClipboard();
            }
        }
        catch (Exception ex) when (FocusHelper.IsNativeMissing(ex))
        {
            return false;
        }
    }

    public static bool TryGetText(out string? text)
    {
        text = null;
        try
        {
            if (!TryOpen())
                return false;

            try
            {
                var data = ReadGlobal(GetClipboardData(CfUnicodeText));
                if (data is null)
                    return false;

                text = System.Text.Encoding.Unicode.GetString(data).TrimEnd('\0');
                return true;
            }
            finally
            {
                CloseClipboard();
            }
        }
        catch (Exception ex) when (FocusHelper.IsNativeMissing(ex))
        {
            return false;
        }
    }

    /// <summary>Другая программа может держать буфер открытым: несколько попыток с паузой.</summary>
    private static bool TryOpen()
    {
        for (var attempt = 0; attempt < OpenAttempts; attempt++)
        {
            if (OpenClipboard(0))
                return true;

            Thread.Sleep(10);
        }

        return false;
    }

    private static byte[]? ReadGlobal(nint handle)
    {
        if (handle == 0)
            return null;

        var pointer = GlobalLock(handle);
        if (pointer == 0)
            return null;

        try
        {
            var data = new byte[(int)GlobalSize(handle)];
            Marshal.Copy(pointer, data, 0, data.Length);
            return data;
        }
        finally
        {
            GlobalUnlock(handle);
        }
    }

    private static bool SetGlobal(uint format, byte[] data)
    {
        var handle = GlobalAlloc(GmemMoveable, (nuint)Math.Max(1, data.Length));
        if (handle == 0)
            return false;

        var pointer = GlobalLock(handle);
        if (pointer == 0)
        {
            GlobalFree(handle);
            return false;
        }

        Marshal.Copy(data, 0, pointer, data.Length);
        GlobalUnlock(handle);
        // On success the system owns the memory; on failure it stays ours to free.
        if (SetClipboardData(format, handle) != 0)
            return true;

        GlobalFree(handle);
        return false;
    }
}
