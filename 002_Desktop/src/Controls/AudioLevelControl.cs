/*
 * Draws a row of rounded vertical bars whose heights and colours follow audio levels passed to
 * UpdateBarLevels. Incoming values are stored as targets, and a 33 ms WinForms timer eases a
 * second array of displayed levels toward them, adding a travelling wave while input is loud
 * enough, then repaints. UpdateBarLevels starts the timer when any target is above 0.02, and the
 * tick handler stops it once every bar has settled and no input is active. Reset clears both
 * arrays, rewinds the wave and stops the timer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Desktop.Controls;

/// <summary>
/// Bar-graph audio level display.
/// The animation timer repaints about every 33 ms (~30 fps).
/// </summary>
public sealed class AudioLevelControl : UserControl
{
    private const int DefaultBarCount = 10;

    /// <summary>Rising or falling changes of the level</summary>
    private const float AttackFactor = 0.55f;
    private const float DecayFactor = 0.82f;

    /// <summary>Vertical bar sizing</summary>
    private const float IdleBarHeight = 8f;
    private const float ActiveBarHeight = 20f;

    /// <summary>
    /// Latest clamped input per bar, from 0 to 1, read by every timer tick.
    /// </summary>
    private readonly float[] _targetLevels;
    /// <summary>
    /// Smoothed levels that OnPaint actually draws; each tick moves them part of the way toward
    /// _targetLevels.
    /// </summary>
    private readonly float[] _displayLevels;
    private readonly System.Windows.Forms.Timer _animTimer;
    /// <summary>
    /// Wave phase in radians, advanced 0.35 per tick and set back to zero by Reset.
    /// </summary>
    private float _phase;
    private bool _isActive;

    public AudioLevelControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer, true);

        BarCount = DefaultBarCount;
        ActiveColor = Color.FromArgb(220, 130, 155);
        InactiveColor = Color.FromArgb(85, 85, 85);
        BackColor = Color.FromArgb(40, 40, 40);

        // Both arrays are allocated once from BarCount as set just above (10) and never resized,
        // so a later BarCount change can only lower how many bars OnPaint draws.
        _targetLevels = new float[BarCount];
        _displayLevels = new float[BarCount];
        _animTimer = new System.Windows.Forms.Timer { Interval = 33 };
        _animTimer.Tick += (_, _) => OnAnimTick();
    }

    [DefaultValue(DefaultBarCount)]
    public int BarCount { get; set; }

    [DefaultValue(typeof(Color), "220, 130, 155")]
    public Color ActiveColor { get; set; }

    [DefaultValue(typeof(Color), "85, 85, 85")]
    public Color InactiveColor { get; set; }

    public void UpdateBarLevels(ReadOnlySpan<float> levels)
    {
        // Input values beyond the bar count are ignored, and bars without a value are zeroed
        // below; passing 4 levels leaves bars 4 to 9 at 0.
        int count = Math.Min(levels.Length, _targetLevels.Length);
        for (int i = 0; i < count; i++)
        {
            _targetLevels[i] = Math.Clamp(levels[i], 0f, 1f);
        }

        for (int i = count; i < _targetLevels.Length; i++)
        {
            _targetLevels[i] = 0f;
        }

        // Active means at least one target exceeds 0.02; the flag also keeps the timer alive in
        // OnAnimTick.
        _isActive = false;
        for (int i = 0; i < _targetLevels.Length; i++)
        {
            if (_targetLevels[i] > 0.02f)
            {
                _isActive = true;
                break;
            }
        }

        if (_isActive && !_animTimer.Enabled)
        {
            _animTimer.Start();
        }

        Invalidate();
    }

    public void Reset()
    {
        Array.Clear(_targetLevels);
        Array.Clear(_displayLevels);
        _isActive = false;
        _phase = 0f;
        _animTimer.Stop();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        int count = Math.Min(BarCount, _displayLevels.Length);
        if (count <= 0)
        {
            return;
        }

        Rectangle client = ClientRectangle;
        client.X += Padding.Left;
        client.Y += Padding.Top;
        client.Width -= Padding.Horizontal;
        client.Height -= Padding.Vertical;

        // Fixed 6 px bars with 4 px gaps: ten bars span 60 + 36 = 96 px, centred horizontally
        // inside the padded client area.
        int barWidth = 6;
        int spacing = 4;
        int totalWidth = count * barWidth + (count - 1) * spacing;
        int originX = client.X + (client.Width - totalWidth) / 2;
        // The baseline sits half the maximum bar height below the vertical centre, so a full 20 px
        // bar is centred; a 40 px high client gives bottomY = Top + 30.
        float bottomY = client.Top + (client.Height + ActiveBarHeight) / 2f;

        for (int i = 0; i < count; i++)
        {
            float level = _displayLevels[i];
            // Heights run from 8 px at level 0 to 20 px at level 1; level 0.5 gives 14 px.
            float barHeight = IdleBarHeight + level * (ActiveBarHeight - IdleBarHeight);
            int x = originX + i * (barWidth + spacing);
            float y = bottomY - barHeight;
            Color barColor = InterpolateColor(InactiveColor, ActiveColor, level);

            using var path = CreateRoundedRectPath(x, (int)y, barWidth, (int)Math.Ceiling(barHeight), 2);
            using var brush = new System.Drawing.SolidBrush(barColor);
            g.FillPath(brush, path);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _animTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    private void OnAnimTick()
    {
        _phase += 0.35f;
        float maxTarget = 0f;
        for (int i = 0; i < _targetLevels.Length; i++)
        {
            maxTarget = Math.Max(maxTarget, _targetLevels[i]);
        }

        bool needsRepaint = false;

        for (int i = 0; i < _displayLevels.Length; i++)
        {
            float target = _targetLevels[i];

            // Only when the loudest target is above 0.04, targets are scaled by a factor between
            // 0.35 and 1.0, offset 0.75 rad per bar, so peaks travel across the row.
            if (maxTarget > 0.04f)
            {
                // Breathing wave across the bars while input is active.
                float wave = 0.35f + 0.65f * MathF.Abs(
                    MathF.Sin(_phase + i * 0.75f));
                target = Math.Clamp(target * wave, 0f, 1f);
            }

            // Rising closes 0.55 of the gap per tick, falling 0.82: from 0 toward 1 a bar reaches
            // 0.55 after one tick; from 1 toward 0 it drops to 0.18, then 0.032, then about 0.006,
            // which is snapped to 0 below.
            float factor = target >= _displayLevels[i] ? AttackFactor : DecayFactor;
            _displayLevels[i] += (target - _displayLevels[i]) * factor;

            if (_displayLevels[i] < 0.01f)
            {
                _displayLevels[i] = 0f;
            }
            else
            {
                needsRepaint = true;
            }

            if (MathF.Abs(_displayLevels[i] - target) > 0.005f)
            {
                needsRepaint = true;
            }
        }

        // The timer stops only when no bar is at or above 0.01 or still more than 0.005 from its
        // target, and the last UpdateBarLevels found no active input.
        if (!needsRepaint && !_isActive)
        {
            _animTimer.Stop();
        }

        Invalidate();
    }

    private static Color InterpolateColor(Color from, Color to, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        // Linear blend per channel with alpha left opaque; halfway between 85 and 220 gives 85 +
        // 67.5, truncated to 152.
        int r = (int)(from.R + ((to.R - from.R) * amount));
        int g = (int)(from.G + ((to.G - from.G) * amount));
        int b = (int)(from.B + ((to.B - from.B) * amount));
        return Color.FromArgb(r, g, b);
    }

    private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRectPath(int x, int y, int width, int height, int radius)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        // The diameter is capped by the bar size, so a 6 px bar with radius 2 gets 4 px corner
        // arcs and very short bars never get arcs larger than themselves.
        int diameter = Math.Min(radius * 2, Math.Min(width, height));
        var rect = new Rectangle(x, y, diameter, diameter);
        path.AddArc(rect, 180, 90);
        rect.X = x + width - diameter;
        path.AddArc(rect, 270, 90);
        rect.Y = y + height - diameter;
        path.AddArc(rect, 0, 90);
        rect.X = x;
        path.AddArc(rect, 90, 90);
        path.CloseFigure();
        return path;
    }
}
