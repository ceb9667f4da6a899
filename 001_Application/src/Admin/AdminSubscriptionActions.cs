using Data;
using Domain;
using Microsoft.EntityFrameworkCore;

namespace Application.Admin;

/// <summary>
/// Действия оператора над подпиской в админке: выдать, изменить дату, продлить, сменить тариф.
/// </summary>
/// <remarks>
/// Каждое действие — свой метод с проверкой, чтобы страница только вызывала и показывала результат.
///
/// Дата, с которой подписка перестаёт действовать, считается одинаково везде: это конец выбранного
/// дня по Москве (<see cref="ToExpiryUtc"/>). Срок, который дают по количеству дней, заканчивается
/// в конце московского дня, на который приходится момент отсчёта плюс это количество дней
/// (<see cref="EndOfDayMsk"/>).
/// </remarks>
public static class AdminSubscriptionActions
{
    /// <summary>
    /// Нижняя граница допустимых годов. Дата ниже — ошибка оператора вроде 0001, и сохранить её нельзя.
    /// </summary>
    private const int MinYear = 2020;

    /// <summary>
    /// На сколько лет вперёд от текущего момента можно поставить дату окончания.
    /// </summary>
    private const int MaxYearsAhead = 10;

    /// <summary>
    /// Срок выдачи подписки по умолчанию, в сутках: «30» — это 30 суток, а не календарный месяц.
    /// </summary>
    public const int DefaultGrantDays = 30;

    /// <summary>
    /// Потолок срока, на который подписку выдают или продлевают сразу: около десяти лет.
    /// </summary>
    public const int MaxGrantDays = 3650;

    /// <summary>
    /// Дату из календаря превращает в момент истечения: последний момент выбранных суток по МСК.
    /// Подписка действует, пока <c>ExpiresAt &gt; now</c>, значит срок 16/6 заканчивается ровно в
    /// конце 16/6 по Москве.
    /// </summary>
    public static DateTime ToExpiryUtc(DateTime date)
    {
        // Only the calendar date is used; any time of day and the DateTimeKind of the input are
        // ignored.
        var nextDayStart = date.Date.AddDays(1);
        // For 16.06, this is 16.06 23:59:59.9999999 in Moscow time, which is 20:59:59.9999999 UTC.
        var lastInstantMsk = nextDayStart.AddTicks(-1);
        return DateTime.SpecifyKind(lastInstantMsk - MoscowOffset, DateTimeKind.Utc);
    }

    /// <summary>
    /// Конец московских суток, на которые приходится момент <paramref name="moment"/> (UTC), в UTC:
    /// последний момент этого московского дня.
    /// </summary>
    private static DateTime EndOfDayMsk(DateTime moment)
    {
        // For example, 15.06 22:00 UTC is 16.06 01:00 in Moscow, so the result is the end of 16.06
        // in Moscow, 16.06 20:59:59.9999999 UTC.
        var moscowDaysEnd = (moment + MoscowOffset).Date.AddDays(1).AddTicks(-1);
        return DateTime.SpecifyKind(moscowDaysEnd - MoscowOffset, DateTimeKind.Utc);
    }

    /// <summary>Дата в сообщении — по Москве, как в остальном админском интерфейсе.</summary>
    private static string FormatMsk(DateTime utc) => (utc + MoscowOffset).ToString("dd.MM.yyyy");

    /// <summary>
    /// Проверяет, что выбранную дату можно сохранять; иначе — сообщение оператору.
    /// </summary>
    private static string? ValidateDate(DateTime expiryDate, DateTime now)
    {
        // The year is checked on the raw picker date, before it is converted to UTC.
        if (expiryDate.Year < MinYear)
        {
            return "Дата слишком ранняя: укажите год от 2020.";
        }

        // This compares the picked date with the UTC date ten years from now, so the limit can be
        // off by a day around Moscow midnight.
        if (expiryDate.Date > now.AddYears(MaxYearsAhead).Date)
        {
            return $"Дата слишком далёкая: не позже чем через {MaxYearsAhead} лет.";
        }

        return null;
    }

