using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Desktop.Services;

/// <summary>Текст поля до и после каретки; пустой срез — поле не прочитано.</summary>
public readonly record struct FieldContextSlice(string? Before, string? After);

/// <summary>
/// Читает через UI Automation текст поля с фокусом вокруг каретки и заголовок окна. Любой сбой
/// (нет UIA, поле без TextPattern, чужой процесс) даёт пустой срез.
/// </summary>
public sealed class FieldContextReader
{
    /// <summary>The server keeps at most 400 characters before the caret and 100 after it.</summary>
    private const int MaxBefore = 400;
    private const int MaxAfter = 100;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    public FieldContextSlice Read(nint rootHwnd, nint inputHwnd)
    {
        try
        {
            return ReadCore(rootHwnd);
        }
        catch
        {
            // UIA providers throw freely (element gone, provider timeout, no UIA at all).
            return default;
        }
    }

    public static string? TryGetWindowTitle(nint hwnd)
    {
        if (hwnd == 0)
            return null;

        try
        {
            var builder = new StringBuilder(512);
            var length = GetWindowText(hwnd, builder, builder.Capacity);
            return length > 0 ? builder.ToString() : null;
        }
        catch (Exception ex) when (FocusHelper.IsNativeMissing(ex))
        {
            return null;
        }
    }

    private static FieldContextSlice ReadCore(nint rootHwnd)
    {
        var element = AutomationElement.FocusedElement;
        GetWindowThreadProcessId(rootHwnd, out var processId);
        // The focus may have left the target window by now; another program's field is not read.
        if (element is null || element.Current.ProcessId != processId
            || !element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern)
            || pattern is not TextPattern textPattern)
        {
            return default;
        }

        var selection = textPattern.GetSelection();
        if (selection.Length == 0)
            return default;

        var before = textPattern.DocumentRange.Clone();
        before.MoveEndpointByRange(TextPatternRangeEndpoint.End, selection[0], TextPatternRangeEndpoint.Start);
        var after = textPattern.DocumentRange.Clone();
        after.MoveEndpointByRange(TextPatternRangeEndpoint.Start, selection[0], TextPatternRangeEndpoint.End);

        var beforeText = before.GetText(-1);
        var afterText = after.GetText(MaxAfter);
        return new FieldContextSlice(
            beforeText.Length > MaxBefore ? beforeText[^MaxBefore..] : beforeText,
            afterText);
    }
}
