/*
 * Exercises billing and quota rules against a real PostgreSQL database shared by the whole class,
 * so every case uses a fresh user id to keep its rows apart. Subscriptions are seeded through one
 * context, acted on through a second and read back through a third, so the assertions see stored
 * values rather than tracked entities. The cases cover trial creation, applying a paid payment,
 * token, audio and smart-edit quotas, and the form parser for payment-provider callbacks.
 */
using Application.Accounts;
using Application.Billing;
using Application.CloudPayments;
using Application.Subscriptions;
using Data;
using Domain;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Application.Tests;

public class BillingTests(PgDatabase pg) : IClassFixture<PgDatabase>
{
    /// <summary>
    /// Builds a subscription whose CreatedAt equals its start. Plan, billing period and auto-renew
    /// are left at their defaults unless the caller sets them.
    /// </summary>
    private static Subscription NewSubscription(Guid userId, PlanType plan, DateTime startedAt, DateTime expiresAt) => new()
    {
        Id = Guid.NewGuid(), UserId = userId, PlanId = plan, StartedAt = startedAt, ExpiresAt = expiresAt, CreatedAt = startedAt,
    };

    [Fact]
    public async Task TrialSubscriptionCreator_UsesSeededFourteenDayTrial()
    {
        await using var db = pg.NewContext();
        // The trial comes back only as an entity. The zero count below shows that the creator
        // neither adds it to the context nor saves it, so that is the caller's job.
        var trial = await TrialSubscriptionCreator.CreateAsync(db, Guid.NewGuid());

        Assert.Equal(PlanType.Trial, trial.PlanId);
        Assert.Equal(TimeSpan.FromDays(14), trial.ExpiresAt - trial.StartedAt);
        Assert.Equal(0, await db.Subscriptions.CountAsync(s => s.UserId == trial.UserId));
    }

    [Theory]
    [InlineData(null, PlanType.Start, false)]          // no subscription: a new one from now
    [InlineData(10, PlanType.Start, false)]            // early renewal: stacks on the time left
    [InlineData(-5, PlanType.Start, true)]             // after expiry: restarts from now
    [InlineData(10, PlanType.Free, true)]              // from Free to a paid plan: restarts
    public async Task ApplyPaidPayment_CreatesOrExtendsTheOneSubscription(int? daysLeft, PlanType existingPlan, bool restarts)
    {
        var userId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var oldStart = now.AddDays(-20);
        // With no existing subscription, oldExpiry is computed but never stored.
        var oldExpiry = now.AddDays(daysLeft ?? 0);
        await using (var seed = pg.NewContext())
        {
            if (daysLeft is not null)
                seed.Subscriptions.Add(NewSubscription(userId, existingPlan, oldStart, oldExpiry));
            await seed.SaveChangesAsync();
        }

        await using var db = pg.NewContext();
        var payment = new Payment
        {
            Id = Guid.NewGuid(), UserId = userId, PlanId = PlanType.Standard, BillingPeriod = BillingPeriod.Monthly,
            AmountMinor = PlanCatalogPrices.StandardMonthlyMinor, Status = PaymentStatus.Paid, CreatedAt = now,
        };
        db.Payments.Add(payment);
        // The provider subscription id includes the user id, so each theory row stores a different
        // id in the shared database.
        var subscription = await new SubscriptionBillingService(db)
            .ApplyPaidPaymentAsync(payment, PaymentProvider.CloudPayments, "sc_1" + userId);
        await db.SaveChangesAsync();

        await using var check = pg.NewContext();
        var stored = await check.Subscriptions.SingleAsync(s => s.UserId == userId);
        Assert.Equal(subscription.Id, payment.SubscriptionId);
        Assert.Equal(PlanType.Standard, stored.PlanId);
        Assert.True(stored.AutoRenewEnabled);
        // The extend case is 10 days left on Start. That keeps oldStart and moves expiry by one
        // month from oldExpiry (now+10d becomes now+10d+1 month). The other cases restart at now
        // and expire one month later.
        if (daysLeft is not null && !restarts)
        {
            Assert.Equal(oldStart, stored.StartedAt, TimeSpan.FromMilliseconds(1));
            Assert.Equal(oldExpiry.AddMonths(1), stored.ExpiresAt, TimeSpan.FromMilliseconds(1));
        }
        else
        {
            Assert.Equal(now, stored.StartedAt, TimeSpan.FromMinutes(1));
            Assert.Equal(stored.StartedAt.AddMonths(1), stored.ExpiresAt, TimeSpan.FromMilliseconds(1));
        }
    }

