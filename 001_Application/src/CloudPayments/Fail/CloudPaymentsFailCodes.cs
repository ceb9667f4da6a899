namespace Application.CloudPayments.Fail;

/// <summary>
/// CloudPayments <b>Fail</b> notification response codes.
/// </summary>
public static class CloudPaymentsFailCodes
{
    /// <summary>0 — notification registered.</summary>
    public const int Registered = 0;
}
