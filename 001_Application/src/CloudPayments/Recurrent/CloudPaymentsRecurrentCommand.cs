using MediatR;

namespace Application.CloudPayments.Recurrent;

/// <summary>
/// Recurrents notification: the Subscription's Status changed (we act on Active and
/// Cancelled), so mirror it into AutoRenewEnabled/AutoRenewCanceledAt. A no-op for
/// non-billing Recurrents (no CP Id, unknown sub, mismatched AccountId, unsupported
/// status) still returns code 0. Idempotent: unchanged values skip the DB write.
/// </summary>
public record CloudPaymentsRecurrentCommand(CloudPaymentsRecurrentInput Input) : IRequest<CloudPaymentsRecurrentResult>;
