/*
 * Update-feed location: a base URL from Updates:Url or a localhost default, normalized to exactly
 * one trailing slash, with the feed file name appended.
 */
namespace Desktop.Config;

public static class UpdatesSettings
{
    private const string FeedFileName = "releases.win.json";

    /// <summary>Базовый URL каталога обновлений (обязательно с завершающим «/»).</summary>
    public static string Url { get; } = EnsureTrailingSlash(
        DesktopAppConfiguration.Instance["Updates:Url"] ?? "http://localhost:5074/updates");

    public static string FeedUrl { get; } = Url + FeedFileName;

    private static string EnsureTrailingSlash(string url) => url.TrimEnd('/') + "/";
}
