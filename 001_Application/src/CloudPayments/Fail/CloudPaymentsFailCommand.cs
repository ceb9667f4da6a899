using System.Text.Json.Serialization;
using FluentValidation;
using MediatR;

namespace Application.CloudPayments.Fail;

/// <summary>
/// Mirrors the pay command so both webhooks bind the same core fields.
/// </summary>
public record CloudPaymentsFailCommand(CloudPaymentsFailInput Input) : IRequest<CloudPaymentsFailResult>;

/// <summary>
/// Reason and ReasonCode are the only additions over the pay input and are used only for logging.
/// </summary>
public record CloudPaymentsFailInput(
    [property: JsonPropertyName("TransactionId")] long? TransactionId,
    [property: JsonPropertyName("Amount")] decimal? Amount,
    [property: JsonPropertyName("Currency")] string? Currency,
    [property: JsonPropertyName("InvoiceId")] string? InvoiceId,
    [property: JsonPropertyName("AccountId")] string? AccountId,
    [property: JsonPropertyName("SubscriptionId")] string? SubscriptionId,
    [property: JsonPropertyName("Status")] string? Status,
    [property: JsonPropertyName("OperationType")] string? OperationType,
    [property: JsonPropertyName("Email")] string? Email,
    [property: JsonPropertyName("Description")] string? Description,
    [property: JsonPropertyName("Token")] string? Token,
    [property: JsonPropertyName("Reason")] string? Reason,
    [property: JsonPropertyName("ReasonCode")] string? ReasonCode
);
