/*
 * Lists the results a subscription cancel attempt can report: success or a reason it failed.
 */
namespace Application.Billing;

public enum SubscriptionCancelStatus
{
    Success,
    AlreadyCancelled,
    NoActivePaidSubscription,
    MissingProviderSubscriptionId,
    PaymentProviderNotConfigured,
    ProviderError
}
