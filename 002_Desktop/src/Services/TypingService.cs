using System.Diagnostics;

namespace Desktop.Services;

public sealed class TypingService
{
    private readonly Func<string, bool> _trySetClipboardText;
    private readonly Func<string?> _tryGetClipboardText;
    private readonly Func<Action> _captureClipboardRestore;
    private readonly Func<IntPtr, bool> _tryActivateWindow;
    private readonly Func<IntPtr, bool> _isClassicEdit;
    private readonly Func<IntPtr, EditFieldSnapshot?> _tryReadSnapshot;
    private readonly Func<IntPtr, bool> _tryWmPaste;
    private readonly Func<EditFieldSnapshot, IntPtr, int, bool> _tryConfirmAfter;
    private readonly Action _releaseModifiers;
    private readonly Func<bool> _sendShiftInsert;
    private readonly Func<bool> _sendCtrlV;
    private readonly Func<bool> _isWindowsKeyDown;
    private readonly Action<int> _sleep;
    private readonly Action<int, Action> _scheduleDelayed;

    public TypingService()
        : this(
            ClipboardSnapshot.TrySetText,
            TryGetClipboardTextOrNull,
            CaptureClipboardRestoreAction,
            FocusHelper.TryActivateWindow,
            NativeEditPasteHelper.IsClassicEdit,
            TryReadSnapshotOrNull,
            NativeEditPasteHelper.TryPasteFromClipboard,
            WaitForConfirmed,
            KeyboardInputHelper.ReleaseAllModifiers,
            TrySendShiftInsert,
            TrySendCtrlV,
            KeyboardInputHelper.IsWindowsKeyDown,
            Thread.Sleep,
            ScheduleDelayed)
    {
    }

    internal TypingService(
        Func<string, bool> trySetClipboardText,
        Func<string?> tryGetClipboardText,
        Func<Action> captureClipboardRestore,
        Func<IntPtr, bool> tryActivateWindow,
        Func<IntPtr, bool> isClassicEdit,
        Func<IntPtr, EditFieldSnapshot?> tryReadSnapshot,
        Func<IntPtr, bool> tryWmPaste,
        Func<EditFieldSnapshot, IntPtr, int, bool> tryConfirmAfter,
        Action releaseModifiers,
        Func<bool> sendShiftInsert,
        Func<bool> sendCtrlV,
        Func<bool> isWindowsKeyDown,
        Action<int> sleep,
        Action<int, Action> scheduleDelayed)
    {
        _trySetClipboardText = trySetClipboardText;
        _tryGetClipboardText = tryGetClipboardText;
        _captureClipboardRestore = captureClipboardRestore;
        _tryActivateWindow = tryActivateWindow;
        _isClassicEdit = isClassicEdit;
        _tryReadSnapshot = tryReadSnapshot;
        _tryWmPaste = tryWmPaste;
        _tryConfirmAfter = tryConfirmAfter;
        _releaseModifiers = releaseModifiers;
        _sendShiftInsert = sendShiftInsert;
        _sendCtrlV = sendCtrlV;
        _isWindowsKeyDown = isWindowsKeyDown;
        _sleep = sleep;
        _scheduleDelayed = scheduleDelayed;
    }

