using System.Text;

namespace Desktop.Services;

/// <summary>
/// Постоянный журнал сбоев %LOCALAPPDATA%\GallaRia\diagnostics.log: пишется и при закрытом окне
/// «Диагностика». Файл больше 1 МБ начинается заново; ошибки записи молча пропускаются.
/// </summary>
public static class DiagnosticLogFile
{
    private const long MaxBytes = 1024 * 1024;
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
                var file = new FileInfo(FilePath);
                if (file.Exists && file.Length > MaxBytes)
                {
                    file.Delete();
                }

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
