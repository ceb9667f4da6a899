namespace Application.CloudPayments.Check;

/// <summary>
/// CloudPayments <b>Check</b> notification response codes.
/// </summary>
public static class CloudPaymentsCheckCodes
{
    /// <summary>0 — accept the payment.</summary>
    public const int Accepted = 0;
    /// <summary>10 — order not recognized.</summary>
    public const int OrderNotFound = 10;
    /// <summary>11 — payer's <c>AccountId</c> doesn't match order/account.</summary>
    public const int AccountMismatch = 11;
    /// <summary>12 — invalid amount / wrong currency.</summary>
    public const int AmountMismatch = 12;
    /// <summary>13 — unconditional reject / other error.</summary>
    public const int Rejected = 13;
}
