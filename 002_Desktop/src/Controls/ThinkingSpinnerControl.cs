/*
 * Rotating arc indicator that animates only while it is visible and has a window handle. The
 * visibility and handle-creation overrides call UpdateTimer to start or stop a timer that ticks
 * about 30 times a second. Each tick advances the start angle by 12 degrees and invalidates the
 * control. OnPaint then draws a 270-degree arc with round caps at that angle, centered and shrunk
 * to fit.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Desktop.Controls;

/// <summary>
/// Индикатор «думаю»: дуга-270° с закруглёнными концами, вращающаяся по часовой.
/// Кадры рисуются WinForms-таймером.
/// </summary>
public sealed class ThinkingSpinnerControl : UserControl
{
    private const float DefaultDiameter = 20f;
    private const float DefaultThickness = 2.5f;
    private const float SweepDegrees = 270f;
    private const float DegreesPerTick = 12f;

    private readonly Timer _animTimer;
    private float _angle;

    public ThinkingSpinnerControl()
    {
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint,
            true);

        Diameter = DefaultDiameter;
        Thickness = DefaultThickness;
        ActiveColor = Color.FromArgb(0xDC, 0x82, 0x9B);
        BackColor = Color.FromArgb(40, 40, 40);

        _animTimer = new Timer { Interval = 33 };
        _animTimer.Tick += (_, _) => OnAnimTick();
    }

    [DefaultValue(DefaultDiameter)]
    public float Diameter { get; set; }

    [DefaultValue(DefaultThickness)]
    public float Thickness { get; set; }

    [DefaultValue(typeof(Color), "220, 130, 155")]
    public Color ActiveColor { get; set; }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdateTimer();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        UpdateTimer();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Diameter is capped by the smaller client side minus the pen thickness so the stroke is
        // not clipped. For example, a 16x16 control with the defaults gives min(20, 13.5) = 13.5;
        // nothing is drawn when the result is at or below the thickness.
        float diameter = Math.Min(Diameter, Math.Min(ClientSize.Width, ClientSize.Height) - Thickness);
        if (diameter <= Thickness)
            return;

        float x = (ClientSize.Width - diameter) / 2f;
        float y = (ClientSize.Height - diameter) / 2f;
        var rect = new RectangleF(x, y, diameter, diameter);

        using var foregroundPen = new Pen(ActiveColor, Thickness)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
        };
        g.DrawArc(foregroundPen, rect, _angle, SweepDegrees);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _animTimer.Stop();
            _animTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    private void OnAnimTick()
    {
        // Wraps at 360, so one full turn takes 30 ticks, about one second at 33 ms per tick.
        _angle = (_angle + DegreesPerTick) % 360f;
        Invalidate();
    }

    private void UpdateTimer()
    {
        // Both conditions are needed, since Visible can be true before a handle exists; the
        // Enabled check avoids restarting a timer that is already running.
        if (Visible && IsHandleCreated)
        {
            if (!_animTimer.Enabled)
                _animTimer.Start();
        }
        else
        {
            _animTimer.Stop();
        }
    }
}
