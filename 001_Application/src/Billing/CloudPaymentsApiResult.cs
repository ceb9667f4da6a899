namespace Application.Billing;

/// <summary>
/// Результат вызова API CloudPayments.
/// </summary>
public sealed record CloudPaymentsApiResult(
    bool Success,
    string? Message,
    bool IsConfigured);
