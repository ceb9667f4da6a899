/*
 * Defines plan rows with optional limits and prices, a check of which plan types can be bought,
 * and fixed catalog prices in kopecks.
 */
using System.ComponentModel.DataAnnotations;

namespace Domain;

public class Plan {
    [Key]
    public Guid Id { get; set; }
    public PlanType Type { get; set; }
    public int? SmartEditLimit { get; set; }
    public int? TokenLimit { get; set; }
    public int PriceMinor { get; set; }
    public int? YearlyPriceMinor { get; set; }
    public int? TrialDays { get; set; }
    public bool AllowsTranslation { get; set; }

    public string Name { get; set; } = string.Empty;
    public int? AudioSecondsLimit { get; set; }
}

public static class PlanPurchaseRules {
    public static bool IsPurchasable(PlanType planType) {
        // Trial and Free return false, and so does any value outside the enum.
        return planType is PlanType.Start or PlanType.Standard or PlanType.Pro;
    }
}

// Single source of truth for plan monetary amounts. Stored in kopecks (RUB minor units):
// e.g. 49000 == 490.00 ₽.
public static class PlanCatalogPrices {
    /// <summary>
    /// Each yearly price is ten times its monthly price, for example 49000 × 10 = 490000.
    /// </summary>
    public const int StartYearlyMinor = 490000;          // 4 900 ₽ / year
    public const int StartMonthlyMinor = 49000;           // 490 ₽ / month
    public const int StandardMonthlyMinor = 99000;        // 990 ₽ / month
    public const int StandardYearlyMinor = 990000;        // 9 900 ₽ / year
    public const int ProMonthlyMinor = 199000;            // 1 990 ₽ / month
    public const int ProYearlyMinor = 1990000;            // 19 900 ₽ / year
}
