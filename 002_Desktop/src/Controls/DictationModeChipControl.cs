/*
 * Draws a clickable chip for one fixed dictation mode: a rounded pill whose fill lightens on
 * hover, with a bolt, "Aa" or "EN" glyph on top. The glyph takes the pink accent while the chip is
 * active or hovered, otherwise grey. Hover comes from the control's own mouse enter and leave
 * events, while the active state is pushed in by the owner through SetActive. Unlike the badge,
 * the bolt is positioned from the current size, so it stays centred when the chip is resized.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Desktop.Helpers;

namespace Desktop.Controls;

/// <summary>
/// Owner-drawn dictation mode chip: a rounded pill with a lightning bolt,
/// "Aa" or "EN", highlighted while active or hovered.
/// </summary>
public sealed class DictationModeChipControl : Control
{
    /// <summary>
    /// Fixed at construction; selects which glyph OnPaint draws.
    /// </summary>
    private readonly DictationModeId _modeId;
    private bool _active;
    private bool _hover;

    public DictationModeId ModeId => _modeId;

    private static readonly Color ActiveAccent = Color.FromArgb(220, 130, 155);
    private static readonly Color IdleAccent = Color.FromArgb(110, 110, 110);
    private static readonly Color ChromeFill = Color.FromArgb(68, 68, 68);
    private static readonly Color HoverFill = Color.FromArgb(88, 88, 88);
    private static readonly Color ChromeBorder = Color.FromArgb(96, 96, 96);

    private const float CornerRadius = 10f;

    public DictationModeChipControl(DictationModeId mode)
    {
        _modeId = mode;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
        // Uses the tile background colour shared by DictationModeItemControl so the chip's corners
        // blend into the picker.
        BackColor = DictationModeItemControl.FormBackground;
        Size = new Size(40, 32);
    }

    public void SetActive(bool active)
    {
        // Skips the repaint when the state is unchanged.
        if (_active == active)
        {
            return;
        }

        _active = active;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        // The half-pixel inset keeps the one-pixel border inside the client area.
        RectangleF bounds = new(0.5f, 0.5f, Width - 1f, Height - 1f);
        Color chromeColor = _hover ? HoverFill : ChromeFill;

        using (var pill = CreateRoundedRectPath(bounds, CornerRadius))
        using (var fill = new System.Drawing.SolidBrush(chromeColor))
        {
            g.FillPath(fill, pill);
            using var border = new System.Drawing.Pen(ChromeBorder);
            g.DrawPath(border, pill);
        }

        // Hover alone is enough to light the glyph, even on an inactive chip.
        Color accent = _active || _hover ? ActiveAccent : IdleAccent;

        switch (_modeId)
        {
            case DictationModeId.Quick:
                DrawLightning(g, accent);
                break;
            case DictationModeId.Literate:
                DrawTextBadge(g, "Aa", 8f, accent);
                break;
            case DictationModeId.Translate:
                DrawTextBadge(g, "EN", 7.5f, accent);
                break;
        }
    }

    private void DrawTextBadge(Graphics g, string text, float emSize, Color accent)
    {
        using var font = new System.Drawing.Font("Segoe UI Semibold", emSize, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        var size = g.MeasureString(text, font);
        float x = (Width - size.Width) / 2f;
        float y = (Height - size.Height) / 2f;
        using var brush = new System.Drawing.SolidBrush(accent);
        g.DrawString(text, font, brush, x, y);
    }

    private void DrawLightning(Graphics g, Color accent)
    {
        // Mirrored "Z" lightning bolt. Vertices defined inside a 12x14 box
        // and positioned at the control center.
        RectangleF box = new(Width / 2f - 6f, Height / 2f - 7f, 12f, 14f);
        // At the default 40x32 size the box lands at (14, 9); vertices are fractions of that box,
        // so the bolt stays 12x14 px at any control size.
        PointF[] polygon = new[]
        {
            new PointF(box.X + (box.Width * 0.62f), box.Y),
            new PointF(box.X + (box.Width * 0.18f), box.Y + (box.Height * 0.52f)),
            new PointF(box.X + (box.Width * 0.46f), box.Y + (box.Height * 0.52f)),
            new PointF(box.X + (box.Width * 0.34f), box.Y + box.Height),
            new PointF(box.X + (box.Width * 0.86f), box.Y + (box.Height * 0.44f)),
            new PointF(box.X + (box.Width * 0.54f), box.Y + (box.Height * 0.44f))
        };

        using var brush = new System.Drawing.SolidBrush(accent);
        g.FillPolygon(brush, polygon);
    }

    private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRectPath(RectangleF bounds, float radius)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        // Clamping to the smaller side keeps the arcs inside short chips; at the default size the
        // bounds are 39x31, so the full 20 px diameter is used.
        float diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        var arc = new RectangleF(bounds.X, bounds.Y, diameter, diameter);
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }
}
