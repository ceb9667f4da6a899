/*
 * Declares the MediatR request for a CloudPayments Pay notification, the input record it carries
 * and the integer code it answers with.
 */
using System.Text.Json.Serialization;
using MediatR;

namespace Application.CloudPayments.Pay;

public record CloudPaymentsPayCommand(CloudPaymentsPayInput Input) : IRequest<CloudPaymentsPayResult>;

/// <summary>
/// Constructor order must match the positional call in ParsePayInput. The JSON names repeat the
/// property names, so JSON binding uses the same spelling.
/// </summary>
public record CloudPaymentsPayInput(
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
    [property: JsonPropertyName("Token")] string? Token
);

public record CloudPaymentsPayResult(int Code);
