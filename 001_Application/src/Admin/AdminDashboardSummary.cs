namespace Application.Admin;

/// <summary>
/// Snapshot of admin dashboard figures. Money totals are lists rather than one number, one entry
/// per currency, so amounts in different currencies are never summed together; daily series cover
/// DailyWindowDays, which can differ from PeriodDays.
/// </summary>
public sealed record AdminDashboardSummary(
    int PeriodDays,
    int DailyWindowDays,
    int UsersTotal,
    int UsersNew7Days,
    int UsersNewInPeriod,
    int UsersWithoutSubscription,
    int NewUsersInPeriodWithPayment,
    int ActivePaidSubscriptions,
    int ActiveTrialSubscriptions,
    int ExpiredTrialSubscriptions,
    int ExpiredPaidSubscriptions,
    int ActivePaidWithoutAutoRenew,
    IReadOnlyList<AdminPlanCountRow> ActivePaidByPlan,
    IReadOnlyList<AdminMoneyTotal> PaidInPeriod,
    int PaidPaymentsCount,
    int FailedPaymentsCount,
    int RefundedPaymentsCount,
    IReadOnlyList<AdminMoneyTotal> MonthlyRecurringRevenue,
    int TokensInPeriod,
    int UsageRecordsInPeriod,
    double AudioSecondsInPeriod,
    int AudioUsagesInPeriod,
    IReadOnlyList<AdminTopTokenUser> TopTokenUsers,
    IReadOnlyList<AdminDailyPoint> NewUsersByDay,
    IReadOnlyList<AdminAudioDailyPoint> AudioSecondsByDay);
