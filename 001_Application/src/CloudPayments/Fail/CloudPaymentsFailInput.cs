/*
 * Carries the fields of a failed-payment notification, including the reason text and code, plus a
 * result that holds one integer code.
 */
namespace Application.CloudPayments.Fail;

public record CloudPaymentsFailInput(
    long? TransactionId,
    decimal? Amount,
    string? Currency,
    string? InvoiceId,
    string? AccountId,
    string? SubscriptionId,
    string? Reason,
    int? ReasonCode,
    string? OperationType,
    string? Email,
    string? Description);

public record CloudPaymentsFailResult(int Code);