    /// <summary>
    /// Устанавливает подписке дату окончания. Если подписки нет — возвращает ошибку.
    /// </summary>
    /// <param name="expiryDate">Календарная дата; подписка действует через неё до конца этого дня по Москве.</param>
    /// <param name="utcNow">Для тестов; по умолчанию — текущее время.</param>
    public static async Task<AdminActionResult> SetExpiryAsync(
        SayPlusDbContext db,
        Guid userId,
        DateTime expiryDate,
        DateTime? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        var now = utcNow ?? DateTime.UtcNow;

        var invalidMessage = ValidateDate(expiryDate, now);
        if (invalidMessage is not null)
        {
            return AdminActionResult.Fail(invalidMessage);
        }

        var subscription = await db.Subscriptions
            .FirstOrDefaultAsync(s => s.UserId == userId, cancellationToken);

        if (subscription is null)
        {
            return AdminActionResult.Fail("Подписки нет: сначала выдайте тариф.");
        }

        // Both the stored value and this one come from the same end-of-day rule, so an exact tick
        // comparison detects the same date.
        var expiresAt = ToExpiryUtc(expiryDate);

        if (subscription.ExpiresAt == expiresAt)
        {
            return AdminActionResult.Fail("Без изменений: дата уже такая.");
        }

        // This must be read before ExpiresAt is overwritten, or the expired state is lost.
        var wasExpired = subscription.ExpiresAt <= now;

        subscription.ExpiresAt = expiresAt;
        subscription.UpdatedAt = now;

        // Истёкшая подписка, которой поставили дату в будущем, начинается заново с текущего момента.
        if (wasExpired && expiresAt > now)
        {
            subscription.StartedAt = now;
        }

        await db.SaveChangesAsync(cancellationToken);

        return AdminActionResult.Ok($"Сохранено: действует до {FormatMsk(expiresAt)}");
    }

    /// <summary>
    /// Продлевает подписку на <paramref name="days"/> суток от её конца (или от сейчас, если
    /// подписка уже истекла); окончание приходится на конец соответствующего дня по Москве.
    /// </summary>
    public static async Task<AdminActionResult> ExtendAsync(
        SayPlusDbContext db,
        Guid userId,
        int days,
        DateTime? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        // Zero, negative and over-limit values are rejected before any database access.
        if (days is <= 0 or > MaxGrantDays)
        {
            return AdminActionResult.Fail($"Срок должен быть от 1 до {MaxGrantDays} дней.");
        }

        var now = utcNow ?? DateTime.UtcNow;

        var subscription = await db.Subscriptions
            .FirstOrDefaultAsync(s => s.UserId == userId, cancellationToken);

        if (subscription is null)
        {
            return AdminActionResult.Fail("Подписки нет: сначала выдайте тариф.");
        }

        // A subscription that ends exactly at now counts as expired, matching the rule that it is
        // active only while ExpiresAt > now.
        var wasExpired = subscription.ExpiresAt <= now;
        // An active subscription keeps its remaining time. An expired one counts from now, so the
        // lapsed period is not given back. For example, expiry 16.06 20:59:59.9999999 UTC plus 30
        // days is the end of 16.07 in Moscow.
        var start = wasExpired ? now : subscription.ExpiresAt;
        var expiresAt = EndOfDayMsk(start.AddDays(days));

        subscription.ExpiresAt = expiresAt;
        subscription.UpdatedAt = now;

        // StartedAt moves only when the subscription restarts. Extending an active subscription
        // keeps its original start.
        if (wasExpired)
        {
            subscription.StartedAt = now;
        }

        await db.SaveChangesAsync(cancellationToken);

        return AdminActionResult.Ok($"Продлено на {days} дней: до {FormatMsk(expiresAt)}");
    }

