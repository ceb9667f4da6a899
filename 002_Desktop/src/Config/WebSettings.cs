namespace Desktop.Config;

/// <summary>
/// BaseUrl is read once, and the page URLs are rebuilt from it on each access.
/// </summary>
public static class WebSettings
{
    /// <summary>Публичный корень сайта без завершающего «/»; читается из Web:BaseUrl.</summary>
    public static string BaseUrl { get; } =
        DesktopAppConfiguration.Instance["Web:BaseUrl"]?.TrimEnd('/') ?? "https://dictation.example";

    /// <summary>URL страницы подписки.</summary>
    public static string SubscribeUrl => BaseUrl + "/Account/Subscribe";

    /// <summary>Страница «Как пользоваться».</summary>
    public static string HelpUrl => BaseUrl + "/help";
}
