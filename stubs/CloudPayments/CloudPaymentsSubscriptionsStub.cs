// Stand-in for CloudPayments' subscription API (POST /subscriptions/cancel), which cannot be
// reached from here. It never reports a payment: payments arrive only as the provider's
// notifications.
using Application.Billing;
using Data;
using Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Stubs.CloudPayments;

/// <summary>
/// Answers a cancel from the subscription ids that CloudPayments' own Pay notifications have
/// brought in (the paid payments recorded with that id); any other id is unknown to it.
/// </summary>
public sealed class CloudPaymentsSubscriptionsStub(
    SayPlusDbContext db,
    IOptions<CloudPaymentsOptions> options) : ICloudPaymentsSubscriptionsClient
{
    public async Task<CloudPaymentsApiResult> CancelSubscriptionAsync(
        string providerSubscriptionId,
        CancellationToken cancellationToken = default)
    {
        // The real API authenticates with PublicId:ApiSecret, so without both nothing is sent.
        var settings = options.Value;
        if (string.IsNullOrWhiteSpace(settings.PublicId) || string.IsNullOrWhiteSpace(settings.ApiSecret))
            return new CloudPaymentsApiResult(false, null, false);

        var seen = await db.Payments.AnyAsync(
            p => p.Provider == PaymentProvider.CloudPayments
                 && p.Status == PaymentStatus.Paid
                 && p.ProviderSubscriptionId == providerSubscriptionId,
            cancellationToken);

        return seen
            ? new CloudPaymentsApiResult(true, null, true)
            : new CloudPaymentsApiResult(false, "Подписка не найдена в CloudPayments.", true);
    }
}
