/*
 * Covers PIN sign-in on one shared host. A successful sign-in opens a trial. Five wrong PINs lock
 * the account, so that even the right PIN is then refused. Wrong guesses sent concurrently are
 * each counted. Protected endpoints refuse calls that carry no bearer token. Every test uses its
 * own e-mail, so the tests can share the database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Api.Tests;

public class AuthTests(ApiHost host) : IClassFixture<ApiHost>
{
    [Fact]
    public async Task PinFromEmail_SignsInAndOpensTheTrialAccount()
    {
        var client = await host.SignInAsync(ApiHost.NewEmail());

        var account = await client.GetFromJsonAsync<JsonElement>("/api/account");

        Assert.Equal("Trial", account.GetProperty("displayPlanType").GetString());
        Assert.True(account.GetProperty("subscriptionActive").GetBoolean());
    }

    [Fact]
    public async Task WrongPins_LockTheAccountAtTheFifth()
    {
        var email = ApiHost.NewEmail();
        var client = host.CreateClient();
        (await client.PostAsJsonAsync("/api/auth/request-pin", new { email })).EnsureSuccessStatusCode();
        var pin = host.ReadPin(email);
        // Any six-digit value other than the real PIN is wrong; the second fixed guess covers the
        // case where the PIN itself is 111111.
        var wrong = pin == "111111" ? "222222" : "111111";

        for (var attempt = 1; attempt <= 5; attempt++)
        {
            var response = await client.PostAsJsonAsync("/api/auth/verify-pin", new { email, pinCode = wrong });
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // Attempts one to four each give the plain wrong-PIN message, and the fifth gives the
            // lock message instead.
            Assert.Equal(attempt < 5 ? "Неверный пин-код" : "Превышено количество попыток. Аккаунт заблокирован на 15 минут.",
                body.GetProperty("message").GetString());
        }

        // Once locked, even the correct PIN is refused, and the response carries a null token.
        var locked = await client.PostAsJsonAsync("/api/auth/verify-pin", new { email, pinCode = pin });
        var lockedBody = await locked.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Аккаунт заблокирован. Попробуйте позже.", lockedBody.GetProperty("message").GetString());
        Assert.Equal(JsonValueKind.Null, lockedBody.GetProperty("token").ValueKind);

        // Wrong PINs sent all at once are each counted, so no more than four are judged before the lock.
        var racer = ApiHost.NewEmail();
        (await client.PostAsJsonAsync("/api/auth/request-pin", new { email = racer })).EnsureSuccessStatusCode();
        var racerWrong = host.ReadPin(racer) == "111111" ? "222222" : "111111";
        // Twelve separate clients post at the same time, so the verifications race each other on
        // the server.
        var answers = await Task.WhenAll(Enumerable.Range(0, 12).Select(async _ =>
            (await (await host.CreateClient().PostAsJsonAsync("/api/auth/verify-pin", new { email = racer, pinCode = racerWrong }))
                .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString()));
        // If the attempt counter lost updates under the race, more than four wrong-PIN answers
        // could come back; the other requests must get lock messages.
        Assert.InRange(answers.Count(message => message == "Неверный пин-код"), 0, 4);
    }

    [Theory]
    [InlineData("GET", "/api/account")]
    [InlineData("POST", "/api/transform")]
    [InlineData("POST", "/api/transcribe")]
    [InlineData("POST", "/api/auth/login-code")]
    public async Task CallsWithoutToken_Get401(string method, string url)
    {
        // POST requests carry a valid JSON body, so the 401 can only come from the missing token.
        var response = await host.CreateClient().SendAsync(new HttpRequestMessage(new HttpMethod(method), url)
        {
            Content = method == "POST" ? JsonContent.Create(new { text = "привет" }) : null,
        });

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
