using NAudio.Wave;
using Stubs.Speech;

namespace Desktop.Services;

/// <summary>
/// Локальное распознавание на установленной модели GigaAM v3. Движок загружается при первом
/// обращении (или прогреве) и сбрасывается, когда модель скачана заново или удалена.
/// </summary>
public sealed class SpeechService : IDisposable
{
    private const int WarmUpSampleRate = 16000;

    private readonly ModelService _modelService;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SpeechRecognizerEngine? _engine;
    private bool _disposed;

    public SpeechService(ModelService modelService)
    {
        _modelService = modelService;
        _modelService.StateChanged += OnModelStateChanged;
    }

    /// <summary>Загружает движок и прогоняет через него полсекунды тишины.</summary>
    public Task WarmUpAsync() =>
        RunOnEngineAsync(engine => engine.Recognize(new float[WarmUpSampleRate / 2], WarmUpSampleRate));

    /// <summary>Распознаёт WAV (16 kHz, 16-bit, mono от RecordingService).</summary>
    public Task<string> TranscribeAsync(byte[] wav)
    {
        return RunOnEngineAsync(engine =>
        {
            using var reader = new WaveFileReader(new MemoryStream(wav));
            var provider = reader.ToSampleProvider();
            var samples = new List<float>((int)(reader.SampleCount * provider.WaveFormat.Channels));
            var buffer = new float[provider.WaveFormat.SampleRate];
            int read;
            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            {
                samples.AddRange(buffer.Take(read));
            }

            return engine.Recognize(samples.ToArray(), provider.WaveFormat.SampleRate);
        });
    }

    public void Dispose()
    {
        _modelService.StateChanged -= OnModelStateChanged;
        _gate.Wait();
        try
        {
            _disposed = true;
            _engine?.Dispose();
            _engine = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<T> RunOnEngineAsync<T>(Func<SpeechRecognizerEngine, T> work)
    {
        // One recognition at a time: the engine is not shared between threads.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(SpeechService));
            }

            return await Task.Run(() =>
            {
                if (!_modelService.IsInstalled)
                {
                    throw new InvalidOperationException("Модель распознавания не установлена.");
                }

                _engine ??= new SpeechRecognizerEngine(_modelService.ModelPath);
                return work(_engine);
            }).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async void OnModelStateChanged(object? sender, EventArgs e)
    {
        // A new or deleted model file must not be served by the engine loaded from the old one.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _engine?.Dispose();
            _engine = null;
        }
        finally
        {
            _gate.Release();
        }
    }
}
