/*
 * Serves the admin area as plain HTML under /Admin, guarded first by the browser cookie and then
 * by an endpoint filter that checks the user's e-mail claim against Admin:Emails. The GET pages
 * read their filters from the query string, run the Application.Admin queries on the database
 * context and render the results with the Html helpers. The forms on a user's page post back to
 * /Admin/Users/{id}/{action}, where Act runs the subscription action and re-renders that same page
 * with the outcome. The two list pages share Pages for previous and next links that keep their
 * filters.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text;
using Application.Admin;
using Data;
using Domain;
using Microsoft.Extensions.Options;

namespace Api.Web;

/// <summary>
/// Admin pages in plain HTML: dashboard, users, a user's details with the subscription actions, and
/// payments. Open only to signed-in browser users whose e-mail is in Admin:Emails.
/// </summary>
internal static class AdminPages
{
    /// <summary>
    /// Put before the body of every admin page; the 403 page from OnlyAdmins is shown without it.
    /// </summary>
    private const string Nav =
        "<p><a href=\"/Admin\">Сводка</a> | <a href=\"/Admin/Users\">Пользователи</a> | <a href=\"/Admin/Payments\">Платежи</a></p>";

    public static void Map(IEndpointRouteBuilder app)
    {
        // Authorization rejects requests without the browser cookie before the filter runs, so
        // OnlyAdmins only sees signed-in users.
        var admin = app.MapGroup("/Admin").RequireAuthorization(WebParts.SignedInBrowser).AddEndpointFilter(OnlyAdmins);
        admin.MapGet("", Dashboard);
        admin.MapGet("/Users", Users);
        // A plain visit passes no action result, so no message is shown and the status is 200
        // unless the user is missing.
        admin.MapGet("/Users/{id:guid}", (Guid id, SayPlusDbContext db, CancellationToken ct) => Details(db, id, null, ct));
        // The action segment can be any text; Act answers 404 for any name outside its four cases.
        admin.MapPost("/Users/{id:guid}/{action}", Act);
        admin.MapGet("/Payments", Payments);
    }

    /// <summary>
    /// The e-mail is compared ignoring case. A missing or blank claim, or an empty list, gets the
    /// 403 page and the endpoint is never called.
    /// </summary>
    private static async ValueTask<object?> OnlyAdmins(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var http = context.HttpContext;
        var email = http.User.FindFirstValue(ClaimTypes.Email);
        var admins = http.RequestServices.GetRequiredService<IOptions<AdminOptions>>().Value.Emails;
        return !string.IsNullOrWhiteSpace(email) && admins.Contains(email, StringComparer.OrdinalIgnoreCase)
            ? await next(context)
            : Html.Page("Доступ закрыт", "<p>Раздел только для администраторов.</p>", StatusCodes.Status403Forbidden);
    }

    private static async Task<IResult> Dashboard(int? days, SayPlusDbContext db, CancellationToken ct)
    {
        // A missing, zero or negative days value falls back to 30: ?days=7 gives 7, ?days=-5 gives
        // 30.
        var summary = await AdminDashboardQuery.GetAsync(db, days is > 0 ? days.Value : 30, cancellationToken: ct);
        return Html.Page("Сводка", Nav + Html.Fields(summary));
    }

    private static async Task<IResult> Users(
        string? search, string? plan, string? status, bool? blocked, AdminUserSort? sort, int? page,
        HttpRequest request, SayPlusDbContext db, CancellationToken ct)
    {
        // An absent or false blocked flag both pass false. An empty or unknown plan or status
        // becomes null through Chosen, and a missing sort becomes Newest.
        var filter = new AdminUserListFilter(
            search, Html.Chosen<PlanType>(plan), Html.Chosen<AdminUserStatus>(status), blocked == true, sort ?? AdminUserSort.Newest);
        var result = await AdminUserListQuery.GetAsync(db, filter, page ?? 1, cancellationToken: ct);

        // The search text is HTML-encoded when echoed back, so it stays in the box. The sort
        // drop-down has no empty choice.
        var html = new StringBuilder(Nav)
            .Append($"<form method=\"get\">Поиск <input name=\"search\" value=\"{Html.E(search)}\"> Тариф {Html.Select("plan", filter.Plan)}")
            .Append($" Статус {Html.Select("status", filter.Status)} <label><input type=\"checkbox\" name=\"blocked\" value=\"true\"")
            .Append(blocked == true ? " checked" : "").Append($"> заблокированные</label> Порядок {Html.Select("sort", sort, false)}")
            .Append(" <button>Показать</button></form>")
            .Append($"<p>Всего: {result.TotalCount}, страница {result.Page}</p>")
            .Append(Html.Table(result.Rows, row => $"<a href=\"/Admin/Users/{row.UserId}\">открыть</a>"))
            .Append(Pages(request, result.Page, result.TotalCount, result.PageSize));
        return Html.Page("Пользователи", html.ToString());
    }

    private static async Task<IResult> Details(SayPlusDbContext db, Guid id, AdminActionResult? done, CancellationToken ct)
    {
        var details = await AdminUserDetailsQuery.GetAsync(db, id, cancellationToken: ct);
        // An unknown id gives a 404 page, and so does an action posted for it.
        if (details == null)
            return Html.Page("Пользователь", Nav + "<p>Пользователь не найден.</p>", StatusCodes.Status404NotFound);

        var action = $"/Admin/Users/{id}";
        var html = new StringBuilder(Nav);
        if (done != null)
            html.Append($"<p><b>{Html.E(done.Message)}</b></p>");
        // The input names date, days and plan are the form fields that Act reads. Each form posts
        // to the user's URL plus its action name.
        html.Append($"<form method=\"post\" action=\"{action}/expiry\">Действует до (по Москве) <input type=\"date\" name=\"date\"> <button>Сохранить</button></form>")
            .Append($"<form method=\"post\" action=\"{action}/extend\">Продлить на <input name=\"days\" value=\"{AdminSubscriptionActions.DefaultGrantDays}\"> дн. <button>Продлить</button></form>")
            .Append($"<form method=\"post\" action=\"{action}/plan\">Тариф {Html.Select<PlanType>("plan", null, false)} <button>Сменить тариф</button></form>")
            .Append($"<form method=\"post\" action=\"{action}/create\">Выдать {Html.Select<PlanType>("plan", null, false)} на ")
            .Append($"<input name=\"days\" value=\"{AdminSubscriptionActions.DefaultGrantDays}\"> дн. <button>Выдать подписку</button></form>")
            .Append(Html.Fields(details));
        // A failed action gives 400, so the page still shows its message but the response reports
        // the error. A successful action and a plain view give 200.
        return Html.Page("Пользователь " + details.Email, html.ToString(), done is { Success: false } ? 400 : 200);
    }

    private static async Task<IResult> Act(Guid id, string action, HttpRequest request, SayPlusDbContext db, CancellationToken ct)
    {
        var form = await request.ReadFormAsync(ct);
        // The fields are parsed once for all actions, with invariant culture: "30" gives 30, while
        // empty or "3.5" leaves hasDays false.
        var hasDays = int.TryParse(form["days"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var days);
        var hasPlan = Enum.TryParse<PlanType>(form["plan"], out var plan);
        // Missing input is answered with a Fail result shown on the page. An unknown action yields
        // null.
        AdminActionResult? result = action switch
        {
            "expiry" => Date(form["date"]) is { } date
                ? await AdminSubscriptionActions.SetExpiryAsync(db, id, date, cancellationToken: ct)
                : AdminActionResult.Fail("Укажите дату."),
            "extend" => hasDays
                ? await AdminSubscriptionActions.ExtendAsync(db, id, days, cancellationToken: ct)
                : AdminActionResult.Fail("Укажите число дней."),
            "plan" => hasPlan
                ? await AdminSubscriptionActions.ChangePlanAsync(db, id, plan, cancellationToken: ct)
                : AdminActionResult.Fail("Выберите тариф."),
            "create" => hasPlan && hasDays
                ? await AdminSubscriptionActions.CreateSubscriptionAsync(db, id, plan, days, cancellationToken: ct)
                : AdminActionResult.Fail("Выберите тариф и число дней."),
            _ => null,
        };

        return result == null ? Results.NotFound() : await Details(db, id, result, ct);
    }

    /// <summary>A date field's value; empty or unreadable is not given.</summary>
    private static DateTime? Date(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    private static async Task<IResult> Payments(
        string? from, string? to, string? status, string? plan, string? search, AdminPaymentSort? sort, int? page,
        HttpRequest request, SayPlusDbContext db, CancellationToken ct)
    {
        // Without parameters the list shows the query's default filter: the last 30 days, newest first.
        var defaults = AdminPaymentListQuery.CreateDefaultFilter();
        // The with-expression copies the default filter and overrides only what was given. The
        // inclusive "to" date becomes the next midnight in UTC, so a "to" of the 10th ends at the
        // start of the 11th.
        var filter = defaults with
        {
            From = Date(from) is { } start ? DateTime.SpecifyKind(start.Date, DateTimeKind.Utc) : defaults.From,
            ToExclusive = Date(to) is { } end ? DateTime.SpecifyKind(end.Date.AddDays(1), DateTimeKind.Utc) : defaults.ToExclusive,
            Status = Html.Chosen<PaymentStatus>(status),
            Plan = Html.Chosen<PlanType>(plan),
            Search = search,
            Sort = sort ?? defaults.Sort,
        };
        // With a "to" of the 9th and a "from" of the 10th, both bounds come to the 10th's midnight
        // and the request is refused. Equal dates pass, because the end is moved a day on.
        if (filter.ToExclusive <= filter.From)
            return Html.Page("Платежи", Nav + "<p>Конец периода должен быть не раньше начала.</p>", StatusCodes.Status400BadRequest);

        var result = await AdminPaymentListQuery.GetAsync(db, filter, page ?? 1, cancellationToken: ct);
        // The "to" box shows the exclusive end minus one day, so the inclusive date the user
        // picked comes back unchanged.
        var html = new StringBuilder(Nav)
            .Append($"<form method=\"get\">С <input type=\"date\" name=\"from\" value=\"{filter.From:yyyy-MM-dd}\">")
            .Append($" по <input type=\"date\" name=\"to\" value=\"{filter.ToExclusive.AddDays(-1):yyyy-MM-dd}\">")
            .Append($" Статус {Html.Select("status", filter.Status)} Тариф {Html.Select("plan", filter.Plan)}")
            .Append($" Поиск <input name=\"search\" value=\"{Html.E(search)}\"> Порядок {Html.Select("sort", sort, false)}")
            .Append(" <button>Показать</button></form>")
            .Append($"<p>Всего: {result.TotalCount}; оплачено {result.PaidCount}, ожидают {result.PendingCount}, ")
            .Append($"ошибок {result.FailedCount}, отменено {result.CanceledCount}</p>")
            .Append(Html.Table(result.PaidTotals))
            .Append(Html.Table(result.Rows, row => $"<a href=\"/Admin/Users/{row.UserId}\">пользователь</a>"))
            .Append(Pages(request, result.Page, result.TotalCount, result.PageSize));
        return Html.Page("Платежи", html.ToString());
    }

    /// <summary>
    /// Links to the previous and next pages, keeping the other query parameters.
    /// </summary>
    private static string Pages(HttpRequest request, int page, int totalCount, int pageSize)
    {
        // The link rebuilds the query string without the old page parameter, then appends the
        // target page. The other filters survive the move, and QueryString.Create encodes them.
        string Link(int target, string text) => $" <a href=\"{request.Path}{QueryString.Create(request.Query
            .Where(q => q.Key != "page")
            .Select(q => KeyValuePair.Create(q.Key, (string?)q.Value.ToString()))
            .Append(KeyValuePair.Create("page", (string?)target.ToString(CultureInfo.InvariantCulture))))}\">{text}</a>";

        // "Next" appears while the rows shown so far are fewer than the total. With a page size of
        // 50 and 120 rows, page 2 covers 100 and shows the link, while page 3 covers 150 and does
        // not.
        return "<p>" + (page > 1 ? Link(page - 1, "← назад") : string.Empty)
                     + (page * pageSize < totalCount ? Link(page + 1, "вперёд →") : string.Empty) + "</p>";
    }
}
