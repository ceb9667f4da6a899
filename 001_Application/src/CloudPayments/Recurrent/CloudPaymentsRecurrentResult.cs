/*
 * Handler reply; the shown handler returns the Registered code on every path.
 */
namespace Application.CloudPayments.Recurrent;

public record CloudPaymentsRecurrentResult(int Code);
