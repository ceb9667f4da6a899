namespace Application.CloudPayments.Pay;

/// <summary>
/// CloudPayments <b>Pay</b> notification response codes.
/// </summary>
public static class CloudPaymentsPayCodes
{
    /// <summary>0 — notification registered.</summary>
    public const int Registered = 0;
}
