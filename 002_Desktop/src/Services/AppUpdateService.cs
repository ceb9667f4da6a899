using Desktop.Config;
using Velopack;

namespace Desktop.Services;

/// <summary>
/// Обновления через Velopack из каталога Updates:Url. Программа, установленная не
/// установщиком Velopack (запуск из папки сборки, Mono), обновляться не может: IsInstalled
/// тогда false, и проверка не выполняется.
/// </summary>
public sealed class AppUpdateService
{
    private readonly UpdateManager? _manager;

    public AppUpdateService()
    {
        try
        {
            _manager = new UpdateManager(UpdatesSettings.Url);
        }
        catch (Exception ex)
        {
            // Velopack не знает, где программа установлена; обновления просто недоступны.
            DiagnosticLogFile.Append("обновления недоступны: " + ex.Message);
        }
    }

    public bool IsInstalled => _manager?.IsInstalled == true;

    /// <summary>Версия установленной программы по Velopack или версия сборки.</summary>
    public string CurrentVersion => _manager is { IsInstalled: true } manager
        ? manager.CurrentVersion?.ToString() ?? AppInfo.Version
        : AppInfo.Version;

    /// <summary>Найденное обновление или null, если версия последняя или программа не установлена.</summary>
    public async Task<UpdateInfo?> CheckForUpdatesAsync(UpdateTrigger trigger)
    {
        if (_manager is not { IsInstalled: true } manager)
        {
            return null;
        }

        try
        {
            return await manager.CheckForUpdatesAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogFile.Append(
                (trigger == UpdateTrigger.Manual ? "проверка обновлений" : "фоновая проверка обновлений")
                + " не удалась: " + ex.Message);
            throw;
        }
    }

    public Task DownloadUpdatesAsync(UpdateInfo update, Action<int> onProgress, CancellationToken cancellationToken = default)
    {
        return RequireManager().DownloadUpdatesAsync(update, onProgress, cancellationToken);
    }

    /// <summary>Закрывает программу, ставит скачанное обновление и запускает новую версию.</summary>
    public void ApplyUpdatesAndRestart(UpdateInfo update)
    {
        RequireManager().ApplyUpdatesAndRestart(update.TargetFullRelease);
    }

    private UpdateManager RequireManager() =>
        _manager is { IsInstalled: true } manager
            ? manager
            : throw new InvalidOperationException("Программа установлена не установщиком: обновление недоступно.");
}
