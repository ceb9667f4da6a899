/*
 * Classifies Recurrent status strings. IsCancelled matches any value containing "Cancel" or
 * "Rejected" in any case, such as "Cancelled", while IsActive needs "Active" exactly apart from
 * case. Null or empty is neither.
 */
namespace Application.CloudPayments.Recurrent;

public static class CloudPaymentsRecurrentStatus
{
    public static bool IsCancelled(string? status) =>
        !string.IsNullOrEmpty(status)
        && (status.Contains("Cancel", StringComparison.OrdinalIgnoreCase)
            || status.Contains("Rejected", StringComparison.OrdinalIgnoreCase));

    public static bool IsActive(string? status) =>
        string.Equals(status, "Active", StringComparison.OrdinalIgnoreCase);
}
