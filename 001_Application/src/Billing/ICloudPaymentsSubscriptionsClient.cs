namespace Application.Billing;

/// <summary>
/// Client for CloudPayments' subscription server-to-server API.
/// </summary>
public interface ICloudPaymentsSubscriptionsClient
{
    /// <summary>
    /// CloudPayments' <c>POST /subscriptions/cancel</c>.
    /// </summary>
    Task<CloudPaymentsApiResult> CancelSubscriptionAsync(string providerSubscriptionId, CancellationToken cancellationToken = default);
}
