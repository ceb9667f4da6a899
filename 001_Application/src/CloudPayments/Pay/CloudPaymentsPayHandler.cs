/*
 * Handles a CloudPayments success notification by marking the matching pending payment Paid and
 * passing it to the subscription billing service. A transaction already stored as Paid is skipped.
 * Otherwise the Pending payment is found by invoice id, and its amount, currency and account are
 * compared with the notification. Only a Payment operation with status Completed or Authorized is
 * applied. The payment changes are persisted by a single SaveChangesAsync after the billing call,
 * and every branch returns Registered.
 */
using Application.Billing;
using Data;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace Application.CloudPayments.Pay;

public class CloudPaymentsPayHandler : IRequestHandler<CloudPaymentsPayCommand, CloudPaymentsPayResult>
{
    private readonly SayPlusDbContext _db;
    private readonly SubscriptionBillingService _billing;
    private readonly ILogger<CloudPaymentsPayHandler> _logger;

    public CloudPaymentsPayHandler(SayPlusDbContext db, SubscriptionBillingService billing, ILogger<CloudPaymentsPayHandler> logger)
    {
        _db = db;
        _billing = billing;
        _logger = logger;
    }

    public async Task<CloudPaymentsPayResult> Handle(CloudPaymentsPayCommand command, CancellationToken cancellationToken)
    {
        var input = command.Input;

        if (input.TransactionId == null)
        {
            _logger.LogWarning("Pay no-op: TransactionId is missing");
            return Registered();
        }

        var providerPaymentId = input.TransactionId.Value.ToString(CultureInfo.InvariantCulture);
        var processedPayment = await _db.Payments.FirstOrDefaultAsync(
            p => p.Provider == PaymentProvider.CloudPayments && p.ProviderPaymentId == providerPaymentId,
            cancellationToken);

        // Only Paid counts as already processed here, so a transaction id stored on a Failed
        // payment does not stop the notification. It still goes on only if a Pending payment
        // matches the invoice.
        if (processedPayment?.Status == PaymentStatus.Paid)
        {
            return Registered();
        }

        if (string.IsNullOrWhiteSpace(input.InvoiceId))
        {
            _logger.LogWarning("Pay no-op: InvoiceId is missing for TransactionId {TransactionId}", input.TransactionId);
            return Registered();
        }

        var pending = await _db.Payments.FirstOrDefaultAsync(
            p => p.ExternalId == input.InvoiceId
                 && p.Status == PaymentStatus.Pending
                 && p.Provider == PaymentProvider.CloudPayments,
            cancellationToken);

        if (pending == null)
        {
            _logger.LogWarning("Pay no-op: pending payment not found for InvoiceId {InvoiceId}", input.InvoiceId);
            return Registered();
        }

        if (!IsPaymentValid(input, pending)) return Registered();

        if (!IsSuccessfulPaymentNotification(input))
        {
            _logger.LogWarning(
                "Pay no-op: unsupported Status {Status} or OperationType {OperationType}",
                input.Status,
                input.OperationType);
            return Registered();
        }

        var paidAt = DateTime.UtcNow;
        pending.Status = PaymentStatus.Paid;
        // Unlike the failure path, the provider id and subscription id are overwritten. FailedAt
        // is cleared so a Paid payment carries no failure time.
        pending.ProviderPaymentId = providerPaymentId;
        pending.ProviderSubscriptionId = input.SubscriptionId;
        pending.PaidAt = paidAt;
        pending.UpdatedAt = paidAt;
        pending.FailedAt = null;

        // The payment is handed over already in Paid state with its new ids. Nothing is saved
        // until SaveChangesAsync below, so an exception from the billing call leaves the payment
        // change unsaved.
        await _billing.ApplyPaidPaymentAsync(
            pending,
            PaymentProvider.CloudPayments,
            input.SubscriptionId,
            cancellationToken);

        await _db.SaveChangesAsync(cancellationToken);

        return Registered();
    }

    private bool IsPaymentValid(CloudPaymentsPayInput input, Payment pending)
    {
        if (input.Amount == null || pending.AmountMinor != BillingPeriodCalculator.AmountToMinor(input.Amount.Value))
        {
            _logger.LogWarning("Pay no-op: amount mismatch for InvoiceId {InvoiceId}", input.InvoiceId);
            return false;
        }

        if (!string.Equals(input.Currency ?? pending.Currency, pending.Currency, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Pay no-op: currency mismatch for InvoiceId {InvoiceId}", input.InvoiceId);
            return false;
        }

        // As with the currency check, a missing or unparseable AccountId does not reject the
        // payment.
        if (input.AccountId != null && Guid.TryParse(input.AccountId, out var accountId) && accountId != pending.UserId)
        {
            _logger.LogWarning("Pay no-op: AccountId mismatch for InvoiceId {InvoiceId}", input.InvoiceId);
            return false;
        }

        return true;
    }

    private static bool IsSuccessfulPaymentNotification(CloudPaymentsPayInput input)
    {
        // Both fields are compared ignoring case. For example, OperationType payment with Status
        // authorized passes, while a Refund operation or a Declined status is rejected.
        return string.Equals(input.OperationType, "Payment", StringComparison.OrdinalIgnoreCase)
               && (string.Equals(input.Status, "Completed", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(input.Status, "Authorized", StringComparison.OrdinalIgnoreCase));
    }

    private static CloudPaymentsPayResult Registered()
    {
        return new CloudPaymentsPayResult(CloudPaymentsPayCodes.Registered);
    }
}
