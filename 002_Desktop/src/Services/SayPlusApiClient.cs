/*
 * Talks to the server through one HttpClient with a base address and an optional bearer token.
 * Each call sends JSON or a multipart form, and ReadAsync turns the answer into a typed body or
 * into a SayPlusApiException that carries the status, the server's code and its message. The
 * Is…Exception helpers let callers sort those exceptions by status or by code. GetAccountAsync
 * turns failures into null; the other calls let errors out.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Application.TransformText;

namespace Desktop.Services;

/// <summary>
/// The server's error answer: HTTP status, the machine code and the Russian message for the user.
/// </summary>
public sealed class SayPlusApiException(HttpStatusCode statusCode, string? code, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;

    public string? Code { get; } = code;
}

/// <summary>
/// Клиент API сервера: аккаунт, чистка и перевод текста, распознавание звука.
/// </summary>
public sealed class SayPlusApiClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the enum converter sends and
    /// reads enums such as the cleanup mode by name instead of by number.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HttpClient _http;

    public SayPlusApiClient(string baseUrl)
    {
        // The trailing slash makes relative paths append: with a base ending in /v1, "api/account"
        // resolves under /v1/ instead of replacing the v1 segment.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>Учётная запись и подписка, как их отдаёт сервер.</summary>
    public sealed class AccountInfo
    {
        public string? PlanName { get; set; }
        public DateTime? SubscriptionExpiresAt { get; set; }
        public int SmartEditCount { get; set; }
        public int? SmartEditLimit { get; set; }
        public int? RemainingPercent { get; set; }
        public bool AllowsTranslation { get; set; }
        public double AudioSecondsUsed { get; set; }
        public int? AudioSecondsLimit { get; set; }
    }

    private sealed record TransformResponse(
        string Text,
        int? RemainingPercent,
        string? ContextCandidateDecision,
        IReadOnlyList<CleanupDoubt>? Doubts);

    private sealed record TranscribeResponse(string? Text);

    private sealed record ErrorResponse(string? Code, string? Message);

    public void SetBearerToken(string? token)
    {
        // A blank token removes the header, so later requests go out without sign-in.
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// The account, or null when it could not be had (no network, a refusal, a broken answer);
    /// only a cancellation by the caller is thrown.
    /// </summary>
    public async Task<AccountInfo?> GetAccountAsync(CancellationToken cancellationToken = default)
    {
        // An OperationCanceledException while the caller's token is not cancelled comes from the
        // 60-second timeout, so it counts as no answer, like network and server errors; a
        // cancellation by the caller is rethrown.
        try
        {
            using var response = await _http.GetAsync("api/account", cancellationToken).ConfigureAwait(false);
            return await ReadAsync<AccountInfo>(response).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested
            && ex is HttpRequestException or SayPlusApiException or JsonException or OperationCanceledException)
        {
            return null;
        }
    }

    public async Task<(string Text, int? RemainingPercent, string? ContextCandidate, IReadOnlyList<CleanupDoubt> Doubts)> TransformAsync(
        string text,
        CleanupModeId cleanupMode,
        TranslationTargetId translation,
        IReadOnlyList<string> terms,
        DictationContext? context = null)
    {
        // The anonymous object's properties become camelCase fields; a null context is still sent,
        // as null.
        var body = new { text, cleanupMode, translation, terms, context };
        using var response = await _http.PostAsync("api/transform", JsonContent(body)).ConfigureAwait(false);
        var result = await ReadAsync<TransformResponse>(response).ConfigureAwait(false);
        // A missing doubts list becomes empty, so callers need no null check.
        return (result.Text, result.RemainingPercent, result.ContextCandidateDecision, result.Doubts ?? []);
    }

    /// <summary>
    /// Recognition on the server: a WAV and the user's terms give the text; the seconds are
    /// counted against the plan there.
    /// </summary>
    public async Task<string> TranscribeAsync(
        byte[] wav,
        IReadOnlyList<string> terms,
        CancellationToken cancellationToken = default)
    {
        using var form = new MultipartFormDataContent();
        var audio = new ByteArrayContent(wav);
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(audio, "audio", "audio.wav");
        // Each term is its own form part under the same name "terms", so the server gets a
        // repeated field; with no terms only the audio part is sent.
        foreach (var term in terms)
        {
            form.Add(new StringContent(term, Encoding.UTF8), "terms");
        }

        using var response = await _http.PostAsync("api/transcribe", form, cancellationToken).ConfigureAwait(false);
        var result = await ReadAsync<TranscribeResponse>(response).ConfigureAwait(false);
        // A null text in a successful answer reads as empty.
        return result.Text ?? string.Empty;
    }

    /// <summary>
    /// Judged by status, not by code, so any 401 counts whether or not the body carried a code.
    /// </summary>
    public bool IsUnauthorizedException(Exception ex) =>
        ex is SayPlusApiException { StatusCode: HttpStatusCode.Unauthorized };

    public bool IsLanguageMismatchException(Exception ex) => HasCode(ex, "russian_text_required");

    public bool IsSmartEditLimitExceededException(Exception ex) => HasCode(ex, "smart_edit_limit");

    public bool IsTokenLimitExceededException(Exception ex) => HasCode(ex, "token_limit");

    public bool IsSubscriptionInactiveException(Exception ex) => HasCode(ex, "subscription_inactive");

    public bool IsAudioSecondsLimitExceededException(Exception ex) => HasCode(ex, "audio_seconds_limit");

    public void Dispose() => _http.Dispose();

    internal static StringContent JsonContent(object body) =>
        new(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");

    /// <summary>
    /// Reads a success body, or throws SayPlusApiException with the server's code and message.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        // The body is read before the status check so that an error answer's JSON can reach
        // ToException.
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw ToException(response.StatusCode, json);
        }

        // A body of literal null deserializes to null and is reported as an empty answer with the
        // success status.
        return JsonSerializer.Deserialize<T>(json, JsonOptions)
            ?? throw new SayPlusApiException(response.StatusCode, null, "Сервер прислал пустой ответ.");
    }

    private static SayPlusApiException ToException(HttpStatusCode status, string json)
    {
        ErrorResponse? error = null;
        try
        {
            // A blank or non-JSON error body leaves error null; the message then comes from the
            // status alone.
            error = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<ErrorResponse>(json, JsonOptions);
        }
        catch (JsonException)
        {
        }

        // For example, a 503 with no message gives "Сервер ответил ошибкой (503)."; a 401 with no
        // message asks for sign-in.
        var message = string.IsNullOrWhiteSpace(error?.Message)
            ? status == HttpStatusCode.Unauthorized
                ? "Требуется вход в аккаунт."
                : $"Сервер ответил ошибкой ({(int)status})."
            : error!.Message!;
        return new SayPlusApiException(status, error?.Code, message);
    }

    /// <summary>
    /// Ordinal comparison: codes must match exactly, case included; a non-API exception or a null
    /// code never matches.
    /// </summary>
    private static bool HasCode(Exception ex, string code) =>
        ex is SayPlusApiException apiException && string.Equals(apiException.Code, code, StringComparison.Ordinal);
}
