/*
 * Drives the whole text-transform command through MediatR, resolved from the fixture's service
 * provider, with the fake model scripted for each call. The class fixture and its database are
 * shared, but the constructor runs for every test. Each test therefore gets a new user id with its
 * own active Standard subscription.
 */
using Application.TransformText;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Application.Tests;

public class TransformTextTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _pg;

    public TransformTextTests(PgDatabase pg)
    {
        _pg = pg;
        // The id is set on the shared fake before any service resolves it, so every handler in
        // this test sees this user.
        _pg.User.Id = Guid.NewGuid();
        using var db = pg.NewContext();
        var now = DateTime.UtcNow;
        db.Subscriptions.Add(new Subscription
        {
            Id = Guid.NewGuid(), UserId = _pg.User.Id.Value, PlanId = PlanType.Standard,
            StartedAt = now.AddMinutes(-1), ExpiresAt = now.AddDays(30), CreatedAt = now,
        });
        db.SaveChanges();
    }

    /// <summary>
    /// Builds a new provider and scope for each call. The scripted reply must be set before Send,
    /// because the fake returns whatever Reply holds when the handler calls it.
    /// </summary>
    private async Task<TransformTextResult> Send(string reply, string text, DictationContext? context = null)
    {
        _pg.Llm.Reply = reply;
        await using var services = _pg.Services();
        using var scope = services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>()
            .Send(new TransformTextCommand(text, CleanupModeId.Light, TranslationTargetId.None, Context: context));
    }

    [Fact]
    public async Task Cleanup_ParsesDoubts_NormalizesAndRecordsUsage()
    {
        var result = await Send(
            "{\"text\":\"запусти пруд на сервере за 500 рублей\",\"doubts\":[{\"source\":\"пруд\",\"occurrence\":1,\"alternatives\":[\"прод\"]}]}",
            "ну запусти пруд на сервере за пятьсот рублей");

        // The model's reply is lowercase. The returned text is capitalized and its amount has been
        // rewritten with the currency sign, so normalization runs on the model output as well.
        Assert.Equal("Запусти пруд на сервере за 500 ₽", result.Text);
        Assert.Equal("пруд", Assert.Single(result.Doubts!).Source);
        Assert.Equal(100, result.RemainingPercent);
        Assert.Equal("cleanup_doubts", _pg.Llm.Last!.ResponseFormat!.SchemaName);
        await using var db = _pg.NewContext();
        // The fake's fixed 1000 tokens show up as a stored usage row, which proves the transform
        // records usage.
        Assert.True(await db.Usages.AnyAsync(u => u.UserId == _pg.User.Id && u.TotalTokens == 1000));
    }

    [Fact]
    public async Task ContextCleanup_ReportsCandidateDecision_AndKeepsDictatedWord()
    {
        var context = new DictationContext("Terminal", null, ["вчера выкатили прод"], null, null);
        var result = await Send(
            "{\"text\":\"Запусти прод на сервере\",\"candidate\":{\"source\":\"пруд\",\"replacement\":\"прод\"},\"doubts\":[]}",
            "запусти пруд на сервере",
            context);

        // The model applied the context replacement. The handler reports the candidate decision
        // but returns the dictated word.
        Assert.Equal("would_apply_restored", result.ContextCandidateDecision);
        Assert.Equal("Запусти пруд на сервере", result.Text);
    }

    /// <summary>
    /// A broken JSON reply, a reply in English and a chatty reply each fall back to the polished
    /// source. In the first row the leading filler stays while the spoken hyphen is still
    /// converted.
    /// </summary>
    [Theory]
    [InlineData("{\"text\": broken", "эээ отправь отчет дефис финал завтра", "Эээ отправь отчет-финал завтра")]
    [InlineData("Send the report tomorrow", "отправь отчет завтра", "Отправь отчет завтра")]
    [InlineData("Конечно! Вот готовое деловое письмо вашим коллегам о переносе встречи",
        "напиши коллегам что релиз переносится на среду", "Напиши коллегам что релиз переносится на среду")]
    public async Task RejectedOutput_FallsBackToPolishedSource(string reply, string text, string expected)
        => Assert.Equal(expected, (await Send(reply, text)).Text);

    [Fact]
    public async Task NonRussianSource_WithoutUsableOutput_Throws()
        => await Assert.ThrowsAsync<RussianTextRequiredException>(() => Send("", "що це таке, дякую"));
}
