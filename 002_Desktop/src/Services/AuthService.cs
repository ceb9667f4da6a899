using System.Net.Http;
using System.Text.Json;

namespace Desktop.Services;

/// <summary>
/// Вход по email: сервер присылает пин-код в письме, пин-код обменивается на токен.
/// </summary>
public sealed class AuthService : IDisposable
{
    internal const string ServerUnreachableMessage = "Не удалось связаться с сервером. Проверьте подключение к интернету.";

    private readonly HttpClient _http;

    public AuthService(string baseUrl)
    {
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    private sealed record AuthResponse(bool Success, string? Message, string? Token);

    public async Task<(bool Success, string Message)> RequestPinAsync(string email)
    {
        var result = await PostAsync("api/auth/request-pin", new { email }).ConfigureAwait(false);
        return (result.Success, result.Message ?? string.Empty);
    }

    public async Task<(bool Success, string Message, string? Token)> VerifyPinAsync(string email, string pin)
    {
        var result = await PostAsync("api/auth/verify-pin", new { email, pinCode = pin }).ConfigureAwait(false);
        return (result.Success, result.Message ?? string.Empty, result.Success ? result.Token : null);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// The server answers both success and refusal with the same body; a network failure or an
    /// unreadable answer becomes a failure with a message for the user.
    /// </summary>
    private async Task<AuthResponse> PostAsync(string path, object body)
    {
        try
        {
            using var response = await _http.PostAsync(path, SayPlusApiClient.JsonContent(body)).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<AuthResponse>(json, SayPlusApiClient.JsonOptions);
            return result ?? new AuthResponse(false, $"Сервер ответил ошибкой ({(int)response.StatusCode}).", null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new AuthResponse(false, ServerUnreachableMessage, null);
        }
    }
}
