/*
 * Reasons a paywall can be shown, including opening it manually.
 */
namespace Desktop.Helpers;

public enum PaywallReason
{
    Manual,
    TrialDaysLeft2,
    TrialDaysLeft1,
    TrialExpired,
    FreeDailyLimit,
    Blocked,
    TooManyConcurrentDevices,
    DeviceBlocked,
}
