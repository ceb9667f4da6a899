namespace Application.CloudPayments.Check;

/// <summary>
/// Поля из form-urlencoded webhook CloudPayments (Check).
/// </summary>
public record CloudPaymentsCheckInput(
    long? TransactionId,
    decimal? Amount,
    string? Currency,
    string? InvoiceId,
    string? AccountId,
    string? SubscriptionId,
    string? Email,
    string? Description);

/// <summary>
/// Numeric code for the provider's Check reply, where 0 means accept.
/// </summary>
public record CloudPaymentsCheckResult(int Code);
