/*
 * Tests a diagnostic session that writes timestamped attempt logs through a callback, and the step
 * navigation of an onboarding wizard. The session tests drive the clock by assigning the _now
 * field, which the session's Now delegate reads, so each assignment fixes the time of the next
 * call. Every log write replaces _log with the full text passed to the callback. The onboarding
 * test builds the form on a per-test registry settings store and finds its controls by their shown
 * text.
 */
using System.Windows.Forms;
using Desktop.Forms;
using Desktop.Models;
using Desktop.Services;
using Xunit;

namespace Desktop.Tests;

public sealed class DiagnosticSessionTests
{
    private static readonly DateTime T0 = new(2026, 12, 13, 10, 0, 0);
    /// <summary>
    /// Mutable clock read through the session's Now delegate; tests move it forward before each
    /// call whose time matters.
    /// </summary>
    private DateTime _now = T0;
    private string _log = string.Empty;

    private DiagnosticSession Create()
    {
        var session = new DiagnosticSession { Now = () => _now };
        // Start takes a title and a sink that receives the whole log text, so _log always holds
        // the latest full log rather than an appended piece.
        session.Start("снимок", text => _log = text);
        return session;
    }

    [Fact]
    public void Attempt_LogsElapsedTimeAndRecordingAndProcessingDurations()
    {
        var session = Create();
        session.BeginAttempt(T0);
        // Line times are measured from the attempt start, so 500 ms after T0 is logged as "+500
        // мс".
        _now = T0.AddMilliseconds(500);
        session.Line("запись началась");
        _now = T0.AddMilliseconds(2000);
        session.MarkReleased();
        _now = T0.AddMilliseconds(2300);
        // Recording runs from the begin at T0 to the release at 2000 ms, so it lasts 2000 ms.
        // Processing runs from the release to the end at 2300 ms, which gives 2300 − 2000 = 300
        // ms.
        session.EndAttempt();

        Assert.False(session.HasOpenAttempt);
        Assert.StartsWith("снимок", _log);
        Assert.Contains("+500 мс  запись началась", _log);
        Assert.EndsWith("длительность: запись 2000 мс, обработка 300 мс", _log);

        // A second end has no attempt to close and writes nothing.
        var before = _log;
        session.EndAttempt();
        Assert.Equal(before, _log);
    }

    [Fact]
    public void NewAttempt_ClosesTheOpenOne()
    {
        var session = Create();
        session.BeginAttempt(T0);
        _now = T0.AddSeconds(3);
        // Beginning while an attempt is still open closes the first one and logs its 3000 ms
        // duration. The new attempt is then numbered 2.
        session.BeginAttempt(_now);

        Assert.True(session.HasOpenAttempt);
        Assert.Contains("длительность: 3000 мс", _log);
        Assert.Contains("попытка 2", _log);
    }

    [Fact]
    public void WithoutWindow_AttemptsAreTrackedButNoLinesAreKept()
    {
        // There is no Start call here, so there is no log window: attempts are still tracked, but
        // lines written before Start are not kept for it.
        var session = new DiagnosticSession { Now = () => _now };
        session.BeginAttempt(T0);
        session.Line("невидимая строка");

        Assert.True(session.HasOpenAttempt);

        session.Start("снимок", text => _log = text);
        Assert.DoesNotContain("невидимая строка", _log);
        // After Stop the sink is no longer fed, so later lines never reach _log.
        session.Stop();
        session.Line("после остановки");
        Assert.DoesNotContain("после остановки", _log);
    }
}

public sealed class OnboardingTests : IDisposable
{
    private readonly TestRegistry _registry = new();

    [Theory]
    [InlineData(false, false, false)]
    [InlineData(false, true, true)]
    [InlineData(true, false, true)]
    [InlineData(true, true, true)]
    public void Auth_LetsThroughSignedInUsersOrTheOnesWithACode(bool isAuthenticated, bool pinStep, bool expected)
    {
        // The auth step lets the user through when they are signed in or when the PIN step is
        // shown; only the row with both false is blocked.
        Assert.Equal(expected, OnboardingAccessPolicy.CanProceedFromAuth(isAuthenticated, pinStep));
    }

    [Fact]
    public void Wizard_GoesFromWelcomeToAuth_WhichWaitsForACode_AndBack()
    {
        var settings = _registry.Settings;
        // Unreachable local URLs and a fresh temp folder keep the form's services from reaching a
        // network or existing files.
        using var model = new ModelService(null, "http://localhost:1/model.onnx", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        using var speech = new SpeechService(model);
        using var recording = new RecordingService(null);
        using var api = new SayPlusApiClient("http://localhost:1");
        using var hotkeys = new HotkeyService(null);
        using var form = new OnboardingForm(
            model, settings, api, new SubscriptionService(api, settings), recording, speech, hotkeys, settings.Load(), isDebugRun: true);
        form.Show();

        var buttons = AllControls(form).OfType<Button>().ToList();
        var next = buttons.Single(b => b.Text == "Начать");
        var back = buttons.Single(b => b.Text == "← Назад");
        var step = AllControls(form).OfType<Label>().Single(l => l.Text.StartsWith("Шаг "));
        Assert.Equal("Шаг 1 из 5", step.Text);
        Assert.False(back.Visible);

        // On the auth step the next button stays disabled until a code is entered, and the back
        // button is visible only from step 2 on.
        next.PerformClick();
        Assert.Equal("Шаг 2 из 5", step.Text);
        Assert.False(next.Enabled);
        Assert.True(back.Visible);

        back.PerformClick();
        Assert.Equal("Шаг 1 из 5", step.Text);
    }

    public void Dispose() => _registry.Dispose();

    private static IEnumerable<Control> AllControls(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));
}
