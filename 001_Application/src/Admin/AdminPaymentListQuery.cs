/*
 * Builds one page of the admin payment list: payments are filtered by period, status and plan,
 * joined to their users for an optional email search, then counted, summed and paged. One filtered
 * projection is reused by several database queries, so the total, the per-status counts, the paid
 * totals and the page rows all describe the same set. Plan names are resolved in memory after the
 * page is loaded.
 */
using Application.Billing;
using Data;
using Domain;
using Microsoft.EntityFrameworkCore;

namespace Application.Admin;

public static class AdminPaymentListQuery
{
    public const int DefaultPageSize = 25;
    public const int MaxPageSize = 10000;

    /// <summary>
    /// The period runs from midnight 30 days back to the next midnight, so all of today is
    /// included; at 15:00 on day D, From is 00:00 of D−30 and ToExclusive is 00:00 of D+1. Passing
    /// utcNow fixes the clock instead of reading DateTime.UtcNow.
    /// </summary>
    public static AdminPaymentListFilter CreateDefaultFilter(DateTime? utcNow = null)
    {
        var now = utcNow ?? DateTime.UtcNow;
        return new AdminPaymentListFilter(
            now.Date.AddDays(-30),
            now.Date.AddDays(1),
            null,
            null,
            null,
            AdminPaymentSort.Newest);
    }

    public static async Task<AdminPaymentListPage> GetAsync(
        SayPlusDbContext db,
        AdminPaymentListFilter filter,
        int page = 1,
        int pageSize = DefaultPageSize,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // Equal bounds would match nothing in the half-open range below, so they are rejected
        // along with reversed ones.
        if (filter.ToExclusive <= filter.From) throw new ArgumentException("Конец периода должен быть позже начала.", nameof(filter));

        // Out-of-range sizes are clamped rather than rejected, so 0 becomes 1 and 50000 becomes
        // MaxPageSize.
        var normalizedPageSize = Math.Clamp(pageSize, 1, MaxPageSize);
        var requestedPage = Math.Max(page, 1);

        // A payment's moment is PaidAt when set, else CreatedAt; the same value becomes OccurredAt
        // for sorting.
        var payments = db.Payments.Where(payment =>
            ((payment.PaidAt ?? payment.CreatedAt) >= filter.From) &&
            ((payment.PaidAt ?? payment.CreatedAt) < filter.ToExclusive));
        if (filter.Status is { } status) payments = payments.Where(payment => payment.Status == status);
        if (filter.Plan is { } plan) payments = payments.Where(payment => payment.PlanId == plan);

        // This is an inner join, so a payment whose UserId matches no user is left out of every
        // count, total and page.
        var query = payments
            .Join(db.Users, payment => payment.UserId, user => user.Id, (payment, user) => new { payment, user.Email });
        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // Both the term and the email are lowercased, giving a case-insensitive substring
            // match; a user with a null email never matches a search.
            var term = filter.Search.Trim().ToLowerInvariant();
            query = query.Where(row => row.Email != null && row.Email.ToLower().Contains(term));
        }

        var rows = query
            .Select(row => new
            {
                row.payment.Id,
                row.payment.UserId,
                Email = row.Email ?? string.Empty,
                OccurredAt = row.payment.PaidAt ?? row.payment.CreatedAt,
                row.payment.AmountMinor,
                row.payment.Currency,
                row.payment.PlanId,
                row.payment.BillingPeriod,
                row.payment.Status,
                row.payment.Provider,
                row.payment.ProviderPaymentId,
                row.payment.ExternalId
            });

        var total = await rows.CountAsync(cancellationToken);
        var countsByStatus = await rows
            .GroupBy(row => row.Status)
            .Select(group => new { Status = group.Key, Count = group.Count() })
            .ToDictionaryAsync(item => item.Status, item => item.Count, cancellationToken);
        var totals = await rows
            .Where(row => row.Status == PaymentStatus.Paid)
            .GroupBy(row => row.Currency)
            .Select(group => new
            {
                Currency = group.Key,
                AmountMinor = group.Sum(row => row.AmountMinor),
                Count = group.Count()
            })
            .ToListAsync(cancellationToken);
        // Currencies are sorted ordinally in memory after loading, and minor-unit sums are
        // converted with MinorToAmount.
        var paidTotals = totals
            .OrderBy(item => item.Currency, StringComparer.Ordinal)
            .Select(item => new AdminMoneyTotal(item.Currency, BillingPeriodCalculator.MinorToAmount(item.AmountMinor), item.Count))
            .ToList();

        // With 51 rows and size 25 there are 3 pages, so a requested page 7 becomes 3. With no
        // rows pageCount is 0 and the requested page is kept, which yields an empty page.
        var pageCount = (int)Math.Ceiling(total / (double)normalizedPageSize);
        if (pageCount > 0 && requestedPage > pageCount) requestedPage = pageCount;

        // Ties on OccurredAt are broken by Id ascending in both directions, so the order between
        // pages stays fixed.
        var ordered = filter.Sort == AdminPaymentSort.Oldest
            ? rows.OrderBy(row => row.OccurredAt).ThenBy(row => row.Id)
            : rows.OrderByDescending(row => row.OccurredAt).ThenBy(row => row.Id);

        var skip = (requestedPage - 1) * normalizedPageSize;
        var paged = await ordered
            .Skip(skip)
            .Take(normalizedPageSize)
            .ToListAsync(cancellationToken);

        var plans = await db.Plans.ToListAsync(cancellationToken);
        // Plans are keyed by Type and matched against PlanId, and the first plan of each type
        // wins; a payment with no matching plan shows PlanId as text. Any status absent from
        // countsByStatus is reported as 0.
        var plansByType = plans.GroupBy(plan => plan.Type).ToDictionary(group => group.Key, group => group.First());

        return new AdminPaymentListPage(
            paged.Select(row => new AdminPaymentListRow(
                row.Id,
                row.UserId,
                row.Email,
                row.OccurredAt,
                row.AmountMinor,
                row.Currency,
                row.PlanId,
                plansByType.GetValueOrDefault(row.PlanId)?.Name ?? row.PlanId.ToString(),
                row.BillingPeriod,
                row.Status,
                row.Provider,
                row.ProviderPaymentId,
                row.ExternalId)).ToList(),
            total,
            requestedPage,
            normalizedPageSize,
            filter,
            paidTotals,
            countsByStatus.GetValueOrDefault(PaymentStatus.Paid),
            countsByStatus.GetValueOrDefault(PaymentStatus.Pending),
            countsByStatus.GetValueOrDefault(PaymentStatus.Failed),
            countsByStatus.GetValueOrDefault(PaymentStatus.Canceled));
    }
}