    /// <summary>
    /// Pastes dictated text into the focused control. The paste path is chosen by the focused
    /// control itself: on a classic Win32 text edit the text is delivered synchronously and its
    /// arrival is verified; everywhere else the standard Ctrl+V is used.
    /// </summary>
    public DictationPasteOutcome PasteText(string text, IntPtr targetWindow, IntPtr targetInputHwnd = default, bool activateWindow = true)
    {
        if (string.IsNullOrEmpty(text) || targetWindow == IntPtr.Zero)
        {
            return DictationPasteOutcome.Failed;
        }

        var inputHwnd = targetInputHwnd != IntPtr.Zero ? targetInputHwnd : targetWindow;
        // The user's clipboard is captured before it is overwritten and restored in finally unless
        // restoration was handed to the delayed cleanup.
        var restoreClipboard = _captureClipboardRestore();
        var restoreDeferred = false;

        try
        {
            if (activateWindow)
            {
                _tryActivateWindow(targetWindow);
            }

            if (!_trySetClipboardText(text))
            {
                Debug.WriteLine("TypingService: SetClipboard failed");
                return DictationPasteOutcome.Failed;
            }

            // A short pause of 60 ms before any paste is sent after the clipboard is set and the
            // window activated.
            _sleep(60);

            // Checked on the input handle, which falls back to the top-level window when no child
            // handle was captured.
            var classicEdit = _isClassicEdit(inputHwnd);

            // Classic Win32 edits: deliver the text synchronously. WM_PASTE needs no modifier
            // state, no foreground window and no focus.
            if (classicEdit && TryConfirmableMethod(inputHwnd, text.Length, () => _tryWmPaste(inputHwnd)))
            {
                // Give the control time to update its state (e.g. enable the OK button for a
                // non-empty field) before the caller sends Enter; the WM_PASTE path returns as
                // soon as SendMessage completes, so without a settle delay the confirm Enter can
                // race a not-yet-enabled default button.
                _sleep(120);
                return DictationPasteOutcome.SuccessConfirmed;
            }

            // WM_PASTE could not be verified - switch to keystrokes. Never inject keystrokes
            // while Win is physically held.
            if (_isWindowsKeyDown())
            {
                Debug.WriteLine("TypingService: WM_PASTE unconfirmed, Windows key is held - skipping keystroke paste");
                return DictationPasteOutcome.Failed;
            }

            // Release any held modifiers so they do not combine with the injected keystrokes.
            _releaseModifiers();
            // Activated again because the focus may have moved while the modifiers were released.
            _tryActivateWindow(targetWindow);

            if (classicEdit)
            {
                // Ctrl+V first (the clipboard already owns the text), then Shift+Insert as the
                // fallback for edits that only accept the legacy paste path.
                if (TryConfirmableMethod(inputHwnd, text.Length, _sendCtrlV))
                {
                    _sleep(120);
                    return DictationPasteOutcome.SuccessConfirmed;
                }

                if (TryConfirmableMethod(inputHwnd, text.Length, _sendShiftInsert))
                {
                    _sleep(120);
                    return DictationPasteOutcome.SuccessConfirmed;
                }

                Debug.WriteLine("TypingService: unconfirmed keystroke pastes on classic edit");
                return DictationPasteOutcome.Failed;
            }

            // Outside classic edits, Ctrl+V is sent but insertion cannot be verified, so the
            // result is unconfirmed and the clipboard is kept for the late paste.
            if (!_sendCtrlV())
            {
                return DictationPasteOutcome.Failed;
            }

            // Set before scheduling so the finally block does not restore the clipboard while the
            // target may still be reading it.
            restoreDeferred = true;
            ScheduleUnconfirmedRestore(restoreClipboard, text);
            return DictationPasteOutcome.SuccessUnconfirmed;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"TypingService error: {ex.Message}");
            return DictationPasteOutcome.Failed;
        }
        finally
        {
            if (!restoreDeferred)
            {
                restoreClipboard();
            }
        }
    }

    /// <summary>
    /// Sends one synchronous paste candidate and waits for insertion to be verified or refuted.
    /// Refuted attempts produce no duplicated text, so the next candidate may run safely.
    /// </summary>
    private bool TryConfirmableMethod(IntPtr inputHwnd, int insertLength, Func<bool> send)
    {
        var before = _tryReadSnapshot(inputHwnd);
        // Without a before-snapshot insertion cannot be checked, so the attempt counts as failed
        // and the next method is tried.
        if (before == null || !send())
            return false;

        return _tryConfirmAfter(before.Value, inputHwnd, insertLength);
    }

    private void ScheduleUnconfirmedRestore(Action restoreClipboard, string pastedText)
    {
        // A delayed paste can land after the clipboard was restored. Only clean up if the
        // clipboard still holds our text; otherwise never destroy content copied in the meantime.
        _scheduleDelayed(8000, () =>
        {
            // Compared by exact text; if the user copied the same text in those 8 seconds, the
            // older clipboard is still restored.
            if (_tryGetClipboardText() == pastedText)
            {
                restoreClipboard();
            }
        });
    }

    private static Action CaptureClipboardRestoreAction()
    {
        return ClipboardSnapshot.Capture().Restore;
    }

    private static string? TryGetClipboardTextOrNull()
    {
        return ClipboardSnapshot.TryGetText(out var text) ? text : null;
    }

    private static EditFieldSnapshot? TryReadSnapshotOrNull(IntPtr hwnd)
    {
        return NativeEditPasteHelper.TryReadSnapshot(hwnd, out var snapshot)
            ? snapshot
            : null;
    }

    private static bool WaitForConfirmed(EditFieldSnapshot before, IntPtr hwnd, int insertLength)
    {
        return NativeEditPasteHelper.TryWaitForInsertConfirmed(
            hwnd, before, insertLength, Thread.Sleep);
    }

    private static bool TrySendShiftInsert()
    {
        try
        {
            NativeInputHelper.SendShiftInsertPaste();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TrySendCtrlV()
    {
        try
        {
            NativeInputHelper.SendPaste();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void ScheduleDelayed(int delayMs, Action action)
    {
        // Capture the caller's context so the action runs back on it (the UI thread) when present.
        var context = SynchronizationContext.Current;
        // Run on the thread pool so the 8000 ms wait never blocks the calling thread.
        _ = Task.Run(async () =>
        {
            await Task.Delay(delayMs);
            if (context != null)
                context.Post(_ => action(), null);
            else
                action();
        });
    }
}
