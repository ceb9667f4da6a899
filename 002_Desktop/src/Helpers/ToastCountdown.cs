namespace Desktop.Helpers;

internal static class ToastCountdown
{
    /// <summary>Remaining display time after a wall-clock tick (repaint cost must not add to visible life).</summary>
    internal static int Subtract(int remainingMs, TimeSpan elapsed)
    {
        var next = remainingMs - (int)elapsed.TotalMilliseconds;
        return next <= 0 ? 0 : next;
    }
}
