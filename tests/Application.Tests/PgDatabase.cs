/*
 * Provides the database fixture plus two fakes: a language-model client and a current-user
 * service. Tests set the fakes' public fields to script replies and pick the user, then read back
 * the last request.
 */
using Application;
using Application.Abstractions;
using Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Application.Tests;

/// <summary>
/// A fresh PostgreSQL database per test class (TEST_PG, default localhost postgres/postgres),
/// created with the seeded plans and dropped at the end; Services joins it the way a host does.
/// </summary>
public sealed class PgDatabase : IDisposable
{
    /// <summary>
    /// The Guid in "N" format is 32 hex digits with no hyphens, which keeps the database name a
    /// plain identifier that is unique for each fixture instance.
    /// </summary>
    public readonly string ConnectionString =
        (Environment.GetEnvironmentVariable("TEST_PG") ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres")
        + ";Database=app_tests_" + Guid.NewGuid().ToString("N");

    public readonly FakeLlm Llm = new();
    public readonly FakeUser User = new();

    public PgDatabase()
    {
        using var db = NewContext();
        // The database is deleted before it is created, so a leftover database with the same name
        // cannot be reused.
        db.Database.EnsureDeleted();
        db.Database.EnsureCreated();
    }

    public SayPlusDbContext NewContext()
        => new(new DbContextOptionsBuilder<SayPlusDbContext>().UseNpgsql(ConnectionString).Options);

    /// <summary>
    /// The fakes are registered as the same singleton instances the fixture holds, so changes a
    /// test makes to Llm or User are seen by the handlers it resolves.
    /// </summary>
    public ServiceProvider Services() => new ServiceCollection()
        .AddLogging()
        .AddDbContext<SayPlusDbContext>(options => options.UseNpgsql(ConnectionString))
        .AddSingleton<ILlmClient>(Llm)
        .AddSingleton<ICurrentUserService>(User)
        .AddApplication()
        .BuildServiceProvider();

    public void Dispose()
    {
        using var db = NewContext();
        db.Database.EnsureDeleted();
    }
}

public sealed class FakeLlm : ILlmClient
{
    public string Reply = string.Empty;
    public LlmCompletionRequest? Last;

    /// <summary>
    /// Records the request and answers with the scripted reply and a fixed 1000. TransformTextTests
    /// finds that 1000 stored as a usage row's TotalTokens.
    /// </summary>
    public Task<LlmCompletionResult> CompleteAsync(LlmCompletionRequest request, CancellationToken cancellationToken = default)
    {
        Last = request;
        return Task.FromResult(new LlmCompletionResult(Reply, 1000));
    }
}

public sealed class FakeUser : ICurrentUserService
{
    public Guid? Id;
    /// <summary>
    /// Returns null until a test sets Id.
    /// </summary>
    public Guid? GetUserId() => Id;
}