    [Fact]
    public async Task QuotaQueries_CountUsageSinceSubscriptionStartAgainstSeededLimits()
    {
        var userId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        await using var db = pg.NewContext();
        // The subscription started a day ago, so the 900 000-token row from three days ago falls
        // before it and is not counted. Only 400 000 + 100 000 = 500 000 tokens count.
        db.Subscriptions.Add(NewSubscription(userId, PlanType.Standard, now.AddDays(-1), now.AddDays(29)));
        db.Usages.AddRange(
            new Usage { Id = Guid.NewGuid(), UserId = userId, TotalTokens = 400_000, CreatedAt = now },
            new Usage { Id = Guid.NewGuid(), UserId = userId, TotalTokens = 100_000, CreatedAt = now },
            new Usage { Id = Guid.NewGuid(), UserId = userId, TotalTokens = 900_000, CreatedAt = now.AddDays(-3) });
        await db.SaveChangesAsync();
        // The stored duration reads back as 10 800.0, so the fraction of a second passed here is
        // dropped.
        await AudioUsageRecorder.RecordAsync(db, userId, 10_800.004, CancellationToken.None);

        var tokens = await AccountTokenQuotaQuery.GetAsync(db, userId, CancellationToken.None);
        // 500 000 of the 2 000 000 limit is used, leaving (2 000 000 − 500 000) / 2 000 000 = 75
        // percent.
        Assert.Equal((500_000, 2_000_000, 75, false), (tokens.TotalTokens, tokens.TokenLimit, tokens.RemainingPercent, tokens.IsLimitReached));

        var audio = await AudioSecondsQuotaQuery.GetAsync(db, userId, CancellationToken.None);
        Assert.Equal((10_800.0, 90, false), (audio.UsedSeconds, audio.RemainingPercent, audio.IsLimitReached));

        var edits = await AccountSmartEditQuotaQuery.GetAsync(db, userId, CancellationToken.None);
        // The expected count of 2 matches the two token rows dated after the subscription start.
        Assert.Equal((2, 3000, false), (edits.SmartEditCount, edits.SmartEditLimit, edits.IsLimitReached));

        var profile = await AccountProfileQuery.GetAsync(db, userId);
        Assert.Equal(("Стандарт", false), (profile.PlanName, profile.AllowsTranslation));
    }

    [Theory]
    [InlineData(PlanType.Start, 1)]    // cleanup starts at Standard: Start allows no smart edits
    [InlineData(PlanType.Pro, -1)]     // expired subscription: everything counts as reached
    public async Task QuotaQueries_ReportLimitReached(PlanType plan, int expiresInDays)
    {
        var userId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        await using var db = pg.NewContext();
        db.Subscriptions.Add(NewSubscription(userId, plan, now.AddDays(-1), now.AddDays(expiresInDays)));
        await db.SaveChangesAsync();

        // Both plans report both limits as reached even though no usage was recorded.
        Assert.True((await AccountSmartEditQuotaQuery.GetAsync(db, userId, CancellationToken.None)).IsLimitReached);
        Assert.True((await AccountTokenQuotaQuery.GetAsync(db, userId, CancellationToken.None)).IsLimitReached);
    }
}

/// <summary>
/// Parses URL-encoded callback forms without a database.
/// </summary>
public class CloudPaymentsFormParserTests
{
    [Fact]
    public void FormParser_DecodesFieldsAndTypes()
    {
        // The percent-encoded comma decodes to a group separator, so the amount parses as 1000.50.
        // The plus becomes a space. The empty Email value reads as null. The trailing pieces with
        // no value or no name must not break parsing.
        var fail = CloudPaymentsFormParser.ParseFailInput(
            "TransactionId=12&Amount=1%2C000.50&Currency=RUB&Reason=Insufficient+funds&ReasonCode=5051&Email=&bad&=x");
        Assert.Equal((12L, 1000.50m, "Insufficient funds", 5051), (fail.TransactionId!.Value, fail.Amount!.Value, fail.Reason, fail.ReasonCode!.Value));
        Assert.Null(fail.Email);

        var recurrent = CloudPaymentsFormParser.ParseRecurrentInput("id=sc_1&Status=Cancelled&Period=x");
        // A Period value that is not a number becomes null rather than throwing.
        Assert.Equal(("sc_1", "Cancelled", (int?)null), (recurrent.ProviderSubscriptionId, recurrent.Status, recurrent.Period));
    }
}
