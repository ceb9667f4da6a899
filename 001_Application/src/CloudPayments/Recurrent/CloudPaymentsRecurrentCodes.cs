namespace Application.CloudPayments.Recurrent;

/// <summary>
/// CloudPayments <b>Recurrent</b> notification response codes.
/// </summary>
public static class CloudPaymentsRecurrentCodes
{
    /// <summary>0 — notification registered.</summary>
    public const int Registered = 0;
}
