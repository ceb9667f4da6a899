/*
 * Drives /api/transform and /api/transcribe as a signed-in trial user and checks both the answers
 * and the usage the server records. Quota tests sign in, write rows straight into the database
 * through WithDbAsync to put the user at a limit, and then expect a refusal. A refusal carries a
 * machine code and a Russian message. The WAV sent for transcription is built in memory, so its
 * length in seconds is known exactly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Domain;
using Microsoft.EntityFrameworkCore;

namespace Api.Tests;

public class DictationTests(ApiHost host) : IClassFixture<ApiHost>
{
    /// <summary>
    /// Light cleanup with no translation and a one-term dictionary. The GitHub term is what lets a
    /// sound-alike word come back as a doubt.
    /// </summary>
    private static object Cleanup(string text) => new { text, cleanupMode = "Light", translation = "None", terms = new[] { "GitHub" } };

    [Fact]
    public async Task TrialUser_GetsCleanedTextAndSpendsTokens()
    {
        var email = ApiHost.NewEmail();
        var client = await host.SignInAsync(email);

        var response = await client.PostAsJsonAsync("/api/transform", Cleanup("ну запушь ветку в гитхап"));

        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // Only the core phrase is checked, and case is ignored, so changes to filler words or
        // capitalisation around it do not fail the test.
        Assert.Contains("запушь ветку в гитхап", body.GetProperty("text").GetString(), StringComparison.OrdinalIgnoreCase);
        // The dictionary reaches the prompt, and the word that sounds like its term comes back as a doubt.
        var doubt = Assert.Single(body.GetProperty("doubts").EnumerateArray());
        // "гитхап" is written differently from GitHub but sounds like it, so it is the only doubt,
        // with GitHub as its first alternative.
        Assert.Equal(("гитхап", "GitHub"), (doubt.GetProperty("source").GetString(), doubt.GetProperty("alternatives")[0].GetString()));
        var userId = await host.UserIdAsync(email);
        // Usage rows hold the tokens counted for each call, so a sum above zero shows the call was
        // billed to this user.
        await host.WithDbAsync(async db => Assert.True(await db.Usages.Where(u => u.UserId == userId).SumAsync(u => u.TotalTokens) > 0));
    }

    [Theory]
    [InlineData("expired", HttpStatusCode.Forbidden, "subscription_inactive")]
    [InlineData("smart_edits", HttpStatusCode.TooManyRequests, "smart_edit_limit")]
    [InlineData("tokens", HttpStatusCode.TooManyRequests, "token_limit")]
    public async Task Transform_IsRefusedOverTheQuota(string state, HttpStatusCode status, string code)
    {
        var email = ApiHost.NewEmail();
        var client = await host.SignInAsync(email);
        var userId = await host.UserIdAsync(email);
        await host.WithDbAsync(async db =>
        {
            // Limits come from the Trial plan row, so the test follows whatever values are seeded.
            // The ! requires the Trial plan to have these limits set.
            var plan = await db.Plans.SingleAsync(p => p.Type == PlanType.Trial);
            var now = DateTime.UtcNow;
            // Each case pushes exactly one limit to its edge: an expiry one minute in the past, as
            // many usages as the smart-edit limit, or a single usage holding the whole token
            // limit.
            if (state == "expired")
                (await db.Subscriptions.SingleAsync(s => s.UserId == userId)).ExpiresAt = now.AddMinutes(-1);
            else if (state == "smart_edits")
                db.Usages.AddRange(Enumerable.Range(0, plan.SmartEditLimit!.Value)
                    .Select(_ => new Usage { Id = Guid.NewGuid(), UserId = userId, TotalTokens = 0, CreatedAt = now }));
            else
                db.Usages.Add(new Usage { Id = Guid.NewGuid(), UserId = userId, TotalTokens = plan.TokenLimit!.Value, CreatedAt = now });
        });

        var response = await client.PostAsJsonAsync("/api/transform", Cleanup("привет как дела"));

        await AssertRefusal(response, status, code);
    }

    [Fact]
    public async Task NonRussianDictation_IsRefused()
    {
        var client = await host.SignInAsync(ApiHost.NewEmail());

        // Ukrainian text is Cyrillic but not Russian, and it must be refused with 422.
        var response = await client.PostAsJsonAsync("/api/transform", Cleanup("дякую що прийшли на зустріч"));

        await AssertRefusal(response, HttpStatusCode.UnprocessableEntity, "russian_text_required");
    }

    [Fact]
    public async Task Transcription_ReturnsTheTextAndRecordsAudioUsage()
    {
        var email = ApiHost.NewEmail();
        var client = await host.SignInAsync(email);

        // Two seconds at 16 kHz is 32000 samples, or 64000 data bytes. The header's byte rate is
        // 32000, so 64000 / 32000 gives exactly 2.0 recorded seconds.
        var response = await client.PostAsync("/api/transcribe", WavForm(seconds: 2));

        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(ApiHost.Transcript, body.GetProperty("text").GetString());
        var account = await client.GetFromJsonAsync<JsonElement>("/api/account");
        Assert.Equal(2.0, account.GetProperty("audioSecondsUsed").GetDouble());
    }

    [Fact]
    public async Task Transcription_IsRefusedOverTheAudioLimit()
    {
        var email = ApiHost.NewEmail();
        var client = await host.SignInAsync(email);
        var userId = await host.UserIdAsync(email);
        await host.WithDbAsync(async db =>
        {
            var plan = await db.Plans.SingleAsync(p => p.Type == PlanType.Trial);
            // A single row that already holds the whole audio limit puts the user at that limit,
            // so one more second is refused.
            db.AudioUsages.Add(new AudioUsage { Id = Guid.NewGuid(), UserId = userId, Seconds = plan.AudioSecondsLimit!.Value, CreatedAt = DateTime.UtcNow });
        });

        var response = await client.PostAsync("/api/transcribe", WavForm(seconds: 1));

        await AssertRefusal(response, HttpStatusCode.TooManyRequests, "audio_seconds_limit");
        // There is still exactly one row, which shows the refused request recorded no audio usage.
        await host.WithDbAsync(async db => Assert.Equal(1, await db.AudioUsages.CountAsync(a => a.UserId == userId)));
    }

    private static async Task AssertRefusal(HttpResponseMessage response, HttpStatusCode status, string code)
    {
        Assert.Equal(status, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(code, body.GetProperty("code").GetString());
        // The message must contain at least one Cyrillic letter, showing it is user-facing Russian
        // text.
        Assert.Matches("[а-яА-Я]", body.GetProperty("message").GetString());
    }

    /// <summary>A 16 kHz mono 16-bit WAV holding a tone.</summary>
    private static MultipartFormDataContent WavForm(int seconds)
    {
        const int rate = 16000;
        var samples = rate * seconds;
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            // The RIFF size is 36 plus the data bytes: 4 for WAVE, 24 for the fmt chunk and 8 for
            // the data chunk header.
            w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
            // The fmt chunk holds: size 16, PCM format 1, one channel, 16000 Hz, byte rate 32000,
            // block align 2 and 16 bits per sample.
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(samples * 2);
            // An amplitude of 8000 out of 32768 gives a peak near 0.24 of full scale, well above a
            // 0.01 silence threshold, so the audio never counts as silent.
            for (var i = 0; i < samples; i++) w.Write((short)(8000 * Math.Sin(i / 10.0)));
        }

        // The terms field sends GitHub along with the audio file.
        return new MultipartFormDataContent
        {
            { new ByteArrayContent(stream.ToArray()), "audio", "audio.wav" },
            { new StringContent("GitHub"), "terms" },
        };
    }
}
