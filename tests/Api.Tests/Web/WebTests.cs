/*
 * Tests the server's web pages, CloudPayments notification endpoints and admin pages against a
 * host configured with CloudPayments keys and one admin e-mail. A browser session is made in three
 * steps: create the user through UserManager, create a login code through MediatR, then follow
 * /Account/LoginWithCode on a client that keeps cookies and does not follow redirects. Payments
 * start as pending rows from CloudPaymentsCheckoutService. NotifyAsync then posts form-encoded
 * notices signed with HMAC-SHA256 under the host's secret, and each answer is read as a numeric
 * code. Db runs each check in a fresh scope.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Application.Admin;
using Application.Auth;
using Application.Billing;
using Data;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Api.Tests.Web;

/// <summary>The server with CloudPayments configured and one admin e-mail.</summary>
public sealed class WebHost : ApiHost
{
    /// <summary>
    /// This secret both configures the server and signs notices in NotifyAsync; a notice signed
    /// with any other secret must be refused.
    /// </summary>
    public const string Secret = "cp-test-secret";
    /// <summary>
    /// With this address listed as an admin, the admin pages can be tested with both an admin and a
    /// non-admin.
    /// </summary>
    public const string AdminEmail = "admin@example.com";

    /// <summary>
    /// Admin:Emails:0 is the configuration key for the first element of an Admin:Emails list.
    /// </summary>
    protected override IDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["CloudPayments:PublicId"] = "pk_test",
        ["CloudPayments:ApiSecret"] = Secret,
        ["Admin:Emails:0"] = AdminEmail,
    };
}

public sealed class WebTests(WebHost host) : IClassFixture<WebHost>
{
    [Fact]
    public async Task Checkout_ThenSignedPay_ActivatesSubscriptionToPeriodEnd_WrongSignatureRefused()
    {
        var (browser, userId) = await BrowserAsync(ApiHost.NewEmail());
        // Posting the subscribe form renders the checkout page and creates a pending payment. The
        // page shows the public id and the payment's ExternalId, which is the invoice id used by
        // the notices.
        var page = await browser.PostAsync("/Account/Subscribe", Form(("plan", "Standard"), ("period", "Monthly")));
        var html = await page.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        var payment = await Db(db => db.Payments.SingleAsync(p => p.UserId == userId));
        Assert.Contains("pk_test", html);
        Assert.Contains(payment.ExternalId!, html);

        // The subscription id is built from the user id, which makes it unique to this test.
        var body = PayBody(payment, userId, "sc_" + userId.ToString("N"));
        // Signed with the wrong secret, the notice gets 401, and the payment stays pending.
        var forged = await NotifyAsync("pay", body, "wrong-secret");
        Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);
        Assert.Equal(PaymentStatus.Pending, (await Db(db => db.Payments.SingleAsync(p => p.Id == payment.Id))).Status);

        // Code 0 means the notice was accepted; the payment is then paid and the Standard
        // subscription activated with auto-renew.
        Assert.Equal(0, await CodeAsync(await NotifyAsync("pay", body)));
        Assert.Equal(PaymentStatus.Paid, (await Db(db => db.Payments.SingleAsync(p => p.Id == payment.Id))).Status);
        var subscription = await Db(db => db.Subscriptions.SingleAsync(s => s.UserId == userId));
        Assert.Equal(PlanType.Standard, subscription.PlanId);
        Assert.True(subscription.AutoRenewEnabled);
        // A monthly period must end within the minute just before one month from now.
        Assert.InRange(subscription.ExpiresAt, DateTime.UtcNow.AddMonths(1).AddMinutes(-1), DateTime.UtcNow.AddMonths(1));
        // A repeated notice is answered but does not extend the subscription again.
        Assert.Equal(0, await CodeAsync(await NotifyAsync("pay", body)));
        Assert.Equal(subscription.ExpiresAt, (await Db(db => db.Subscriptions.SingleAsync(s => s.UserId == userId))).ExpiresAt);

        var payments = await browser.GetStringAsync("/Account/Payments");
        // The history page shows amounts in major units with two decimals, followed by the
        // currency code.
        Assert.Contains("990.00 RUB", payments);
    }

    [Fact]
    public async Task Check_AnswersCodes()
    {
        var userId = await UserAsync(ApiHost.NewEmail());
        var payment = await PendingAsync(userId);
        // Minimal Check fields. The test relies on a monthly Start checkout costing 490.00.
        string Body(string invoice, string amount) =>
            $"TransactionId=1&Amount={amount}&Currency=RUB&InvoiceId={invoice}&AccountId={userId}";

        // 0 accepts a matching invoice and amount.
        Assert.Equal(0, await CodeAsync(await NotifyAsync("check", Body(payment.ExternalId!, "490.00"))));
        // Code 12 answers an amount that does not match the payment.
        Assert.Equal(12, await CodeAsync(await NotifyAsync("check", Body(payment.ExternalId!, "1.00"))));
        // Code 10 answers an unknown invoice.
        Assert.Equal(10, await CodeAsync(await NotifyAsync("check", Body("unknown", "490.00"))));
        // X-Content-HMAC is signed over the URL-decoded body.
        Assert.Equal(12, await CodeAsync(await NotifyAsync("check", Body(payment.ExternalId!, "1.00") + "&Email=a%40b.ru", xHeader: true)));
    }

    [Fact]
    public async Task Fail_MarksPaymentFailed()
    {
        var userId = await UserAsync(ApiHost.NewEmail());
        var payment = await PendingAsync(userId);
        // The reason fields are included as a real notice would send them, but only the resulting
        // status is checked.
        var body = $"TransactionId=77&Amount=490.00&Currency=RUB&InvoiceId={payment.ExternalId}&AccountId={userId}"
                   + "&OperationType=Payment&Reason=InsufficientFunds&ReasonCode=5051";

        Assert.Equal(0, await CodeAsync(await NotifyAsync("fail", body)));
        Assert.Equal(PaymentStatus.Failed, (await Db(db => db.Payments.SingleAsync(p => p.Id == payment.Id))).Status);
    }

    [Fact]
    public async Task RecurrentCancelled_TurnsAutoRenewOff()
    {
        var userId = await UserAsync(ApiHost.NewEmail());
        // PaidAsync returns the CloudPayments subscription id that its Pay notice attached to the
        // payment; the Recurrent notice names the subscription by that id.
        var subscriptionId = await PaidAsync(userId);

        var body = $"Id={subscriptionId}&AccountId={userId}&Status=Cancelled&Amount=490.00&Currency=RUB&Interval=Month&Period=1";
        Assert.Equal(0, await CodeAsync(await NotifyAsync("recurrent", body)));
        // A Cancelled status must turn auto-renew off.
        Assert.False((await Db(db => db.Subscriptions.SingleAsync(s => s.UserId == userId))).AutoRenewEnabled);
    }

    [Fact]
    public async Task CancelAutoRenew_FromBrowser()
    {
        var (browser, userId) = await BrowserAsync(ApiHost.NewEmail());
        // A paid subscription id comes first: CloudPaymentsSubscriptionsStub answers a cancel as
        // found only for an id carried by a paid CloudPayments payment.
        await PaidAsync(userId);

        // The POST is answered with the page itself (200), not a redirect, and that page carries
        // the confirmation text.
        var first = await browser.PostAsync("/Account/CancelAutoRenew", null);
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Contains("Автопродление отключено", await first.Content.ReadAsStringAsync());
        var subscription = await Db(db => db.Subscriptions.SingleAsync(s => s.UserId == userId));
        Assert.False(subscription.AutoRenewEnabled);
        // Cancelling auto-renew only stops renewal; the paid period keeps running.
        Assert.True(subscription.ExpiresAt > DateTime.UtcNow);
    }

    [Fact]
    public async Task HandOffCode_WorksOnce_NotTwice_NorAfterExpiry()
    {
        // With redirects off, the redirect status itself is seen, showing the page needs a
        // session.
        var anonymous = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        Assert.Equal(HttpStatusCode.Redirect, (await anonymous.GetAsync("/Account/Subscribe")).StatusCode);

        var email = ApiHost.NewEmail();
        var desktop = await host.SignInAsync(email);
        // The desktop client, signed in with a bearer token, asks for a one-time code that will
        // open the given path in a browser.
        var created = await desktop.PostAsJsonAsync("/api/auth/login-code", new { returnPath = "/Account/Subscribe" });
        var code = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()!;

        var browser = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var login = await browser.GetAsync("/Account/LoginWithCode?code=" + Uri.EscapeDataString(code));
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        // The code signs the browser in and redirects it to exactly the requested return path.
        Assert.Equal("/Account/Subscribe", login.Headers.Location!.OriginalString);
        var subscribe = await browser.GetStringAsync("/Account/Subscribe");
        Assert.Contains("Стандарт", subscribe);
        // The subscribe page offers a yearly period and paid plans but no Trial option.
        Assert.Contains("value=\"Yearly\"", subscribe);
        Assert.DoesNotContain("value=\"Trial\"", subscribe);

        // Using the same code again, even from another client, is refused with 400, because each
        // code works once.
        var again = await anonymous.GetAsync("/Account/LoginWithCode?code=" + Uri.EscapeDataString(code));
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);

        // A second code is created directly, and its row is moved one second into the past. The
        // row is found by LoginCodeHash.Compute of the code, because the stored value is the hash
        // and not the code itself.
        var expired = await CodeForAsync(await host.UserIdAsync(email));
        await host.WithDbAsync(async db =>
            (await db.LoginCodes.SingleAsync(c => c.CodeHash == LoginCodeHash.Compute(expired))).ExpiresAt = DateTime.UtcNow.AddSeconds(-1));
        Assert.Equal(HttpStatusCode.BadRequest, (await anonymous.GetAsync("/Account/LoginWithCode?code=" + Uri.EscapeDataString(expired))).StatusCode);
    }

    [Fact]
    public async Task Admin_QueriesShowData()
    {
        var (admin, adminId) = await BrowserAsync(WebHost.AdminEmail);
        var email = ApiHost.NewEmail();
        var userId = await UserAsync(email);
        await PaidAsync(userId);
        var payment = await Db(db => db.Payments.SingleAsync(p => p.UserId == userId));

        // The dashboard for seven days must render a UsersTotal figure.
        Assert.Contains("UsersTotal", await admin.GetStringAsync("/Admin?days=7"));
        // The unique e-mail, status ActivePaid and plan Start together match the user paid by
        // PaidAsync, and the admin's own row must not appear.
        var users = await admin.GetStringAsync("/Admin/Users?search=" + email + "&status=ActivePaid&plan=Start");
        Assert.Contains($"/Admin/Users/{userId}\"", users);
        Assert.DoesNotContain($"/Admin/Users/{adminId}\"", users);
        // The filter forms send their drop-downs left empty as empty values, which filter nothing.
        Assert.Contains($"/Admin/Users/{userId}\"", await admin.GetStringAsync("/Admin/Users?search=" + email + "&plan=&status=&sort=Newest"));
        // ExpiredTrial does not match a paid user, so the same search with that status hides them.
        Assert.DoesNotContain($"/Admin/Users/{userId}\"", await admin.GetStringAsync("/Admin/Users?search=" + email + "&plan=&status=ExpiredTrial&sort=Newest"));
        var details = await admin.GetStringAsync($"/Admin/Users/{userId}");
        Assert.Contains(email, details);
        // The payment's provider id, set by the Pay notice, appears on the user's page.
        Assert.Contains(payment.ProviderPaymentId!, details);
        Assert.Contains(payment.ExternalId!, await admin.GetStringAsync("/Admin/Payments"));
        // A cleared date field is sent empty too, and comes back filled with the default range's date.
        var defaults = AdminPaymentListQuery.CreateDefaultFilter();
        var cleared = await admin.GetStringAsync("/Admin/Payments?from=&to=&status=&plan=&search=&sort=Newest");
        Assert.Contains(payment.ExternalId!, cleared);
        Assert.Contains($"name=\"from\" value=\"{defaults.From:yyyy-MM-dd}\"", cleared);
        Assert.Contains($"name=\"to\" value=\"{defaults.ToExclusive.AddDays(-1):yyyy-MM-dd}\"", cleared);
        // Only to is cleared here, with status Failed. The paid payment is filtered out, while to
        // still falls back to the default date.
        var toCleared = await admin.GetStringAsync($"/Admin/Payments?from={defaults.From:yyyy-MM-dd}&to=&status=Failed&plan=&search=&sort=Newest");
        Assert.DoesNotContain(payment.ExternalId!, toCleared);
        Assert.Contains($"name=\"to\" value=\"{defaults.ToExclusive.AddDays(-1):yyyy-MM-dd}\"", toCleared);
    }

    [Fact]
    public async Task Admin_SubscriptionActions()
    {
        var (admin, _) = await BrowserAsync(WebHost.AdminEmail);
        var userId = await UserAsync(ApiHost.NewEmail());
        // Each call reads the subscription again in a fresh scope, so it sees the server's latest
        // save.
        Task<Subscription> Current() => Db(db => db.Subscriptions.SingleAsync(s => s.UserId == userId));
        Task<HttpResponseMessage> Act(string action, params (string, string)[] fields) =>
            admin.PostAsync($"/Admin/Users/{userId}/{action}", Form(fields));

        // create gives a Start subscription for 10 days from now.
        Assert.Equal(HttpStatusCode.OK, (await Act("create", ("plan", "Start"), ("days", "10"))).StatusCode);
        var created = await Current();
        Assert.Equal(PlanType.Start, created.PlanId);
        Assert.InRange(created.ExpiresAt, DateTime.UtcNow.AddDays(10), DateTime.UtcNow.AddDays(11));
        // A second create while a subscription exists is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Act("create", ("plan", "Start"), ("days", "10"))).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await Act("extend", ("days", "5"))).StatusCode);
        // extend adds 5 days to the existing expiry, not to now, within one second either side.
        Assert.InRange((await Current()).ExpiresAt, created.ExpiresAt.AddDays(5).AddSeconds(-1), created.ExpiresAt.AddDays(5).AddSeconds(1));

        // plan switches the plan of the existing subscription.
        Assert.Equal(HttpStatusCode.OK, (await Act("plan", ("plan", "Pro"))).StatusCode);
        Assert.Equal(PlanType.Pro, (await Current()).PlanId);

        var date = DateTime.UtcNow.Date.AddDays(40);
        Assert.Equal(HttpStatusCode.OK, (await Act("expiry", ("date", date.ToString("yyyy-MM-dd")))).StatusCode);
        // expiry takes a calendar date. The stored value must equal what ToExpiryUtc makes of that
        // date, within 1 ms.
        Assert.Equal(AdminSubscriptionActions.ToExpiryUtc(date), (await Current()).ExpiresAt, TimeSpan.FromMilliseconds(1));
    }

    [Fact]
    public async Task Admin_RefusesOtherUsers()
    {
        var (browser, userId) = await BrowserAsync(ApiHost.NewEmail());
        // A signed-in non-admin gets 403 on admin pages.
        Assert.Equal(HttpStatusCode.Forbidden, (await browser.GetAsync("/Admin/Users")).StatusCode);
        var action = await browser.PostAsync($"/Admin/Users/{userId}/create", Form(("plan", "Pro"), ("days", "30")));
        Assert.Equal(HttpStatusCode.Forbidden, action.StatusCode);
        // The refused create leaves the user with no subscription at all.
        Assert.False(await Db(db => db.Subscriptions.AnyAsync(s => s.UserId == userId)));
    }

    [Fact]
    public async Task Help_OpenToAnyone()
    {
        // The help page needs no session and must mention words.txt.
        var help = await host.CreateClient().GetAsync("/help");
        Assert.Equal(HttpStatusCode.OK, help.StatusCode);
        Assert.Contains("words.txt", await help.Content.ReadAsStringAsync());
    }

    private async Task<T> Db<T>(Func<SayPlusDbContext, Task<T>> query)
    {
        // default(T)! only seeds the variable; the query's result replaces it inside the lambda.
        var result = default(T)!;
        await host.WithDbAsync(async db => result = await query(db));
        return result;
    }

    /// <summary>
    /// Finds or creates the user through UserManager without any PIN, so the admin e-mail and fresh
    /// e-mails both work. An existing user is reused, not duplicated.
    /// </summary>
    private async Task<Guid> UserAsync(string email)
    {
        using var scope = host.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
        var user = await users.FindByEmailAsync(email);
        if (user == null)
        {
            user = new AppUser { Id = Guid.NewGuid(), UserName = email, Email = email, CreatedAt = DateTime.UtcNow };
            Assert.True((await users.CreateAsync(user)).Succeeded);
        }

        return user.Id;
    }

    private async Task<string> CodeForAsync(Guid userId)
    {
        using var scope = host.Services.CreateScope();
        // Sends CreateLoginCodeRequest directly through MediatR, so no bearer token or return path
        // is needed.
        var created = await scope.ServiceProvider.GetRequiredService<IMediator>()
            .Send(new CreateLoginCodeRequest { UserId = userId });
        return created.Code!;
    }

    /// <summary>A browser signed in through the hand-off.</summary>
    private async Task<(HttpClient Browser, Guid UserId)> BrowserAsync(string email)
    {
        var userId = await UserAsync(email);
        var browser = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // The code is escaped because it goes into a query string.
        var login = await browser.GetAsync("/Account/LoginWithCode?code=" + Uri.EscapeDataString(await CodeForAsync(userId)));
        // A redirect shows that the code was accepted and the session cookie set.
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        return (browser, userId);
    }

    private async Task<Payment> PendingAsync(Guid userId)
    {
        using var scope = host.Services.CreateScope();
        // A monthly Start checkout creates the pending payment, and the row is then read back by
        // the returned PaymentId.
        var checkout = await scope.ServiceProvider.GetRequiredService<CloudPaymentsCheckoutService>()
            .StartCheckoutAsync(userId, PlanType.Start, BillingPeriod.Monthly);
        return await Db(db => db.Payments.SingleAsync(p => p.Id == checkout.PaymentId));
    }

    /// <summary>A Start subscription paid through a signed Pay notification; returns its CloudPayments id.</summary>
    private async Task<string> PaidAsync(Guid userId)
    {
        var payment = await PendingAsync(userId);
        // A fresh subscription id on each call keeps ids unique across tests that share the
        // database.
        var subscriptionId = "sc_" + Guid.NewGuid().ToString("N");
        Assert.Equal(0, await CodeAsync(await NotifyAsync("pay", PayBody(payment, userId, subscriptionId))));
        return subscriptionId;
    }

    /// <summary>
    /// A random TransactionId makes each new body a distinct notice. The amount is the payment's
    /// minor units converted back to an amount and printed with the invariant culture, so it
    /// matches the payment. Email is sent URL-encoded.
    /// </summary>
    private static string PayBody(Payment payment, Guid userId, string subscriptionId) =>
        $"TransactionId={Random.Shared.NextInt64(1, long.MaxValue)}&Amount={BillingPeriodCalculator.MinorToAmount(payment.AmountMinor).ToString(CultureInfo.InvariantCulture)}"
        + $"&Currency=RUB&InvoiceId={payment.ExternalId}&AccountId={userId}&SubscriptionId={subscriptionId}"
        + "&Status=Completed&OperationType=Payment&Email=a%40b.ru";

    /// <summary>
    /// Posts a notification signed the way CloudPayments signs it: Content-HMAC over the raw body,
    /// or X-Content-HMAC over the URL-decoded one.
    /// </summary>
    private async Task<HttpResponseMessage> NotifyAsync(string kind, string body, string secret = WebHost.Secret, bool xHeader = false)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new("application/x-www-form-urlencoded");
        // With xHeader, the HMAC covers the decoded text, so a%40b is signed as a@b, while the
        // bytes sent stay the raw body.
        var signed = xHeader ? Encoding.UTF8.GetBytes(WebUtility.UrlDecode(body)) : bytes;
        content.Headers.Add(xHeader ? "X-Content-HMAC" : "Content-HMAC",
            Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), signed)));
        // A new client without cookies posts the notice, so no browser session is involved.
        return await host.CreateClient().PostAsync("/api/cloudpayments/" + kind, content);
    }

    /// <summary>
    /// Every notice answer is read as JSON holding a numeric code.
    /// </summary>
    private static async Task<int> CodeAsync(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetInt32();

    /// <summary>
    /// Builds a form body in application/x-www-form-urlencoded from the field pairs.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => KeyValuePair.Create(f.Key, f.Value)));
}
