/*
 * Keeps one mode toast on screen at a time. Show first closes any earlier toast and its timer,
 * then builds a card of mode chips plus the current mode's name, places it and starts a one-shot
 * timer that closes it. The service holds the live form and timer in two fields, and the closures
 * check those fields by reference, so a late event from an old toast never clears a newer one.
 */
using Desktop.Controls;
using Desktop.Forms;
using Desktop.Helpers;

namespace Desktop.Services;

/// <summary>
/// Короткий тост смены режима: фишки видимых режимов с подсвеченным текущим и его название.
/// Стоит над пилой индикатора, а без неё — внизу по центру экрана курсора. Новый показ
/// заменяет прежний.
/// </summary>
public sealed class ModeSwitchToastService
{
    private ModeSwitchToastForm? _current;
    private System.Windows.Forms.Timer? _timer;

    public void Show(DictationModeId current, IReadOnlyList<DictationModeId> modes, Form? anchor, int durationMs)
    {
        Dismiss();

        var form = new ModeSwitchToastForm(current, modes);
        // An old form closing late must not wipe the field after a newer toast has taken it.
        form.FormClosed += (_, _) =>
        {
            if (ReferenceEquals(_current, form))
            {
                _current = null;
            }
        };
        _current = form;
        form.ShowAt(anchor);

        // WinForms timers reject an interval of zero or less, so a non-positive duration becomes 1
        // ms.
        _timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, durationMs) };
        // The local copy lets the Tick handler stop and dispose its own timer even after _timer
        // points to a newer one.
        var timer = _timer;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
            if (ReferenceEquals(_timer, timer))
            {
                _timer = null;
            }

            if (!form.IsDisposed)
            {
                form.Close();
            }
        };
        timer.Start();
    }

    public void Dismiss()
    {
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
        if (_current is { IsDisposed: false })
        {
            _current.Close();
        }

        _current = null;
    }

    private sealed class ModeSwitchToastForm : OverlayForm
    {
        private const int CardRadius = 10;

        public ModeSwitchToastForm(DictationModeId current, IReadOnlyList<DictationModeId> modes)
            : base(CardRadius)
        {
            Text = "Режим диктовки";
            // Chips run left to right from x = 10 with a 6-pixel gap; two chips 30 px wide sit at
            // 10 and 46, leaving x at 82, so the name label starts at 86.
            var x = 10;
            foreach (var mode in modes)
            {
                var chip = new DictationModeChipControl(mode) { Location = new Point(x, 8) };
                chip.SetActive(mode == current);
                Controls.Add(chip);
                x += chip.Width + 6;
            }

            var name = new Label
            {
                Text = DictationModes.GetName(current),
                Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
                ForeColor = CardText,
                AutoSize = true,
                Location = new Point(x + 4, 14)
            };
            Controls.Add(name);
            // Width follows the label's right edge plus a 14-pixel margin; height stays at 48.
            ClientSize = new Size(name.Right + 14, 48);
        }

        public void ShowAt(Form? anchor)
        {
            // A hidden or disposed anchor gives no usable position, so the card falls back to the
            // taskbar placement.
            if (anchor is { IsDisposed: false, Visible: true })
            {
                OverlayPositionHelper.Above(this, anchor);
            }
            else
            {
                OverlayPositionHelper.AboveTaskbarCenter(this, CardRadius);
            }

            ShowNoActivate();
        }
    }
}
