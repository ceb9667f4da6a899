/*
 * API base URL from Api:BaseUrl, trailing slashes trimmed, else localhost.
 */
namespace Desktop.Config;

public static class ApiSettings
{
    public static string BaseUrl { get; } =
        DesktopAppConfiguration.Instance["Api:BaseUrl"]?.TrimEnd('/')
        ?? "http://localhost:5218";
}
