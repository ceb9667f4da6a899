using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Application.TransformText;
using Desktop.Services;
using Xunit;

namespace Desktop.Tests;

/// <summary>
/// Against the real server on the desktop's Api:BaseUrl, started by tests/run-all.sh: its mail
/// pickup folder is SAYPLUS_TEST_PICKUP (else 004_Api/mail-pickup of a Development run) and its
/// database the one in ConnectionStrings__Default (else sayplus), where the plan states are set.
/// </summary>
public sealed class ApiClientTests
{
    /// <summary>
    /// Must match the address the server under test listens on.
    /// </summary>
    private const string BaseUrl = "http://localhost:5218";

    [Fact]
    public async Task SignIn_WithPinFromMail_WrongPinRefused_AccountShowsTrial()
    {
        var email = NewEmail();
        using var auth = new AuthService(BaseUrl);

        var (requested, _) = await auth.RequestPinAsync(email);
        Assert.True(requested);
        var pin = ReadPinFromMail(email);

        // Adding one modulo 1 000 000 and padding to six digits always gives a different
        // valid-looking PIN. For example, 999999 becomes 000000.
        var wrongPin = ((int.Parse(pin) + 1) % 1000000).ToString("D6");
        var (wrongOk, wrongMessage, wrongToken) = await auth.VerifyPinAsync(email, wrongPin);
        Assert.False(wrongOk);
        Assert.Null(wrongToken);
        // Checks only that the refusal message has at least one Cyrillic letter.
        Assert.Matches("[А-Яа-я]", wrongMessage);

        var (ok, _, token) = await auth.VerifyPinAsync(email, pin);
        Assert.True(ok);
        using var client = new SayPlusApiClient(BaseUrl);
        client.SetBearerToken(token);
        var account = await client.GetAccountAsync();

        Assert.NotNull(account);
        Assert.Equal("Пробный", account!.PlanName);
        Assert.True(account.SubscriptionExpiresAt > DateTime.UtcNow);
        Assert.Equal(200, account.SmartEditLimit);
    }

    [Fact]
    public async Task NoToken_IsUnauthorized_AndAccountIsNull()
    {
        using var client = new SayPlusApiClient(BaseUrl);

        // A transform with no bearer token must be refused as unauthorized, while the account read
        // returns null rather than throwing.
        var ex = await Assert.ThrowsAsync<SayPlusApiException>(() => Transform(client, "привет"));

        Assert.True(client.IsUnauthorizedException(ex));
        Assert.Null(await client.GetAccountAsync());
    }

