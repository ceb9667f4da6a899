/*
 * Tests clipboard-based pasting of dictated text and the check of whether a window may receive an
 * insert. FakeDesktop gives the typing service delegates for setting, reading, saving and
 * restoring the clipboard, probing the target control, sending each paste method, confirming it
 * and scheduling later work. It records each side effect as a word in Calls, so tests compare the
 * exact order. Confirms is a queue of answers for the confirmation probe, and once it is empty
 * every later probe reports failure.
 */
using Desktop.Services;
using Xunit;

namespace Desktop.Tests;

public sealed class TypingServiceTests
{
    private static readonly nint Target = 1;

    /// <summary>The desktop as TypingService sees it: a clipboard, a target field and the keys.</summary>
    private sealed class FakeDesktop
    {
        /// <summary>
        /// Holds the user's own clipboard content; the tests check that it is back in place after
        /// pasting.
        /// </summary>
        public string? Clipboard = "user's text";
        public bool ClassicEdit;
        public bool WindowsKeyDown;
        public bool SetClipboardFails;
        public Queue<bool> Confirms = new();
        public List<string> Calls = [];
        /// <summary>
        /// Captures the delayed action handed to the scheduler, so a test can run it at a chosen
        /// moment.
        /// </summary>
        public Action? Scheduled;

        public TypingService Create() => new(
            text =>
            {
                if (SetClipboardFails)
                    return false;
                Clipboard = text;
                return true;
            },
            () => Clipboard,
            () =>
            {
                // The save delegate snapshots the clipboard at once and returns an action that
                // puts that snapshot back and logs "restore".
                var saved = Clipboard;
                return () =>
                {
                    Calls.Add("restore");
                    Clipboard = saved;
                };
            },
            _ => true,
            _ => ClassicEdit,
            _ => new EditFieldSnapshot(0, 0, 0),
            _ => Send("wm_paste"),
            (_, _, _) => Confirms.Count > 0 && Confirms.Dequeue(),
            () => Calls.Add("release"),
            () => Send("shift_insert"),
            () => Send("ctrl_v"),
            () => WindowsKeyDown,
            _ => { },
            (_, action) => Scheduled = action);

        private bool Send(string call)
        {
            Calls.Add(call);
            return true;
        }
    }

    /// <summary>
    /// Each character of confirms answers one probe in turn. On a classic edit the paste message
    /// goes first; if it is unconfirmed, "release" is logged and Ctrl+V, then Shift+Insert, are
    /// tried, and every row restores the clipboard right away. "001" succeeds on the third probe
    /// and "000" fails after all three. With Win held down, an unconfirmed first try goes straight
    /// to failure with no key sends.
    /// </summary>
    [Theory]
    [InlineData("1", false, DictationPasteOutcome.SuccessConfirmed, "wm_paste restore")]
    [InlineData("001", false, DictationPasteOutcome.SuccessConfirmed, "wm_paste release ctrl_v shift_insert restore")]
    [InlineData("000", false, DictationPasteOutcome.Failed, "wm_paste release ctrl_v shift_insert restore")]
    [InlineData("0", true, DictationPasteOutcome.Failed, "wm_paste restore")]
    public void ClassicEdit_TriesConfirmedPathsInOrder(string confirms, bool windowsKeyDown, DictationPasteOutcome expected, string calls)
    {
        var desktop = new FakeDesktop { ClassicEdit = true, WindowsKeyDown = windowsKeyDown };
        foreach (var confirm in confirms)
            desktop.Confirms.Enqueue(confirm == '1');

        var outcome = desktop.Create().PasteText("привет", Target, Target + 1);

        Assert.Equal(expected, outcome);
        Assert.Equal(calls, string.Join(" ", desktop.Calls));
        Assert.Equal("user's text", desktop.Clipboard);
    }

    [Fact]
    public void OtherControl_CtrlVUnconfirmed_RestoresClipboardLaterOnlyIfStillOurs()
    {
        // The target is not a classic edit, so only Ctrl+V is sent and the result is unconfirmed.
        // Restoring the clipboard is left to the scheduled action.
        var desktop = new FakeDesktop();
        var typing = desktop.Create();

        Assert.Equal(DictationPasteOutcome.SuccessUnconfirmed, typing.PasteText("привет", Target));
        Assert.Equal("release ctrl_v", string.Join(" ", desktop.Calls));
        desktop.Scheduled!();
        Assert.Equal("user's text", desktop.Clipboard);

        typing.PasteText("привет", Target);
        // If the clipboard changes before the deferred restore runs, the restore leaves it alone.
        desktop.Clipboard = "copied meanwhile";
        desktop.Scheduled!();
        Assert.Equal("copied meanwhile", desktop.Clipboard);
    }

    [Fact]
    public void NoClipboardOrNoWindow_Fails()
    {
        // A failed clipboard write fails the paste, and so does a zero window handle. Across both
        // calls, only a single "restore" is logged.
        var desktop = new FakeDesktop { SetClipboardFails = true };
        var typing = desktop.Create();

        Assert.Equal(DictationPasteOutcome.Failed, typing.PasteText("привет", Target));
        Assert.Equal(DictationPasteOutcome.Failed, typing.PasteText("привет", IntPtr.Zero));
        Assert.Equal("restore", string.Join(" ", desktop.Calls));
    }
}

public sealed class DictationInsertTargetServiceTests
{
    private const int Foreground = 3;

    /// <summary>
    /// The columns are the root passed to Evaluate, the input target the lookup returns, the handle
    /// treated as the app's own, and the class name every window reports. An own root is blocked,
    /// as are the Progman class and the case where there is no input target and the own handle is
    /// the foreground. An ordinary Edit or Chrome_WidgetWin_1 window otherwise passes.
    /// </summary>
    [Theory]
    [InlineData(0, 2, 0, "Edit", DictationInsertVerdict.BlockedByPolicy)]
    [InlineData(1, 2, 0, "Edit", DictationInsertVerdict.Allowed)]
    [InlineData(1, 0, 0, "Chrome_WidgetWin_1", DictationInsertVerdict.Allowed)]
    [InlineData(1, 2, 1, "Edit", DictationInsertVerdict.BlockedByPolicy)]
    [InlineData(1, 0, Foreground, "Edit", DictationInsertVerdict.BlockedByPolicy)]
    [InlineData(1, 2, 0, "Progman", DictationInsertVerdict.BlockedByPolicy)]
    public void Evaluate(int root, int inputTarget, int ownWindow, string className, DictationInsertVerdict expected)
    {
        var service = new DictationInsertTargetService(
            _ => inputTarget,
            () => Foreground,
            hwnd => hwnd == ownWindow,
            _ => className);

        Assert.Equal(expected, service.Evaluate(root));
    }
}
