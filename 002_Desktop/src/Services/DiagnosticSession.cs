namespace Desktop.Services;

/// <summary>
/// Живой журнал окна «Диагностика». Попытка диктовки (нажал → отпустил → итог) отслеживается
/// всегда, а строки копятся, только пока окно открыто (между Start и Stop). Вызывается и из
/// фоновых потоков, поэтому всё под блокировкой; обработчик получает весь текст журнала.
/// </summary>
public sealed class DiagnosticSession
{
    private readonly object _sync = new();
    private readonly List<string> _lines = new();
    private Action<string>? _onLogChanged;
    private DateTime? _attemptStarted;
    private DateTime? _released;
    private int _attemptNumber;

    public static DiagnosticSession Shared { get; } = new();

    /// <summary>Текущее время; тесты подменяют его.</summary>
    internal Func<DateTime> Now { get; set; } = () => DateTime.Now;

    public bool HasOpenAttempt
    {
        get
        {
            lock (_sync)
            {
                return _attemptStarted is not null;
            }
        }
    }

    public void Start(string header, Action<string> onLogChanged)
    {
        lock (_sync)
        {
            _lines.Clear();
            _lines.Add(header.TrimEnd());
            _lines.Add(string.Empty);
            _onLogChanged = onLogChanged;
        }

        Publish();
    }

    public void Stop()
    {
        lock (_sync)
        {
            _onLogChanged = null;
            _lines.Clear();
        }
    }

    /// <summary>Новая попытка закрывает незакрытую прежнюю.</summary>
    public void BeginAttempt(DateTime startedAt)
    {
        if (HasOpenAttempt)
        {
            EndAttempt();
        }

        int number;
        lock (_sync)
        {
            _attemptStarted = startedAt;
            _released = null;
            number = ++_attemptNumber;
        }

        Append($"── попытка {number}, {startedAt:HH:mm:ss} ──");
    }

    public void MarkReleased()
    {
        lock (_sync)
        {
            if (_attemptStarted is not null && _released is null)
            {
                _released = Now();
            }
        }
    }

    /// <summary>
    /// Пишет длительность записи (до отпускания) и обработки (после него); повторный вызов без
    /// открытой попытки ничего не делает.
    /// </summary>
    public void EndAttempt()
    {
        string summary;
        lock (_sync)
        {
            if (_attemptStarted is not { } started)
            {
                return;
            }

            var now = Now();
            summary = _released is { } released
                ? $"длительность: запись {Ms(released - started)} мс, обработка {Ms(now - released)} мс"
                : $"длительность: {Ms(now - started)} мс";
            _attemptStarted = null;
            _released = null;
        }

        Append(summary);
    }

    public void Line(string text)
    {
        string prefix;
        lock (_sync)
        {
            if (_onLogChanged is null)
            {
                return;
            }

            var now = Now();
            prefix = _attemptStarted is { } started
                ? $"{now:HH:mm:ss.fff} +{Ms(now - started)} мс  "
                : $"{now:HH:mm:ss.fff}  ";
        }

        Append(prefix + text);
    }

    public void Line(string text, Exception ex)
    {
        Line(text + ": " + ex.GetType().Name + ": " + (ex.InnerException?.Message ?? ex.Message));
    }

    private void Append(string line)
    {
        lock (_sync)
        {
            if (_onLogChanged is null)
            {
                return;
            }

            _lines.Add(line);
        }

        Publish();
    }

    private void Publish()
    {
        Action<string>? handler;
        string text;
        lock (_sync)
        {
            handler = _onLogChanged;
            text = string.Join(Environment.NewLine, _lines);
        }

        handler?.Invoke(text);
    }

    private static long Ms(TimeSpan span) => Math.Max(0L, (long)span.TotalMilliseconds);
}
