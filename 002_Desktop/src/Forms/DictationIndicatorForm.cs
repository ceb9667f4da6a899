using Desktop.Helpers;

namespace Desktop.Forms;

/// <summary>
/// Пила индикатора: маленькая плашка внизу по центру экрана курсора. Наведение разворачивает
/// над ней панель (это решает DictationIndicatorService по PointerInsideChanged), клик — Clicked.
/// </summary>
public sealed class DictationIndicatorForm : OverlayForm
{
    private const int PillWidth = 56;
    private const int PillHeight = 14;
    private const int BottomGap = 6;

    private static readonly Color PillBorder = Color.FromArgb(96, 96, 96);

    private bool _pointerInside;

    public event EventHandler<bool>? PointerInsideChanged;
    public event EventHandler? Clicked;

    public DictationIndicatorForm()
        : base(PillHeight / 2)
    {
        Text = "Индикатор диктовки";
        ClientSize = new Size(PillWidth, PillHeight);
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
    }

    /// <summary>Показывает пилу на её месте, не забирая фокус; уже видимую только поднимает.</summary>
    public void ShowIdle()
    {
        if (IsDisposed)
        {
            return;
        }

        if (!Visible)
        {
            Reposition();
        }

        ShowNoActivate();
    }

    public void HideIdle()
    {
        if (IsDisposed)
        {
            return;
        }

        SetPointerInside(false);
        Hide();
    }

    /// <summary>Внизу по центру рабочей области экрана, где сейчас курсор.</summary>
    public void Reposition()
    {
        var area = OverlayPositionHelper.GetCursorScreen().WorkingArea;
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Bottom - Height - BottomGap);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var border = new Pen(PillBorder);
        g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

        // Чёрточка-микрофон в центре: пила показывает, что диктовка под рукой.
        using var accent = new SolidBrush(_pointerInside ? Accent : CardMuted);
        g.FillRectangle(accent, (Width - 16) / 2, (Height - 2) / 2, 16, 2);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        SetPointerInside(true);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetPointerInside(false);
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Clicked?.Invoke(this, EventArgs.Empty);
    }

    private void SetPointerInside(bool inside)
    {
        if (_pointerInside == inside)
        {
            return;
        }

        _pointerInside = inside;
        Invalidate();
        PointerInsideChanged?.Invoke(this, inside);
    }
}
