/*
 * Checks that the admin dashboard and the admin payment list keep trial subscriptions apart from
 * paid ones. It seeds one trial user and one paid Pro user, one paid payment and one pending
 * payment. It then reads both admin queries from the same context.
 */
using Application.Admin;
using Data;
using Domain;
using Xunit;

namespace Application.Tests;

public class AdminTests(PgDatabase pg) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task DashboardAndPaymentList_CountTrialsApartFromPaidPlans()
    {
        // One timestamp is shared by every row, so each subscription is active at query time and
        // each payment falls inside the 30-day dashboard window.
        var now = DateTime.UtcNow;
        await using var db = pg.NewContext();
        var trialUser = new AppUser { Id = Guid.NewGuid(), UserName = "t@x.ru", Email = "t@x.ru", CreatedAt = now };
        var paidUser = new AppUser { Id = Guid.NewGuid(), UserName = "p@x.ru", Email = "p@x.ru", CreatedAt = now };
        db.Users.AddRange(trialUser, paidUser);
        db.Subscriptions.AddRange(
            new Subscription { Id = Guid.NewGuid(), UserId = trialUser.Id, PlanId = PlanType.Trial, StartedAt = now, ExpiresAt = now.AddDays(14), CreatedAt = now },
            new Subscription { Id = Guid.NewGuid(), UserId = paidUser.Id, PlanId = PlanType.Pro, BillingPeriod = BillingPeriod.Monthly, StartedAt = now, ExpiresAt = now.AddMonths(1), CreatedAt = now });
        // The pending Start payment belongs to the trial user. It should appear in the list's
        // total and pending counts, but never in the paid counts or revenue.
        db.Payments.AddRange(
            new Payment { Id = Guid.NewGuid(), UserId = paidUser.Id, PlanId = PlanType.Pro, AmountMinor = PlanCatalogPrices.ProMonthlyMinor, Status = PaymentStatus.Paid, PaidAt = now, CreatedAt = now },
            new Payment { Id = Guid.NewGuid(), UserId = trialUser.Id, PlanId = PlanType.Start, AmountMinor = PlanCatalogPrices.StartMonthlyMinor, Status = PaymentStatus.Pending, CreatedAt = now });
        await db.SaveChangesAsync();

        var summary = await AdminDashboardQuery.GetAsync(db, 30);
        // Each side of the comparison is a three-part tuple, so one assert checks paid
        // subscriptions, trial subscriptions and paid payments together.
        Assert.Equal((1, 1, 1), (summary.ActivePaidSubscriptions, summary.ActiveTrialSubscriptions, summary.PaidPaymentsCount));
        Assert.Equal(1990m, Assert.Single(summary.MonthlyRecurringRevenue).Amount);

        var page = await AdminPaymentListQuery.GetAsync(db, AdminPaymentListQuery.CreateDefaultFilter());
        // Two payments are listed in total. Only the paid one contributes to PaidTotals, which is
        // why that total has the same single amount as the dashboard revenue.
        Assert.Equal((2, 1, 1), (page.TotalCount, page.PaidCount, page.PendingCount));
        Assert.Equal(1990m, Assert.Single(page.PaidTotals).Amount);
    }
}
