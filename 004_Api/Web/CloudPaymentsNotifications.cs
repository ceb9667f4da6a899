using System.Text;
using Application.Abstractions;
using Application.CloudPayments;
using Application.CloudPayments.Check;
using Application.CloudPayments.Fail;
using Application.CloudPayments.Pay;
using Application.CloudPayments.Recurrent;
using MediatR;

namespace Api.Web;

/// <summary>
/// CloudPayments' Check, Pay, Fail and Recurrent notifications: the raw form body is verified,
/// parsed, sent as the matching command and answered with {"code": N}.
/// </summary>
internal static class CloudPaymentsNotifications
{
    public static void Map(IEndpointRouteBuilder app)
    {
        var notifications = app.MapGroup("/api/cloudpayments").AllowAnonymous();
        notifications.MapPost("/check", (HttpRequest request, ICloudPaymentsHmacValidator hmac, IMediator mediator) =>
            Handle(request, hmac, async (body, ct) =>
                (await mediator.Send(new CloudPaymentsCheckCommand(CloudPaymentsFormParser.ParseCheckInput(body)), ct)).Code));
        notifications.MapPost("/pay", (HttpRequest request, ICloudPaymentsHmacValidator hmac, IMediator mediator) =>
            Handle(request, hmac, async (body, ct) =>
                (await mediator.Send(new CloudPaymentsPayCommand(CloudPaymentsFormParser.ParsePayInput(body)), ct)).Code));
        notifications.MapPost("/fail", (HttpRequest request, ICloudPaymentsHmacValidator hmac, IMediator mediator) =>
            Handle(request, hmac, async (body, ct) =>
                (await mediator.Send(new CloudPaymentsFailCommand(CloudPaymentsFormParser.ParseFailInput(body)), ct)).Code));
        notifications.MapPost("/recurrent", (HttpRequest request, ICloudPaymentsHmacValidator hmac, IMediator mediator) =>
            Handle(request, hmac, async (body, ct) =>
                (await mediator.Send(new CloudPaymentsRecurrentCommand(CloudPaymentsFormParser.ParseRecurrentInput(body)), ct)).Code));
    }

    /// <summary>
    /// The signature is checked over the body bytes exactly as received, before anything is
    /// parsed; a notification that fails it is refused with 401 and changes nothing.
    /// </summary>
    private static async Task<IResult> Handle(
        HttpRequest request, ICloudPaymentsHmacValidator hmac, Func<string, CancellationToken, Task<int>> send)
    {
        var ct = request.HttpContext.RequestAborted;
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer, ct);
        var body = buffer.ToArray();

        if (!hmac.IsValid(request.Headers["Content-HMAC"], request.Headers["X-Content-HMAC"], body))
            return Results.Unauthorized();

        var code = await send(Encoding.UTF8.GetString(body), ct);
        return Results.Json(new { code });
    }
}
