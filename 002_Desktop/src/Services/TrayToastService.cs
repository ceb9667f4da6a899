/*
 * Shows at most one tray toast at a time. Show dismisses any current toast before opening and
 * scheduling the next one, and the FormClosed handler drops the reference once that form closes on
 * its own.
 */
using Desktop.Forms;
using Desktop.Helpers;

namespace Desktop.Services;

public sealed class TrayToastService
{
    private TrayToastForm? _current;

    public void Show(string title, string message, Action? onClick = null, int durationMs = ToastDurations.ReminderMs)
    {
        Dismiss();

        _current = new TrayToastForm(title, message, onClick);
        _current.FormClosed += (_, _) =>
        {
            if (_current != null)
                _current = null;
        };

        _current.ShowNearTray();
        _current.ScheduleDismiss(durationMs);
    }

    public void Dismiss()
    {
        if (_current == null || _current.IsDisposed)
        {
            _current = null;
            return;
        }

        _current.Close();
        _current = null;
    }
}
