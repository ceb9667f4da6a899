using System.Text;

namespace Desktop.Services;

/// <summary>
/// User-maintained vocabulary hints for dictation: one term per line in a UTF-8
/// text file in the local application data folder, easily edited in Notepad.
///
/// The file is fault-tolerant by design: blank and comment lines are dropped,
/// duplicates removed, and a load failure degrades to "no hints" instead of an
/// error. Hints are only a vocabulary nudge for the recognizer, not a hard
/// contract, so no schema or versioning is needed.
/// </summary>
public sealed class UserWordsService
{
    /// <summary>
    /// Lives directly in the application's folder under local application data.
    /// </summary>
    public const string FileName = "words.txt";

    /// <summary>Context hints are a shared slice of vocabulary, not a dictionary.</summary>
    public const int MaxWords = 300;

    public const int MaxWordLength = 64;

    /// <summary>
    /// Lines starting with # are dropped when the file is read, so this header never becomes a
    /// hint.
    /// </summary>
    private const string Header =
        "# Словарь GallaRia." + "\n" +
        "# Одна строка - одно слово или название, как его писать в тексте." + "\n" +
        "# Строки, начинающиеся с #, не читаются. Пустые строки пропускаются." + "\n" +
        "#" + "\n" +
        "# Примеры:" + "\n" +
        "# Jira" + "\n" +
        "# Google Ads" + "\n" +
        "# user_id" + "\n";

    private readonly object _gate = new();
    private readonly string _filePath;
    private List<string>? _cache;
    private DateTime _cacheWriteTimeUtc;
    private long _cacheLength;

    public UserWordsService() : this(DefaultFilePath()) { }

    public UserWordsService(string filePath)
    {
        _filePath = filePath;
    }

    public string FilePath => _filePath;

    public static string DefaultFilePath()
    {
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(dir, Config.AppInfo.LocalAppDataFolderName, FileName);
    }

    /// <summary>Current hint list, cached until the file changes on disk.</summary>
    public IReadOnlyList<string> Load()
    {
        lock (_gate)
        {
            if (!File.Exists(_filePath))
            {
                _cache = [];
                _cacheWriteTimeUtc = default;
                _cacheLength = 0;
                return _cache;
            }

            try
            {
                var info = new FileInfo(_filePath);
                // The cache is reused only while both write time and size match, which catches
                // most edits without reading the file again.
                if (_cache != null
                    && info.LastWriteTimeUtc == _cacheWriteTimeUtc
                    && info.Length == _cacheLength)
                {
                    return _cache;
                }

                _cache = Parse(File.ReadAllLines(_filePath, Encoding.UTF8));
                _cacheWriteTimeUtc = info.LastWriteTimeUtc;
                _cacheLength = info.Length;
                return _cache;
            }
            catch (Exception ex) when (IsFileAccessFailure(ex))
            {
                // On a read error the last good list is returned, or an empty one if none was read
                // yet.
                return _cache ?? [];
            }
        }
    }

    /// <summary>Cleans user input: trims, drops blanks/comments, dedupes, caps size.</summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string> words)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var raw in words)
        {
            // The 300 limit counts words kept after dedupe, not input lines, so blanks and repeats
            // do not use up slots.
            if (result.Count >= MaxWords)
                break;

            var word = raw?.Trim() ?? string.Empty;
            if (word.Length == 0 || word.StartsWith('#'))
                continue;
            // Cut to 64 characters before the duplicate check, so two long terms with the same
            // first 64 characters collapse into one.
            if (word.Length > MaxWordLength)
                word = word[..MaxWordLength];

            // Case-insensitive dedupe keeps the first spelling: "jira" after "Jira" is dropped.
            if (seen.Add(word))
                result.Add(word);
        }

        return result;
    }

    public void Save(IReadOnlyList<string> words)
    {
        var normalized = Normalize(words);

        var builder = new StringBuilder(Header);
        foreach (var word in normalized)
            builder.AppendLine(word);

        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Errors here are not caught and reach the caller, unlike Load and EnsureFileExists.
        File.WriteAllText(_filePath, builder.ToString(), Encoding.UTF8);

        lock (_gate)
        {
            // The cache is filled from memory with the file's new write time and size, so the next
            // Load does not parse the file again.
            _cache = [.. normalized];
            var info = new FileInfo(_filePath);
            _cacheWriteTimeUtc = info.LastWriteTimeUtc;
            _cacheLength = info.Length;
        }
    }

    /// <summary>Creates the file with instructions on first use so the user finds it.</summary>
    public void EnsureFileExists()
    {
        try
        {
            if (File.Exists(_filePath))
                return;

            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            File.WriteAllText(_filePath, Header, Encoding.UTF8);
            lock (_gate)
            {
                // Dropping the cache makes the next Load read the header-only file it just
                // created.
                _cache = null;
            }
        }
        catch (Exception ex) when (IsFileAccessFailure(ex))
        {
            // Best effort - recognition works without the file.
        }
    }

    private static List<string> Parse(IReadOnlyList<string> lines)
    {
        return Normalize(lines).ToList();
    }

    private static bool IsFileAccessFailure(Exception ex)
    {
        // ArgumentException and NotSupportedException cover malformed paths; other exceptions
        // still reach the caller.
        return ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException;
    }
}
