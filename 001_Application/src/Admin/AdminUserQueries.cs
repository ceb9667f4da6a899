/*
 * Defines the user subscription statuses and list sort orders used by admin views.
 */
namespace Application.Admin;

public enum AdminUserStatus
{
    NoSubscription,
    ActivePaid,
    ActiveTrial,
    ExpiredTrial,
    ExpiredPaid
}

public enum AdminUserSort
{
    Newest,
    Oldest,
    Email,
    ExpiresSoonest
}
