namespace Application.Admin;

/// <summary>
/// Sort order for the admin payment list, by payment time (PaidAt, else CreatedAt).
/// </summary>
public enum AdminPaymentSort
{
    Newest,
    Oldest,
}
