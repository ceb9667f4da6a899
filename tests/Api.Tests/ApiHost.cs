/*
 * Starts the server in-process for API tests and gives them helpers to sign in and reach the
 * database. Each host instance gets a freshly named PostgreSQL database and its own temp folder.
 * ConfigureWebHost writes the transcript file and lays in-memory settings over the server's
 * configuration, applying the derived host's Settings last. Sign-in goes through the real PIN
 * flow: request-pin writes an .eml file to the pickup folder, ReadPin pulls the six-digit code out
 * of it, and verify-pin returns the bearer token. DisposeAsync stops the server before it drops
 * the database and deletes the folder.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Api.Tests;

/// <summary>
/// The server on a test host with its own PostgreSQL database (TEST_PG, made by the server's
/// EnsureCreated at start, dropped on dispose), a temp mail pickup folder and stand-in settings.
/// </summary>
public class ApiHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// Passed to the server as SpeechStub:RubPerSecond. It is written with the invariant culture
    /// below, so it always reads 0.5 with a dot and never with a culture's comma.
    /// </summary>
    public const decimal RubPerSecond = 0.5m;
    /// <summary>
    /// Written to the transcript file; DictationTests expects /api/transcribe to return exactly
    /// this text for non-silent audio.
    /// </summary>
    public const string Transcript = "Привет, это проверка распознавания.";

    /// <summary>
    /// One temp folder per host holds both the transcript file and the mail pickup folder, and
    /// DisposeAsync deletes it with everything inside.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sayplus-api-").FullName;

    /// <summary>
    /// TEST_PG supplies the server, port and credentials, but the database name is always replaced
    /// by a random one, so separate hosts and reruns never share data. The initializer runs once
    /// per instance, so the server and DisposeAsync see the same name.
    /// </summary>
    public string ConnectionString { get; } = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("TEST_PG") ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres")
    {
        Database = "sayplus_test_" + Guid.NewGuid().ToString("N"),
    }.ConnectionString;

    /// <summary>
    /// Handed to the server as Email:PickupDirectory; ReadPin scans the .eml files written here.
    /// </summary>
    public string PickupDirectory => Path.Combine(_root, "mail");

    /// <summary>Extra settings a derived host adds; they override the server's appsettings.</summary>
    protected virtual IDictionary<string, string?> Settings => new Dictionary<string, string?>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The file is written before the host is built, so it already exists when the first
        // transcription reads it.
        var transcript = Path.Combine(_root, "transcript.txt");
        File.WriteAllText(transcript, Transcript);
        var settings = new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = ConnectionString,
            ["Email:PickupDirectory"] = PickupDirectory,
            ["SpeechStub:TranscriptFile"] = transcript,
            ["SpeechStub:RubPerSecond"] = RubPerSecond.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        // A key set by both the base and the derived host takes the derived value, because the
        // derived entries are copied in after the base ones.
        foreach (var (key, value) in Settings) settings[key] = value;
        // The Development environment name makes the default host also load the server's
        // environment-specific settings and registrations.
        builder.UseEnvironment("Development");
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(settings));
    }

    /// <summary>
    /// A GUID in the local part makes every address unique, so tests that share one host and one
    /// database never collide on a user.
    /// </summary>
    public static string NewEmail() => $"u{Guid.NewGuid():N}@example.com";

    /// <summary>The PIN of the newest e-mail sent to this address.</summary>
    public string ReadPin(string email)
    {
        // Picks the newest .eml addressed to this e-mail by last write time, so a second PIN
        // request wins over the first. First throws if no mail for the address exists yet.
        // Stripping CR lets the header/body split look for a plain LF blank line.
        var mail = Directory.GetFiles(PickupDirectory, "*.eml")
            .Select(path => (Time: File.GetLastWriteTimeUtc(path), Text: File.ReadAllText(path)))
            .Where(m => m.Text.Contains("To: " + email, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(m => m.Time)
            .First().Text.Replace("\r", "");
        // The body starts just after the first blank line, which ends the headers.
        var body = mail[(mail.IndexOf("\n\n", StringComparison.Ordinal) + 2)..];
        // A base64 body is wrapped over several lines, so all whitespace is removed before it is
        // decoded as UTF-8.
        if (mail.Contains("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase))
            body = Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(body, @"\s", "")));
        // Takes the first run of exactly six digits that has no digit on either side. From "код
        // 123456, 15 минут" this yields 123456, and a seven-digit number is skipped. If no such
        // run exists, the result is an empty string.
        return Regex.Match(body, @"(?<!\d)\d{6}(?!\d)").Value;
    }

    /// <summary>Requests a PIN, reads it from the pickup e-mail and returns a client with the token.</summary>
    public async Task<HttpClient> SignInAsync(string email)
    {
        // The same client is returned with the token set, so callers make their authenticated
        // calls through it.
        var client = CreateClient();
        (await client.PostAsJsonAsync("/api/auth/request-pin", new { email })).EnsureSuccessStatusCode();
        var verify = await client.PostAsJsonAsync("/api/auth/verify-pin", new { email, pinCode = ReadPin(email) });
        verify.EnsureSuccessStatusCode();
        // ReadFromJsonAsync uses web defaults, which match names case-insensitively, so the
        // response's "token" fills Token.
        var token = (await verify.Content.ReadFromJsonAsync<TokenBody>())!.Token;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>Runs work against the server's database in a fresh scope and saves.</summary>
    public async Task WithDbAsync(Func<SayPlusDbContext, Task> work)
    {
        // A fresh scope gives a new DbContext, so rows written by earlier requests are read from
        // the database and not from a tracked cache.
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SayPlusDbContext>();
        await work(db);
        // Saving after the work lets setup code simply change or add entities. Read-only work has
        // nothing tracked as changed, so the save writes nothing.
        await db.SaveChangesAsync();
    }

    public async Task<Guid> UserIdAsync(string email)
    {
        var id = Guid.Empty;
        // The id is captured from inside the lambda. SingleAsync throws if no user with this
        // e-mail exists yet.
        await WithDbAsync(async db => id = (await db.Users.SingleAsync(u => u.Email == email)).Id);
        return id;
    }

    public override async ValueTask DisposeAsync()
    {
        // The server is stopped first so its connections close. PostgreSQL refuses to drop a
        // database while other sessions still use it, which is also why the pools are cleared.
        await base.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        // A separate context is built from the connection string because the server's services are
        // already disposed at this point.
        await using (var db = new SayPlusDbContext(new DbContextOptionsBuilder<SayPlusDbContext>().UseNpgsql(ConnectionString).Options))
        {
            await db.Database.EnsureDeletedAsync();
        }

        // Removes the transcript file and all pickup mail together with the folder.
        Directory.Delete(_root, recursive: true);
        GC.SuppressFinalize(this);
    }

    private sealed record TokenBody(string Token);
}
