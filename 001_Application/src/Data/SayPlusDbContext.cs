using Domain;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Data;

/// <summary>
/// The one database context: Identity users plus subscriptions, plans, payments and usage. One
/// scoped instance serves a request, so a handler and the billing service save together.
/// </summary>
public class SayPlusDbContext(DbContextOptions<SayPlusDbContext> options)
    : IdentityDbContext<AppUser, IdentityRole<Guid>, Guid>(options)
{
    public DbSet<Subscription> Subscriptions => Set<Subscription>();
    public DbSet<Plan> Plans => Set<Plan>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<Usage> Usages => Set<Usage>();
    public DbSet<AudioUsage> AudioUsages => Set<AudioUsage>();
    public DbSet<LoginCode> LoginCodes => Set<LoginCode>();
    public DbSet<PinCode> PinCodes => Set<PinCode>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);

        // Code looks plans up by Type, so each type has one row.
        builder.Entity<Plan>().HasIndex(p => p.Type).IsUnique();
        builder.Entity<Plan>().HasData(SeedPlans);
    }

    /// <summary>
    /// One row per plan type. Cleanup (smart edits, tokens) starts at Standard, translation is
    /// only on Pro, and the trial lasts 14 days. Limits are counted from the subscription start;
    /// null means unlimited, 0 means none.
    /// </summary>
    private static readonly Plan[] SeedPlans =
    [
        new()
        {
            Id = new Guid("5a1d0000-0000-0000-0000-000000000000"),
            Type = PlanType.Trial,
            Name = "Пробный",
            TrialDays = 14,
            SmartEditLimit = 200,
            TokenLimit = 200_000,
            AudioSecondsLimit = 2 * 3600,
        },
        new()
        {
            Id = new Guid("5a1d0000-0000-0000-0000-000000000001"),
            Type = PlanType.Start,
            Name = "Старт",
            PriceMinor = PlanCatalogPrices.StartMonthlyMinor,
            YearlyPriceMinor = PlanCatalogPrices.StartYearlyMinor,
            SmartEditLimit = 0,
            TokenLimit = 0,
            AudioSecondsLimit = 10 * 3600,
        },
        new()
        {
            Id = new Guid("5a1d0000-0000-0000-0000-000000000002"),
            Type = PlanType.Standard,
            Name = "Стандарт",
            PriceMinor = PlanCatalogPrices.StandardMonthlyMinor,
            YearlyPriceMinor = PlanCatalogPrices.StandardYearlyMinor,
            SmartEditLimit = 3000,
            TokenLimit = 2_000_000,
            AudioSecondsLimit = 30 * 3600,
        },
        new()
        {
            Id = new Guid("5a1d0000-0000-0000-0000-000000000003"),
            Type = PlanType.Pro,
            Name = "Премиум",
            PriceMinor = PlanCatalogPrices.ProMonthlyMinor,
            YearlyPriceMinor = PlanCatalogPrices.ProYearlyMinor,
            SmartEditLimit = null,
            TokenLimit = 6_000_000,
            AudioSecondsLimit = 100 * 3600,
            AllowsTranslation = true,
        },
        new()
        {
            Id = new Guid("5a1d0000-0000-0000-0000-000000000004"),
            Type = PlanType.Free,
            Name = "Бесплатный",
            SmartEditLimit = 0,
            TokenLimit = 0,
            AudioSecondsLimit = 0,
        },
    ];
}
