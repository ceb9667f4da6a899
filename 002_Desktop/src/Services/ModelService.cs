using System.Net.Http;
using Desktop.Config;

namespace Desktop.Services;

/// <summary>Ход загрузки модели: процент и байты.</summary>
public sealed class ModelProgressEventArgs(int percent, long bytesDownloaded, long totalBytes) : EventArgs
{
    public int Percent { get; } = percent;
    public long BytesDownloaded { get; } = bytesDownloaded;
    public long TotalBytes { get; } = totalBytes;
}

/// <summary>
/// Локальная модель распознавания GigaAM v3: загрузка с адреса Model:Url в папку программы в
/// LocalAppData, отмена, удаление и признак установки. События приходят в контексте UI.
/// </summary>
public sealed class ModelService : IDisposable
{
    private const string ModelFileName = "gigaam-v3.onnx";

    private readonly SynchronizationContext? _syncContext;
    private readonly string _url;
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private CancellationTokenSource? _downloadCts;
    private Task? _downloadTask;

    public ModelService(SynchronizationContext? syncContext)
        : this(
            syncContext,
            ModelSettings.Url,
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppInfo.LocalAppDataFolderName,
                "Models",
                "gigaam-v3"))
    {
    }

    internal ModelService(SynchronizationContext? syncContext, string url, string modelDirectory)
    {
        _syncContext = syncContext;
        _url = url;
        ModelDirectory = modelDirectory;
    }

    public event EventHandler<ModelProgressEventArgs>? ProgressChanged;

    public event EventHandler? StateChanged;

    public string ModelDirectory { get; }

    public string ModelPath => Path.Combine(ModelDirectory, ModelFileName);

    public bool IsInstalled => File.Exists(ModelPath);

    public bool IsDownloading => _downloadTask is not null;

    /// <summary>
    /// Загружает модель. Отмена через <see cref="CancelDownload"/> завершает задачу
    /// OperationCanceledException; недокачанный файл удаляется.
    /// </summary>
    public Task DownloadAsync()
    {
        // A second call while a download runs joins it instead of starting another one.
        if (_downloadTask is not null)
        {
            return _downloadTask;
        }

        var cts = new CancellationTokenSource();
        _downloadCts = cts;
        // Started only once stored, so its finally always clears this download, never before it is set.
        var start = new Task<Task>(() => DownloadCoreAsync(cts.Token));
        _downloadTask = start.Unwrap();
        var download = _downloadTask;
        start.Start(TaskScheduler.Default);
        RaiseStateChanged();
        return download;
    }

    public void CancelDownload()
    {
        _downloadCts?.Cancel();
    }

    public async Task DeleteAsync()
    {
        var running = _downloadTask;
        if (running is not null)
        {
            CancelDownload();
            try
            {
                await running.ConfigureAwait(false);
            }
            catch
            {
                // The download's own caller reports how it ended.
            }
        }

        await Task.Run(() =>
        {
            if (Directory.Exists(ModelDirectory))
            {
                Directory.Delete(ModelDirectory, recursive: true);
            }
        }).ConfigureAwait(false);
        RaiseStateChanged();
    }

    public void Dispose()
    {
        CancelDownload();
        _http.Dispose();
    }

    private async Task DownloadCoreAsync(CancellationToken cancellationToken)
    {
        var partPath = ModelPath + ".part";
        try
        {
            // Runs off the caller's thread, so the UI stays free while the file streams in.
            await Task.Run(() => DownloadFileAsync(partPath, cancellationToken), cancellationToken).ConfigureAwait(false);
            if (File.Exists(ModelPath))
            {
                File.Delete(ModelPath);
            }

            File.Move(partPath, ModelPath);
        }
        catch
        {
            TryDelete(partPath);
            throw;
        }
        finally
        {
            // Cleared before the task completes, so awaiting callers already see the new state.
            _downloadTask = null;
            var cts = _downloadCts;
            _downloadCts = null;
            cts?.Dispose();
            RaiseStateChanged();
        }
    }

    private async Task DownloadFileAsync(string partPath, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(ModelDirectory);
        using var response = await _http.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? 0;
        // The stream read on net48 does not watch the token, so cancelling closes the response.
        using var abort = cancellationToken.Register(response.Dispose);
        try
        {
            using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var target = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long downloaded = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                downloaded += read;
                RaiseProgress(total > 0 ? (int)Math.Min(99, downloaded * 100 / total) : 0, downloaded, total);
            }

            cancellationToken.ThrowIfCancellationRequested();
            RaiseProgress(100, downloaded, Math.Max(total, downloaded));
        }
        catch (Exception ex) when (ex is not OperationCanceledException && cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // A leftover part file is overwritten by the next download.
        }
    }

    private void RaiseProgress(int percent, long downloaded, long total)
    {
        var args = new ModelProgressEventArgs(percent, downloaded, total);
        Raise(() => ProgressChanged?.Invoke(this, args));
    }

    private void RaiseStateChanged() => Raise(() => StateChanged?.Invoke(this, EventArgs.Empty));

    private void Raise(Action action)
    {
        if (_syncContext is null)
        {
            action();
            return;
        }

        _syncContext.Post(_ => action(), null);
    }
}
