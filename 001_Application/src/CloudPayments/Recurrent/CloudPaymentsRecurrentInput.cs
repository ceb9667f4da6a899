/*
 * Recurrent fields as parsed from the form; ProviderSubscriptionId is filled from the form's Id
 * field.
 */
namespace Application.CloudPayments.Recurrent;

public record CloudPaymentsRecurrentInput(
    string? ProviderSubscriptionId,
    string? AccountId,
    string? Status,
    decimal? Amount,
    string? Currency,
    string? Email,
    string? Description,
    string? Interval,
    int? Period);
