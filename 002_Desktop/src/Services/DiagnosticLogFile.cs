using System.Text;

namespace Desktop.Services;

/// <summary>
/// Постоянный журнал сбоев diagnostics.log в папке программы в LocalAppData: пишется и при
/// закрытом окне «Диагностика»; ошибки записи молча пропускаются.
/// </summary>
public static class DiagnosticLogFile
{
    private static readonly object Sync = new();

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Config.AppInfo.LocalAppDataFolderName,
        "diagnostics.log");

    public static void Append(string text)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}";
        lock (Sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line, Encoding.UTF8);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
