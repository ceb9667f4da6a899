namespace Desktop.Helpers;

/// <summary>
/// #3645: оконные классы оболочки Windows, которые не принимают вставку текста: рабочий стол,
/// панель задач, трей, переключатель окон, меню и подсказки.
/// </summary>
internal static class NonPasteWindowClasses
{
    private static readonly HashSet<string> Classes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Progman",
        "WorkerW",
        "Shell_TrayWnd",
        "Shell_SecondaryTrayWnd",
        "NotifyIconOverflowWindow",
        "MultitaskingViewFrame",
        "XamlExplorerHostIslandWindow",
        "#32768",
        "tooltips_class32",
    };

    /// <summary>Неизвестный класс (null) не блокирует вставку.</summary>
    public static bool IsNonPasteSurface(string? className) =>
        className is not null && Classes.Contains(className);
}
