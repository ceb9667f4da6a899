/*
 * Builds the header of the diagnostic log: the collector reads the running process, the screens
 * and the model and shortcut state into an immutable record, and the formatter turns that record
 * into fixed labelled lines. Capture and Format are separate, so a snapshot taken once can be
 * formatted later or built directly from its values.
 */
using System.Globalization;
using System.Text;
using Desktop.Models;

namespace Desktop.Services;

/// <summary>Сведения о машине и программе в шапке журнала диагностики.</summary>
public sealed record MachineSnapshot(
    DateTime CapturedAt,
    string AppVersion,
    string OsDescription,
    string Runtime,
    bool Is64BitProcess,
    string Culture,
    IReadOnlyList<string> Screens,
    bool ModelInstalled,
    string RecordShortcut,
    string ModeName);

public static class MachineSnapshotCollector
{
    public static MachineSnapshot Capture(ModelService modelService, RecordShortcutId shortcut, string modeName)
    {
        // The Mono.Runtime type exists only under Mono; otherwise the process is taken as .NET
        // Framework, and Environment.Version adds the CLR version.
        var runtime = Type.GetType("Mono.Runtime") is not null
            ? "Mono, CLR " + Environment.Version
            : ".NET Framework, CLR " + Environment.Version;
        // One string per screen: device name, size in pixels and the primary mark, so a 1920 by
        // 1080 main screen ends in "1920x1080 (основной)".
        var screens = Screen.AllScreens
            .Select(s => $"{s.DeviceName} {s.Bounds.Width}x{s.Bounds.Height}{(s.Primary ? " (основной)" : string.Empty)}")
            .ToList();

        return new MachineSnapshot(
            DateTime.Now,
            Config.AppInfo.Version,
            Environment.OSVersion.VersionString,
            runtime,
            Environment.Is64BitProcess,
            CultureInfo.CurrentUICulture.Name,
            screens,
            modelService.IsInstalled,
            Desktop.Helpers.RecordShortcut.GetDisplayName(shortcut),
            modeName);
    }
}

public static class MachineSnapshotFormatter
{
    public static string Format(MachineSnapshot snapshot)
    {
        var text = new StringBuilder();
        text.AppendLine($"{Config.AppInfo.ProductName} {snapshot.AppVersion}, снимок {snapshot.CapturedAt:yyyy-MM-dd HH:mm:ss}");
        text.AppendLine("Система: " + snapshot.OsDescription + (snapshot.Is64BitProcess ? ", 64 бита" : ", 32 бита"));
        text.AppendLine("Среда: " + snapshot.Runtime);
        // The invariant culture has an empty name, which is shown as not set instead of a blank.
        text.AppendLine("Язык: " + (snapshot.Culture.Length == 0 ? "не задан" : snapshot.Culture));
        text.AppendLine("Экраны: " + (snapshot.Screens.Count == 0 ? "нет" : string.Join("; ", snapshot.Screens)));
        text.AppendLine("Модель: " + (snapshot.ModelInstalled ? "установлена" : "не установлена"));
        text.AppendLine("Запись: " + snapshot.RecordShortcut);
        text.AppendLine("Режим: " + snapshot.ModeName);
        // Append, not AppendLine, so the text ends without a trailing line break.
        text.Append("Журнал сбоев: " + DiagnosticLogFile.FilePath);
        return text.ToString();
    }
}
