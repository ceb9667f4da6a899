/*
 * Converts whole-unit amounts to and from minor units (hundredths), moves a date forward by one
 * billing period, and maps a period to a recurrence where yearly means every 12 months.
 */
using System.Globalization;
using Domain;

namespace Application.Billing;

public static class BillingPeriodCalculator
{
    public static DateTime AddPeriod(DateTime from, BillingPeriod period) =>
        period == BillingPeriod.Yearly ? from.AddYears(1) : from.AddMonths(1);

    public static decimal MinorToAmount(int amountMinor) => amountMinor / 100m;

    public static int AmountToMinor(decimal amount) => (int)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Integer division drops the hundredths, so 12345 prints as 123 followed by the ruble sign.
    /// </summary>
    public static string FormatRubFromMinor(int amountMinor, CultureInfo culture) =>
        (amountMinor / 100).ToString("N0", culture) + " ₽";

    public static (int Period, string Interval) ToCloudPaymentsRecurrent(BillingPeriod period) =>
        period == BillingPeriod.Yearly ? (12, "Month") : (1, "Month");
}
