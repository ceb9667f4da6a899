using Data;
using Domain;
using Microsoft.EntityFrameworkCore;

namespace Application.Admin;

/// <summary>
/// The "Users" index. Users are the base of the result: every filter below is a predicate over
/// the users set, and subscriptions are LEFT-joined so users without a subscription still appear
/// in the list. The status filter and the status shown on a row follow the same rules
/// (trial = the Trial plan, active = not canceled and not yet expired).
///
/// Everything is composed through LINQ, so EF Core sends the text filter as a bound parameter —
/// <c>Contains</c> on a <c>ToLower()</c>'d member becomes a parameterized <c>LIKE</c>.
/// </summary>
public static class AdminUserListQuery
{
    /// <summary>Default page size of the HTML table; clamped below.</summary>
    public const int DefaultPageSize = 25;

    /// <summary>A cheap abuse cap on a page — the index is an HTML table, not an unbounded export.</summary>
    public const int MaxPageSize = 100;

    /// <summary>
    /// Reads one page of the user index. <paramref name="page"/> is 1-based and clamped to the
    /// last page against the actual user count, so an out-of-range page never returns an empty
    /// grid with no explanation.
    /// </summary>
    public static async Task<AdminUserListPage> GetAsync(
        SayPlusDbContext db,
        AdminUserListFilter filter,
        int page = 1,
        int pageSize = DefaultPageSize,
        DateTime? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // An explicit utcNow fixes the clock for every status comparison in one call. Without it,
        // the wall clock at entry is used.
        var now = utcNow ?? DateTime.UtcNow;
        // Out-of-range sizes are pulled into range rather than rejected, so 0 or a negative size
        // becomes 1 and 500 becomes 100.
        var pageSizeClamped = Math.Clamp(pageSize, 1, MaxPageSize);
        // Pages are 1-based, and 0 or a negative page becomes the first page.
        var pageClamped = Math.Max(page, 1);

        var users = BuildFilteredQuery(db, filter, now);

        /*
         * Count first, clamp the page BEFORE materializing the page itself — otherwise a URL past the
         * last page would fetch an empty window and fire the metric queries for nothing. The clamp
         * needs the count; the page fetch then needs the clamped page.
         */
        var totalCount = await users.CountAsync(cancellationToken);
        // Ceiling division, for example 51 users at 25 per page gives 3 pages. With 0 users it
        // gives 0 pages.
        var totalPages = (int)Math.Ceiling(totalCount / (double)pageSizeClamped);
        // The totalPages > 0 guard keeps the page at 1 when nothing matches. Clamping to 0 would
        // make Skip receive -pageSize.
        if (totalPages > 0 && pageClamped > totalPages)
        {
            pageClamped = totalPages;
        }

        var joined =
            from user in users
            join subscription in db.Subscriptions on user.Id equals subscription.UserId into subscriptions
            from subscription in subscriptions.DefaultIfEmpty()
            select new
            {
                // Every subscription field is nullable in this projection because the left join
                // yields null for users with no subscription.
                user.Id,
                Email = user.Email ?? string.Empty,
                user.CreatedAt,
                SubscriptionId = subscription == null ? (Guid?)null : subscription.Id,
                PlanId = subscription == null ? (PlanType?)null : subscription.PlanId,
                ExpiresAt = subscription == null ? (DateTime?)null : subscription.ExpiresAt,
                CanceledAt = subscription == null ? null : subscription.CanceledAt,
                AutoRenewEnabled = subscription == null ? (bool?)null : subscription.AutoRenewEnabled,
                user.LockoutEnd,
            };

        /*
         * Deterministic, SQL-translatable orders; the user id is the tiebreak for each of them.
         * The default is newest first.
         */
        var ordered = filter.Sort switch
        {
            AdminUserSort.Oldest => joined.OrderBy(row => row.CreatedAt)
                .ThenBy(row => row.Id),
            AdminUserSort.Email => joined.OrderBy(row => row.Email)
                .ThenBy(row => row.Id),
            AdminUserSort.ExpiresSoonest => joined.OrderBy(row => row.ExpiresAt == null)
                .ThenBy(row => row.ExpiresAt)
                .ThenBy(row => row.Id),
            _ => joined.OrderByDescending(row => row.CreatedAt)
                .ThenBy(row => row.Id),
        };

        // The offset uses the clamped page, so page 3 at size 25 skips 50 rows.
        var rows = await ordered
            .Skip((pageClamped - 1) * pageSizeClamped)
            .Take(pageSizeClamped)
            .ToListAsync(cancellationToken);

        // Only ids from this page feed the metric queries below, so their cost is bounded by the
        // page size and not by the user count.
        var userIds = rows.Select(row => row.Id).ToList();

        // Grouping before ToDictionary keeps the first plan per type, so a repeated plan type does
        // not throw a duplicate-key exception.
        var plansByType = (await db.Plans.ToListAsync(cancellationToken))
            .GroupBy(plan => plan.Type)
            .ToDictionary(group => group.Key, group => group.First());

        /*
         * Tokens and audio seconds are the per-user sums of the usages recorded at or after the
         * subscription's StartedAt, for the users on this page only; each is one grouped query.
         */
        var tokenSums = userIds.Count == 0
            ? new Dictionary<Guid, int>()
            : await db.Usages
                .Join(db.Subscriptions,
                    usage => usage.UserId,
                    subscription => subscription.UserId,
                    (usage, subscription) => new { Usage = usage, Subscription = subscription })
                .Where(x => userIds.Contains(x.Usage.UserId)
                    && x.Usage.CreatedAt >= x.Subscription.StartedAt)
                .GroupBy(x => x.Usage.UserId)
                .Select(group => new { UserId = group.Key, Tokens = group.Sum(x => x.Usage.TotalTokens) })
                .ToDictionaryAsync(x => x.UserId, x => x.Tokens, cancellationToken);

        // As with tokens, an empty page skips the database round trip entirely and yields an empty
        // map.
        var audioSums = userIds.Count == 0
            ? new Dictionary<Guid, double>()
            : await db.AudioUsages
                .Join(db.Subscriptions,
                    audio => audio.UserId,
                    subscription => subscription.UserId,
                    (audio, subscription) => new { Audio = audio, Subscription = subscription })
                .Where(x => userIds.Contains(x.Audio.UserId)
                    && x.Audio.CreatedAt >= x.Subscription.StartedAt)
                .GroupBy(x => x.Audio.UserId)
                .Select(group => new { UserId = group.Key, Seconds = group.Sum(x => x.Audio.Seconds) })
                .ToDictionaryAsync(x => x.UserId, x => x.Seconds, cancellationToken);

        /*
         * LastActivity — one MAX(CreatedAt) per user across Usages, only for the users on this page.
         * A user with no usage row at all simply stays absent from the dictionary.
         */
        var lastActivity = userIds.Count == 0
            ? new Dictionary<Guid, DateTime>()
            : await db.Usages
                .Where(usage => userIds.Contains(usage.UserId))
                .GroupBy(usage => usage.UserId)
                .Select(group => new { UserId = group.Key, Last = group.Max(usage => usage.CreatedAt) })
                .ToDictionaryAsync(x => x.UserId, x => x.Last, cancellationToken);

        var gridRows = rows.Select(row =>
        {
            // A plan type with no matching row in Plans leaves the name and both limits null,
            // while the plan id itself is still shown.
            var plan = row.PlanId is { } planId ? plansByType.GetValueOrDefault(planId) : null;

            // Users without usage rows get 0 tokens and 0 seconds from GetValueOrDefault. Their
            // last activity stays null.
            return new AdminUserListRow(
                row.Id,
                row.Email,
                row.PlanId,
                plan?.Name,
                ResolveStatus(row.SubscriptionId, row.PlanId, row.ExpiresAt, row.CanceledAt, now),
                row.ExpiresAt,
                row.AutoRenewEnabled == true,
                tokenSums.GetValueOrDefault(row.Id),
                plan?.TokenLimit,
                audioSums.GetValueOrDefault(row.Id),
                plan?.AudioSecondsLimit,
                IsBlocked: row.LockoutEnd is { } blockedUntil && blockedUntil > new DateTimeOffset(now, TimeSpan.Zero),
                row.CreatedAt,
                lastActivity.TryGetValue(row.Id, out var last) ? last : null);
        }).ToList();

        return new AdminUserListPage(gridRows, totalCount, pageClamped, pageSizeClamped, filter);
    }

