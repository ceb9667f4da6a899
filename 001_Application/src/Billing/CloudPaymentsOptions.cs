/*
 * Holds CloudPayments credentials under the section named by SectionName, and CheckHmac defaults
 * to true.
 */
namespace Application.Billing;

public sealed class CloudPaymentsOptions
{
    public const string SectionName = "CloudPayments";

    public string PublicId { get; set; } = string.Empty;

    public string ApiSecret { get; set; } = string.Empty;

    public bool CheckHmac { get; set; } = true;
}
