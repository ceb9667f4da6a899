using Desktop.Controls;
using Desktop.Helpers;

namespace Desktop.Forms;

/// <summary>
/// Уведомление у области уведомлений: заголовок, текст и крестик. Клик по карточке выполняет
/// действие (например, открывает выбор тарифа) и закрывает её. Пока курсор над карточкой,
/// отсчёт до закрытия стоит.
/// </summary>
public sealed class TrayToastForm : OverlayForm
{
    private const int CardRadius = 10;
    private const int CardWidth = 340;
    private const int TickMs = 100;

    private readonly Action? _onClick;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = TickMs };
    private int _remainingMs;
    private DateTime _lastTick;

    public TrayToastForm(string title, string message, Action? onClick)
        : base(CardRadius)
    {
        _onClick = onClick;
        Text = title;
        Cursor = onClick is null ? Cursors.Default : Cursors.Hand;

        var titleLabel = new Label
        {
            Text = title,
            Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold),
            ForeColor = CardText,
            Location = new Point(16, 12),
            Size = new Size(CardWidth - 56, 22)
        };
        var messageSize = TextRenderer.MeasureText(
            message, Font, new Size(CardWidth - 32, int.MaxValue), TextFormatFlags.WordBreak);
        var messageLabel = new Label
        {
            Text = message,
            ForeColor = Color.FromArgb(200, 200, 200),
            Location = new Point(16, 38),
            Size = new Size(CardWidth - 32, messageSize.Height + 4)
        };
        var closeButton = new CloseGlyphButtonControl
        {
            Location = new Point(CardWidth - 36, 8),
            Size = new Size(28, 28)
        };
        closeButton.Click += (_, _) => Close();

        Controls.AddRange([titleLabel, messageLabel, closeButton]);
        ClientSize = new Size(CardWidth, messageLabel.Bottom + 14);
        titleLabel.Click += (_, _) => RunAction();
        messageLabel.Click += (_, _) => RunAction();
        _timer.Tick += (_, _) => OnTick();
        FormClosed += (_, _) => _timer.Dispose();
    }

    /// <summary>В правом нижнем углу рабочей области основного экрана, где у Windows трей.</summary>
    public void ShowNearTray()
    {
        var area = Screen.PrimaryScreen?.WorkingArea ?? OverlayPositionHelper.GetCursorScreen().WorkingArea;
        Location = new Point(area.Right - Width - OverlayPositionHelper.Gap, area.Bottom - Height - OverlayPositionHelper.Gap);
        ShowNoActivate();
    }

    public void ScheduleDismiss(int durationMs)
    {
        _remainingMs = durationMs;
        _lastTick = DateTime.UtcNow;
        _timer.Start();
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        RunAction();
    }

    private void RunAction()
    {
        var action = _onClick;
        Close();
        action?.Invoke();
    }

    private void OnTick()
    {
        var now = DateTime.UtcNow;
        var elapsed = now - _lastTick;
        _lastTick = now;
        if (Bounds.Contains(Cursor.Position))
        {
            return;
        }

        _remainingMs = ToastCountdown.Subtract(_remainingMs, elapsed);
        if (_remainingMs == 0)
        {
            _timer.Stop();
            Close();
        }
    }
}