    /// <summary>
    /// Переводит подписку на другой тариф. Срок не меняет.
    /// </summary>
    public static async Task<AdminActionResult> ChangePlanAsync(
        SayPlusDbContext db,
        Guid userId,
        PlanType plan,
        DateTime? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        var now = utcNow ?? DateTime.UtcNow;

        var subscription = await db.Subscriptions
            .FirstOrDefaultAsync(s => s.UserId == userId, cancellationToken);

        if (subscription is null)
        {
            return AdminActionResult.Fail("Подписки нет: сначала выдайте тариф.");
        }

        // The comparison happens before the catalog is loaded, so selecting the same plan never
        // hits the Plans table.
        if (subscription.PlanId == plan)
        {
            return AdminActionResult.Fail("Без изменений: тариф уже такой.");
        }

        // Grouping by Type keeps the first entry when the catalog has duplicate types, where
        // ToDictionary would throw on the repeated key.
        var plans = (await db.Plans.ToListAsync(cancellationToken)).GroupBy(candidate => candidate.Type)
            .ToDictionary(group => group.Key, group => group.First());
        if (!plans.ContainsKey(plan))
        {
            return AdminActionResult.Fail("Такого тарифа нет в каталоге.");
        }

        // The current plan may be missing from the catalog, in which case the enum name is shown
        // instead of a display name.
        var oldName = plans.GetValueOrDefault(subscription.PlanId)?.Name ?? subscription.PlanId.ToString();
        var newName = plans[plan].Name;

        // ExpiresAt and StartedAt are not changed; only the plan switches.
        subscription.PlanId = plan;
        subscription.UpdatedAt = now;

        await db.SaveChangesAsync(cancellationToken);

        return AdminActionResult.Ok($"Тариф изменён: {oldName} -> {newName}");
    }

    /// <summary>
    /// Выдает пользователю подписку с нуля: нужна, когда подписки у него еще не было,
    /// — «сменить тариф» такую подписку не находит.
    /// </summary>
    /// <remarks>
    /// Подписка заканчивается в конце московского дня, на который приходится текущий момент плюс
    /// <paramref name="days"/> суток (<see cref="EndOfDayMsk"/>).
    /// </remarks>
    public static async Task<AdminActionResult> CreateSubscriptionAsync(
        SayPlusDbContext db,
        Guid userId,
        PlanType plan,
        int days,
        DateTime? utcNow = null,
        CancellationToken cancellationToken = default)
    {
        if (days is <= 0 or > MaxGrantDays)
        {
            return AdminActionResult.Fail($"Срок должен быть от 1 до {MaxGrantDays} дней.");
        }

        var now = utcNow ?? DateTime.UtcNow;

        // Other actions read one subscription per user with FirstOrDefault, so a second
        // subscription is refused here.
        var hasSubscription = await db.Subscriptions.AnyAsync(s => s.UserId == userId, cancellationToken);
        if (hasSubscription)
        {
            return AdminActionResult.Fail("Подписка уже есть: измените дату или тариф.");
        }

        var planEntity = await db.Plans.FirstOrDefaultAsync(candidate => candidate.Type == plan, cancellationToken);
        if (planEntity is null)
        {
            return AdminActionResult.Fail("Такого тарифа нет в каталоге.");
        }

        // Thirty days granted at 15.06 22:00 UTC run until the end of 16.07 in Moscow, a little
        // over thirty days.
        var expiresAt = EndOfDayMsk(now.AddDays(days));

        // An admin-granted subscription has no billing period or payment provider and does not
        // auto-renew.
        db.Subscriptions.Add(new Subscription
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            PlanId = plan,
            BillingPeriod = null,
            Currency = "RUB",
            StartedAt = now,
            ExpiresAt = expiresAt,
            AutoRenewEnabled = false,
            CreatedAt = now
        });

        await db.SaveChangesAsync(cancellationToken);

        return AdminActionResult.Ok($"Выдан тариф {planEntity.Name} до {FormatMsk(expiresAt)}");
    }

    /// <summary>Московский часовой пояс — неизменен с 2014, своей библиотеки таймзон здесь нет.</summary>
    public static readonly TimeSpan MoscowOffset = TimeSpan.FromHours(3);
}
