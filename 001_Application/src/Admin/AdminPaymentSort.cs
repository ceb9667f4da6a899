namespace Application.Admin;

/// <summary>
/// Sort order for the admin payment list, by creation time.
/// </summary>
public enum AdminPaymentSort
{
    Newest,
    Oldest,
}
