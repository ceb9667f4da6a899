using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Desktop.Config;

namespace Desktop.Services;

/// <summary>
/// Opens the site already signed in: the server gives a one-time code for the app's token, and
/// the browser redeems it on the site's page.
/// </summary>
public sealed class WebBrowserLoginClient : IDisposable
{
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(ApiSettings.BaseUrl + "/"),
        Timeout = TimeSpan.FromSeconds(30),
    };

    private sealed record LoginCodeResponse(bool Success, string? Message, string? Code);

    public void SetBearerToken(string? token)
    {
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    public async Task<(bool Success, string Message, string? LoginCode)> CreateLoginCodeAsync(string returnPath)
    {
        try
        {
            using var response = await _http.PostAsync("api/auth/login-code", SayPlusApiClient.JsonContent(new { returnPath }))
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return (false, "Вход устарел. Войдите в аккаунт заново.", null);
            }

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<LoginCodeResponse>(json, SayPlusApiClient.JsonOptions);
            return result is null
                ? (false, $"Сервер ответил ошибкой ({(int)response.StatusCode}).", null)
                : (result.Success, result.Message ?? string.Empty, result.Success ? result.Code : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (false, AuthService.ServerUnreachableMessage, null);
        }
    }

    /// <summary>The site's page that redeems the code, signs the browser in and goes on to the return path.</summary>
    public static string BuildBrowserLoginUrl(string code)
    {
        return WebSettings.BaseUrl + "/Account/LoginWithCode?code=" + Uri.EscapeDataString(code);
    }

    public void Dispose() => _http.Dispose();
}