    /// <summary>
    /// The filtered users set shared by the count and the grid — a text predicate on the email,
    /// a plan predicate over the user's subscriptions, a <c>LockoutEnd &gt; now</c> predicate, and
    /// a status predicate over the user's subscriptions.
    /// </summary>
    private static IQueryable<AppUser> BuildFilteredQuery(
        SayPlusDbContext db, AdminUserListFilter filter, DateTime now)
    {
        var users = db.Users.AsQueryable();

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // The trimmed term is lowered here, and the column is lowered in SQL, so the match
            // ignores case on both sides. Surrounding spaces in the box do not exclude anyone.
            var term = filter.Search.Trim().ToLowerInvariant();
            // The null check keeps users without an email out of a text search instead of passing
            // a null into the comparison.
            users = users.Where(user => user.Email != null && user.Email.ToLower().Contains(term));
        }

        if (filter.Plan is { } plan)
        {
            // The plan filter matches any of the user's subscriptions, not only the one shown on
            // the row.
            users = users.Where(user => db.Subscriptions
                .Any(subscription => subscription.UserId == user.Id && subscription.PlanId == plan));
        }

        if (filter.OnlyBlocked)
        {
            // The stored now is read as UTC with a zero offset, so it can be compared with the
            // DateTimeOffset LockoutEnd column.
            var nowMoment = new DateTimeOffset(now, TimeSpan.Zero);
            users = users.Where(user => user.LockoutEnd != null && user.LockoutEnd > nowMoment);
        }

