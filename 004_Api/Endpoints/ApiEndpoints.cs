using Application.Abstractions;
using Application.Accounts;
using Application.Auth;
using Application.TranscribeAudio;
using Application.TransformText;
using Data;
using MediatR;

namespace Api.Endpoints;

/// <summary>
/// The desktop's calls: PIN sign-in, account profile, transform, transcribe and the browser
/// login code. Refusals answer {"code", "message"} with a Russian message.
/// </summary>
public static class ApiEndpoints
{
    public sealed record ApiError(string Code, string Message);

    public sealed record LoginCodeBody(string? ReturnPath);

    public static WebApplication MapApiEndpoints(this WebApplication app)
    {
        var auth = app.MapGroup("/api/auth");
        auth.MapPost("/request-pin", async (GeneratePinCodeRequest request, ISender sender, CancellationToken ct) =>
        {
            var response = await sender.Send(request, ct);
            // Failures answer 400 with the handler's own response, not with ApiError.
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });
        auth.MapPost("/verify-pin", async (ValidatePinCodeRequest request, ISender sender, CancellationToken ct) =>
        {
            var response = await sender.Send(request, ct);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        });
        auth.MapPost("/login-code", async (LoginCodeBody body, ICurrentUserService currentUser, ISender sender, CancellationToken ct) =>
        {
            // An unreadable id claim goes on to the handler as Guid.Empty instead of stopping
            // here.
            var request = new CreateLoginCodeRequest { UserId = currentUser.GetUserId() ?? Guid.Empty, ReturnPath = body.ReturnPath };
            var response = await sender.Send(request, ct);
            return response.Success ? Results.Ok(response) : Results.BadRequest(response);
        }).RequireAuthorization();

        // Everything under /api outside the auth group needs a token. The login-code route has its
        // own RequireAuthorization.
        var api = app.MapGroup("/api").RequireAuthorization();
        api.MapGet("/account", async (ICurrentUserService currentUser, SayPlusDbContext db, CancellationToken ct) =>
            Results.Ok(await AccountProfileQuery.GetAsync(db, RequireUserId(currentUser), ct)));
        api.MapPost("/transform", TransformAsync);
        // Antiforgery is off for this multipart post, which the desktop sends with a bearer token.
        api.MapPost("/transcribe", TranscribeAsync).DisableAntiforgery();
        return app;
    }

    private static async Task<IResult> TransformAsync(
        TransformTextCommand command, ICurrentUserService currentUser, SayPlusDbContext db, ISender sender, CancellationToken ct)
    {
        var userId = RequireUserId(currentUser);
        // Checked in this order: no subscription also reads as "limit reached" in the quota queries.
        var subscription = await UserSubscriptionQuery.GetAsync(db, userId, ct);
        if (subscription is null || !UserSubscriptionQuery.IsActive(subscription))
            return Error(StatusCodes.Status403Forbidden, "subscription_inactive", "Подписка не активна. Оформите подписку, чтобы пользоваться чисткой речи.");
        if ((await AccountSmartEditQuotaQuery.GetAsync(db, userId, ct)).IsLimitReached)
            return Error(StatusCodes.Status429TooManyRequests, "smart_edit_limit", "Лимит грамотных правок исчерпан.");
        if ((await AccountTokenQuotaQuery.GetAsync(db, userId, ct)).IsLimitReached)
            return Error(StatusCodes.Status429TooManyRequests, "token_limit", "Лимит токенов исчерпан.");

        try
        {
            // The Russian-text check happens inside the handler, so it runs only after all the
            // quotas have passed.
            return Results.Ok(await sender.Send(command, ct));
        }
        catch (RussianTextRequiredException ex)
        {
            return Error(StatusCodes.Status422UnprocessableEntity, "russian_text_required", ex.Message);
        }
        catch (ArgumentException)
        {
            // Any ArgumentException from the handler is reported as empty text.
            return Error(StatusCodes.Status400BadRequest, "bad_request", "Пустой текст.");
        }
    }

    private static async Task<IResult> TranscribeAsync(
        HttpRequest request, ICurrentUserService currentUser, SayPlusDbContext db, ISender sender, CancellationToken ct)
    {
        var userId = RequireUserId(currentUser);
        // The quota is checked before the form is read, so a user over the limit is refused
        // without the upload being read.
        if ((await AudioSecondsQuotaQuery.GetAsync(db, userId, ct)).IsLimitReached)
            return Error(StatusCodes.Status429TooManyRequests, "audio_seconds_limit", "Лимит минут распознавания исчерпан.");

        var form = request.HasFormContentType ? await request.ReadFormAsync(ct) : null;
        var file = form?.Files["audio"];
        if (file is null || file.Length == 0)
            return Error(StatusCodes.Status400BadRequest, "bad_request", "Пустой звук.");

        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer, ct);
        // "terms" repeats once per term in the form, and blank entries are dropped.
        var terms = form!["terms"].Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!).ToList();
        TranscribeAudioResult result;
        try
        {
            result = await sender.Send(new TranscribeAudioCommand(buffer.ToArray(), file.FileName, terms), ct);
        }
        catch (ArgumentException)
        {
            return Error(StatusCodes.Status400BadRequest, "bad_request", "Ожидается звук в формате WAV.");
        }

        // Seconds are recorded only after a successful recognition, so a refused WAV uses none of
        // the quota.
        await AudioUsageRecorder.RecordAsync(db, userId, result.Seconds, ct);
        return Results.Ok(result);
    }

    /// <summary>
    /// Throws instead of carrying on without a user.
    /// </summary>
    private static Guid RequireUserId(ICurrentUserService currentUser) =>
        currentUser.GetUserId() ?? throw new UnauthorizedAccessException();

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new ApiError(code, message), statusCode: status);
}
