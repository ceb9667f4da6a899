namespace Desktop.Helpers;

/// <summary>
/// Размещение оверлеев: по центру над панелью задач того экрана, где курсор, или над другой
/// формой. Рабочая область экрана уже не включает панель задач.
/// </summary>
internal static class OverlayPositionHelper
{
    /// <summary>Зазор между оверлеем и краем рабочей области или якорем.</summary>
    public const int Gap = 12;

    public static Screen GetCursorScreen() => Screen.FromPoint(Cursor.Position);

    /// <summary>Форма на этом экране, если её центр лежит в его границах.</summary>
    public static bool IsOnScreen(Form? form, Screen screen)
    {
        if (form is null || form.IsDisposed)
        {
            return false;
        }

        var bounds = form.Bounds;
        return screen.Bounds.Contains(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
    }

    /// <summary>
    /// Ставит форму по центру внизу рабочей области экрана курсора. Скруглённая карточка отступает
    /// не меньше своего радиуса, чтобы углы не касались панели задач.
    /// </summary>
    public static void AboveTaskbarCenter(Form form, int cornerRadius)
    {
        var area = GetCursorScreen().WorkingArea;
        var gap = Math.Max(Gap, cornerRadius);
        form.Location = new Point(
            area.Left + (area.Width - form.Width) / 2,
            area.Bottom - form.Height - gap);
    }

    /// <summary>
    /// Ставит форму по центру над якорем; если сверху не хватает места, — под ним. Результат
    /// остаётся в рабочей области экрана якоря.
    /// </summary>
    public static void Above(Form form, Form anchor, int gap = 8)
    {
        var area = Screen.FromRectangle(anchor.Bounds).WorkingArea;
        var x = anchor.Left + (anchor.Width - form.Width) / 2;
        var y = anchor.Top - form.Height - gap;
        if (y < area.Top)
        {
            y = anchor.Bottom + gap;
        }

        x = Math.Max(area.Left, Math.Min(x, area.Right - form.Width));
        form.Location = new Point(x, y);
    }
}