        // Each branch repeats the active rule used by ResolveStatus. Any change to one side must be
        // mirrored on the other. An unset status applies no predicate.
        return filter.Status switch
        {
            AdminUserStatus.NoSubscription => users.Where(
                user => !db.Subscriptions.Any(subscription => subscription.UserId == user.Id)),
            AdminUserStatus.ActivePaid => users.Where(user => db.Subscriptions
                .Any(subscription =>
                    subscription.UserId == user.Id
                    && subscription.CanceledAt == null
                    && subscription.ExpiresAt > now
                    && subscription.PlanId != PlanType.Trial)),
            AdminUserStatus.ActiveTrial => users.Where(user => db.Subscriptions
                .Any(subscription =>
                    subscription.UserId == user.Id
                    && subscription.CanceledAt == null
                    && subscription.ExpiresAt > now
                    && subscription.PlanId == PlanType.Trial)),
            AdminUserStatus.ExpiredTrial => users.Where(user => db.Subscriptions
                .Any(subscription =>
                    subscription.UserId == user.Id
                    && (subscription.CanceledAt != null || subscription.ExpiresAt <= now)
                    && subscription.PlanId == PlanType.Trial)),
            AdminUserStatus.ExpiredPaid => users.Where(user => db.Subscriptions
                .Any(subscription =>
                    subscription.UserId == user.Id
                    && (subscription.CanceledAt != null || subscription.ExpiresAt <= now)
                    && subscription.PlanId != PlanType.Trial)),
            _ => users,
        };
    }

    /// <summary>
    /// Derives a row's status — a missing subscription is its own state, not a shaped-but-empty one.
    /// </summary>
    private static AdminUserStatus ResolveStatus(
        Guid? subscriptionId, PlanType? planId, DateTime? expiresAt, DateTime? canceledAt, DateTime now)
    {
        // Either value being null means the left join found no subscription, so the row is its own
        // state and not an expired one.
        if (subscriptionId is null || planId is null)
        {
            return AdminUserStatus.NoSubscription;
        }

        // A missing expiry counts as not active, and an expiry equal to now counts as expired,
        // matching the filter's `ExpiresAt <= now` so a row never shows a status its own filter
        // would exclude.
        var active = canceledAt is null && expiresAt is { } expiry && expiry > now;

        return active
            ? (planId == PlanType.Trial ? AdminUserStatus.ActiveTrial : AdminUserStatus.ActivePaid)
            : (planId == PlanType.Trial ? AdminUserStatus.ExpiredTrial : AdminUserStatus.ExpiredPaid);
    }
}
