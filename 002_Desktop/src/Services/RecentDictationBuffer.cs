namespace Desktop.Services;

/// <summary>
/// Последние вставленные фразы «Грамотного» режима — контекст для следующих. Хранит пять фраз,
/// столько же, сколько принимает сервер.
/// </summary>
public sealed class RecentDictationBuffer
{
    private const int Capacity = 5;

    private readonly object _gate = new();
    private readonly Queue<string> _phrases = new();

    public void Add(string phrase)
    {
        if (string.IsNullOrWhiteSpace(phrase))
            return;

        lock (_gate)
        {
            _phrases.Enqueue(phrase.Trim());
            while (_phrases.Count > Capacity)
                _phrases.Dequeue();
        }
    }

    public void Clear()
    {
        lock (_gate)
            _phrases.Clear();
    }

    /// <summary>Фразы от старой к новой.</summary>
    public IReadOnlyList<string> Snapshot()
    {
        lock (_gate)
            return _phrases.ToArray();
    }
}