    /// <summary>
    /// psql substitutes :'email' as a quoted literal from the -v email= argument that RunSql
    /// passes. The empty statement leaves the fresh trial unchanged, so the language refusal is
    /// driven by the text alone.
    /// </summary>
    public static TheoryData<string, string> Refusals => new()
    {
        // Each plan state in SQL, then the call and the check that must recognize the refusal.
        { "UPDATE \"Subscriptions\" SET \"ExpiresAt\" = now() - interval '1 day' WHERE \"UserId\" = (SELECT \"Id\" FROM \"AspNetUsers\" WHERE \"Email\" = :'email');", "subscription_inactive" },
        { "UPDATE \"Subscriptions\" SET \"PlanId\" = 1 WHERE \"UserId\" = (SELECT \"Id\" FROM \"AspNetUsers\" WHERE \"Email\" = :'email');", "smart_edit_limit" },
        { "INSERT INTO \"Usages\" (\"Id\", \"UserId\", \"TotalTokens\", \"CreatedAt\") SELECT gen_random_uuid(), \"Id\", 200000, now() FROM \"AspNetUsers\" WHERE \"Email\" = :'email';", "token_limit" },
        { "UPDATE \"Subscriptions\" SET \"PlanId\" = 4 WHERE \"UserId\" = (SELECT \"Id\" FROM \"AspNetUsers\" WHERE \"Email\" = :'email');", "audio_seconds_limit" },
        { "", "russian_text_required" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task ServerRefusal_IsReadByItsCheck(string sql, string code)
    {
        var email = NewEmail();
        using var client = await SignInAsync(email);
        if (sql.Length > 0)
            RunSql(sql, email);

        // The audio limit is checked through transcription with a four-byte body, and every other
        // code through a transform. Only the language case sends non-Russian text.
        var ex = await Assert.ThrowsAsync<SayPlusApiException>(() => code == "audio_seconds_limit"
            ? client.TranscribeAsync(Encoding.ASCII.GetBytes("RIFF"), ["GitHub"])
            : Transform(client, code == "russian_text_required" ? "Привіт, як справи? Дякую їй" : "привет как дела"));

        var checks = new Dictionary<string, bool>
        {
            ["subscription_inactive"] = client.IsSubscriptionInactiveException(ex),
            ["smart_edit_limit"] = client.IsSmartEditLimitExceededException(ex),
            ["token_limit"] = client.IsTokenLimitExceededException(ex),
            ["audio_seconds_limit"] = client.IsAudioSecondsLimitExceededException(ex),
            ["russian_text_required"] = client.IsLanguageMismatchException(ex),
            ["401"] = client.IsUnauthorizedException(ex),
        };
        // Exactly one predicate may match the exception, the expected one, and the 401 check must
        // stay false for every refusal.
        Assert.Equal([code], checks.Where(c => c.Value).Select(c => c.Key));
        Assert.Matches("[А-Яа-я]", ex.Message);
    }

    [Fact]
    public async Task BadRequest_IsAServerErrorWithItsMessage()
    {
        using var client = await SignInAsync(NewEmail());

        var ex = await Assert.ThrowsAsync<SayPlusApiException>(() => Transform(client, " "));

        Assert.Equal(System.Net.HttpStatusCode.BadRequest, ex.StatusCode);
        Assert.False(client.IsUnauthorizedException(ex) || client.IsSubscriptionInactiveException(ex));
        Assert.Matches("[А-Яа-я]", ex.Message);
    }

    private static Task Transform(SayPlusApiClient client, string text) =>
        client.TransformAsync(text, CleanupModeId.Light, TranslationTargetId.None, []);

    /// <summary>
    /// Twelve hex digits give each test its own account, so plan changes in one test do not reach
    /// another.
    /// </summary>
    private static string NewEmail() => "desktop-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.com";

    private static async Task<SayPlusApiClient> SignInAsync(string email)
    {
        using var auth = new AuthService(BaseUrl);
        Assert.True((await auth.RequestPinAsync(email)).Success);
        var (ok, message, token) = await auth.VerifyPinAsync(email, ReadPinFromMail(email));
        Assert.True(ok, message);
        var client = new SayPlusApiClient(BaseUrl);
        client.SetBearerToken(token);
        return client;
    }

    /// <summary>The newest pickup mail to the address holds the PIN in its base64 body.</summary>
    private static string ReadPinFromMail(string email)
    {
        var pickup = Environment.GetEnvironmentVariable("SAYPLUS_TEST_PICKUP");
        // Without the variable, the code walks up from the test binaries to the first directory
        // that holds 004_Api. It fails if no such directory exists.
        if (string.IsNullOrEmpty(pickup))
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "004_Api")))
                dir = dir.Parent;
            Assert.NotNull(dir);
            pickup = Path.Combine(dir!.FullName, "004_Api", "mail-pickup");
        }

        // Files are ordered newest first, so the first match is the latest PIN sent to this
        // address.
        var mail = new DirectoryInfo(pickup)
            .GetFiles("*.eml")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => File.ReadAllText(f.FullName))
            .First(text => text.Contains("X-Receiver: " + email));
        // The body starts after the first blank line. Its base64 is wrapped with CRLF, which is
        // removed before decoding, and the PIN is the first standalone six-digit run.
        var body = mail.Substring(mail.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
        var text = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", string.Empty).Trim()));
        return Regex.Match(text, @"\b\d{6}\b").Value;
    }

    private static void RunSql(string sql, string email)
    {
        // The database name comes from the connection string's Database= part, falling back to the
        // default database when it is missing.
        var database = Regex.Match(Environment.GetEnvironmentVariable("ConnectionStrings__Default") ?? string.Empty, "Database=([^;]+)");
        // ON_ERROR_STOP makes psql exit non-zero on the first failing statement, so the exit-code
        // assertion below catches SQL errors.
        var psql = new ProcessStartInfo(
            "psql",
            "-h localhost -U postgres -d " + (database.Success ? database.Groups[1].Value : "sayplus") + " -v ON_ERROR_STOP=1 -v email=" + email)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psql.EnvironmentVariables["PGPASSWORD"] = "postgres";
        using var process = Process.Start(psql)!;
        // Closing standard input ends the script, and psql exits after running it.
        process.StandardInput.WriteLine(sql);
        process.StandardInput.Close();
        process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A non-zero exit fails the test with psql's error output as the message.
        Assert.True(process.ExitCode == 0, error);
    }
}
