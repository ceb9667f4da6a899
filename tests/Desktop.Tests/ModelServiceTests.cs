/*
 * Tests model download, cancellation, failure and deletion against a local HttpListener whose
 * reply each test sets through the _respond delegate. The constructor picks a random free port,
 * then starts a background loop that answers each request with the current _respond and closes the
 * response. Each service writes into a fresh temp folder. Dispose first releases any response
 * still held open, then closes the listener so the loop exits, then deletes the folder.
 */
using System.Net;
using System.Net.Http;
using Desktop.Services;
using Xunit;

namespace Desktop.Tests;

/// <summary>Downloads from an HttpListener on localhost into a temporary folder.</summary>
public sealed class ModelServiceTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "model-" + Guid.NewGuid().ToString("N"));
    private readonly TaskCompletionSource<bool> _release = new();
    private readonly HttpListener _listener;
    private readonly string _url;
    /// <summary>
    /// The default reply sends an empty 200 body; tests replace it before the service makes its
    /// request.
    /// </summary>
    private Func<HttpListenerResponse, Task> _respond = _ => Task.CompletedTask;

    public ModelServiceTests()
    {
        var random = new Random();
        while (true)
        {
            // Ports are drawn at random from 20000 to 59999 and retried until Start succeeds,
            // because a busy port makes Start throw. The failed listener is closed before the next
            // try.
            var port = random.Next(20000, 60000);
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://localhost:{port}/");
            try
            {
                _listener.Start();
                _url = $"http://localhost:{port}/gigaam-v3.onnx";
                break;
            }
            catch (Exception)
            {
                _listener.Close();
            }
        }

        // The serve loop runs without being awaited. It ends when Close makes GetContextAsync
        // throw or stops IsListening.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                await _respond(context.Response);
                // Closing the response ends the body, so the client sees a complete download.
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away (a cancelled download).
            }
        }
    }

    private ModelService CreateService() => new(null, _url, _directory);

    [Fact]
    public async Task Download_ReportsProgressAndInstalls_DeleteRemoves()
    {
        // Seed 1 gives repeatable content, and the test expects at least one progress report
        // strictly between 0 and 100 percent for these 300 000 bytes.
        var data = new byte[300_000];
        new Random(1).NextBytes(data);
        _respond = async response =>
        {
            // A declared content length lets the service compute percentages; the last report must
            // read 100, with both byte counts at 300 000.
            response.ContentLength64 = data.Length;
            await response.OutputStream.WriteAsync(data, 0, data.Length);
        };
        using var model = CreateService();
        var progress = new List<ModelProgressEventArgs>();
        model.ProgressChanged += (_, e) => progress.Add(e);

        await model.DownloadAsync();

        Assert.True(model.IsInstalled);
        Assert.False(model.IsDownloading);
        Assert.Equal(data, File.ReadAllBytes(model.ModelPath));
        Assert.Contains(progress, e => e.Percent is > 0 and < 100);
        var last = progress.Last();
        Assert.Equal((100, data.Length, data.Length), (last.Percent, last.BytesDownloaded, last.TotalBytes));

        await model.DeleteAsync();
        Assert.False(model.IsInstalled);
    }

    [Fact]
    public async Task CancelDownload_ThrowsAndLeavesNothing()
    {
        _respond = async response =>
        {
            // The reply announces 1 000 000 bytes but sends and flushes only 100 000, so progress
            // is reported. The handler then waits on _release and never finishes the body.
            response.ContentLength64 = 1_000_000;
            await response.OutputStream.WriteAsync(new byte[100_000], 0, 100_000);
            await response.OutputStream.FlushAsync();
            await _release.Task;
        };
        using var model = CreateService();
        // Cancelling from the first progress event aborts the download mid-stream. The test then
        // expects no installed model and no leftover ".part" file beside ModelPath.
        model.ProgressChanged += (_, _) => model.CancelDownload();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => model.DownloadAsync());

        Assert.False(model.IsDownloading);
        Assert.False(model.IsInstalled);
        Assert.False(File.Exists(model.ModelPath + ".part"));
    }

    [Fact]
    public async Task Download_ServerError_InstallsNothing()
    {
        _respond = response =>
        {
            // A 404 with no body must make the download throw HttpRequestException and leave the
            // service neither installed nor downloading.
            response.StatusCode = 404;
            return Task.CompletedTask;
        };
        using var model = CreateService();

        await Assert.ThrowsAsync<HttpRequestException>(() => model.DownloadAsync());

        Assert.False(model.IsInstalled);
        Assert.False(model.IsDownloading);
    }

    public void Dispose()
    {
        // Completing _release first lets a handler still waiting in the cancel test finish before
        // the listener closes.
        _release.TrySetResult(true);
        _listener.Close();
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, true);
    }
}
