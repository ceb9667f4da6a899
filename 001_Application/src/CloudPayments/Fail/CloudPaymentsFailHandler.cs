/*
 * Handles a CloudPayments failure notification by marking the matching pending payment Failed.
 * Transactions already stored on a Paid or Failed payment are skipped. Otherwise the Pending
 * payment is found by invoice id, and its amount, currency and account are compared with the
 * notification. Only a Payment operation is applied. Every branch returns the same Registered
 * result, and rejected notifications are only logged.
 */
using Application.Billing;
using Data;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace Application.CloudPayments.Fail;

public class CloudPaymentsFailHandler : IRequestHandler<CloudPaymentsFailCommand, CloudPaymentsFailResult>
{
    private readonly SayPlusDbContext _db;
    private readonly ILogger<CloudPaymentsFailHandler> _logger;

    public CloudPaymentsFailHandler(SayPlusDbContext db, ILogger<CloudPaymentsFailHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<CloudPaymentsFailResult> Handle(CloudPaymentsFailCommand command, CancellationToken cancellationToken)
    {
        var input = command.Input;

        // Without a transaction id there is no key for the duplicate check below, so the
        // notification is dropped.
        if (input.TransactionId == null)
        {
            _logger.LogWarning("Fail no-op: TransactionId is missing");
            return Registered();
        }

        // Invariant formatting makes this string match provider ids that the pay handler stores,
        // since it formats them the same way.
        var providerPaymentId = input.TransactionId.Value.ToString(CultureInfo.InvariantCulture);
        var processedPayment = await _db.Payments.FirstOrDefaultAsync(
            p => p.Provider == PaymentProvider.CloudPayments && p.ProviderPaymentId == providerPaymentId,
            cancellationToken);

        // A repeated notification for a Paid or Failed transaction changes nothing. A null lookup
        // falls through, because its null-conditional status equals neither value.
        if (processedPayment?.Status == PaymentStatus.Paid)
        {
            return Registered();
        }

        if (processedPayment?.Status == PaymentStatus.Failed)
        {
            return Registered();
        }

        if (string.IsNullOrWhiteSpace(input.InvoiceId))
        {
            _logger.LogWarning("Fail no-op: InvoiceId is missing for TransactionId {TransactionId}", input.TransactionId);
            return Registered();
        }

        // Only a Pending CloudPayments payment with this invoice id can be failed.
        var pending = await _db.Payments.FirstOrDefaultAsync(
            p => p.ExternalId == input.InvoiceId
                 && p.Status == PaymentStatus.Pending
                 && p.Provider == PaymentProvider.CloudPayments,
            cancellationToken);

        if (pending == null)
        {
            _logger.LogWarning("Fail no-op: pending payment not found for InvoiceId {InvoiceId}", input.InvoiceId);
            return Registered();
        }

        if (!IsPaymentValid(input, pending)) return Registered();

        if (!IsFailedPaymentNotification(input))
        {
            _logger.LogWarning("Fail no-op: unsupported OperationType {OperationType}", input.OperationType);
            return Registered();
        }

        _logger.LogInformation(
            "Fail registered for InvoiceId {InvoiceId}: Reason {Reason}, ReasonCode {ReasonCode}",
            input.InvoiceId,
            input.Reason,
            input.ReasonCode);

        var failedAt = DateTime.UtcNow;
        // FailedAt and UpdatedAt share one timestamp. An existing provider id is kept, and only a
        // missing one is filled from this transaction.
        pending.Status = PaymentStatus.Failed;
        pending.FailedAt = failedAt;
        pending.UpdatedAt = failedAt;
        pending.ProviderPaymentId ??= providerPaymentId;

        await _db.SaveChangesAsync(cancellationToken);

        return Registered();
    }

    private bool IsPaymentValid(CloudPaymentsFailInput input, Payment pending)
    {
        // A missing amount fails validation. Otherwise the stored minor-unit amount must exactly
        // equal the converted notification amount.
        if (input.Amount == null || pending.AmountMinor != BillingPeriodCalculator.AmountToMinor(input.Amount.Value))
        {
            _logger.LogWarning("Fail no-op: amount mismatch for InvoiceId {InvoiceId}", input.InvoiceId);
            return false;
        }

        // A missing currency falls back to the stored one and so passes. For example, null against
        // RUB compares RUB with RUB, and rub also passes because case is ignored.
        if (!string.Equals(input.Currency ?? pending.Currency, pending.Currency, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Fail no-op: currency mismatch for InvoiceId {InvoiceId}", input.InvoiceId);
            return false;
        }

        // The check rejects only an AccountId that parses as a Guid and differs from the payment's
        // user. A missing or non-Guid AccountId passes.
        if (input.AccountId != null && Guid.TryParse(input.AccountId, out var accountId) && accountId != pending.UserId)
        {
            _logger.LogWarning("Fail no-op: AccountId mismatch for InvoiceId {InvoiceId}", input.InvoiceId);
            return false;
        }

        return true;
    }

    private static bool IsFailedPaymentNotification(CloudPaymentsFailInput input)
    {
        return string.Equals(input.OperationType, "Payment", StringComparison.OrdinalIgnoreCase);
    }

    private static CloudPaymentsFailResult Registered()
    {
        return new CloudPaymentsFailResult(CloudPaymentsFailCodes.Registered);
    }
}
