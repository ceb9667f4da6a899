/*
 * Paints a close cross centred in the largest square that fits the control, scaling arm length and
 * stroke with that square. Mouse enter and leave flip a hover flag and repaint, which switches the
 * cross colour and adds a filled circle behind it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Desktop.Controls;

/// <summary>
/// Vector close button: a round-capped cross, with a filled circle behind it
/// while the mouse hovers over the control.
/// </summary>
public sealed class CloseGlyphButtonControl : Control
{
    private const float CircleInset = 2f;
    private const float CrossHalfSpanRatio = 0.155f;
    /// <summary>
    /// Stroke width at the default 36 px size; larger squares scale it up proportionally.
    /// </summary>
    private const float CrossStrokeWidth = 1.5f;

    /// <summary>
    /// Written only by the mouse enter and leave handlers and read by OnPaint.
    /// </summary>
    private bool _hover;

    public CloseGlyphButtonControl()
    {
        // ResizeRedraw makes the glyph repaint at its new proportions whenever the control is
        // resized.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
        Size = new Size(36, 36);

        GlyphColor = Color.FromArgb(156, 156, 156);
        GlyphHoverColor = Color.FromArgb(232, 232, 232);
        HoverCircleColor = Color.FromArgb(58, 58, 58);
        BackColor = Color.FromArgb(40, 40, 40);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color GlyphColor { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color GlyphHoverColor { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color HoverCircleColor { get; set; }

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

        int side = Math.Min(Width, Height);
        if (side <= 0)
        {
            return;
        }

        // These offsets centre the square along the longer axis; a 50x36 control gives originX 7
        // and originY 0.
        float originX = (Width - side) / 2f;
        float originY = (Height - side) / 2f;

        if (_hover)
        {
            RectangleF circle = new(originX + CircleInset, originY + CircleInset, side - (CircleInset * 2f), side - (CircleInset * 2f));
            using var brush = new System.Drawing.SolidBrush(HoverCircleColor);
            g.FillEllipse(brush, circle);
        }

        Color stroke = _hover ? GlyphHoverColor : GlyphColor;
        DrawCenteredCross(g, stroke, originX, originY, side);
    }

    private static void DrawCenteredCross(Graphics g, Color color, float originX, float originY, float side)
    {
        // Each arm reaches 15.5% of the inset diameter from the centre: at 36 px that is (36 - 4)
        // * 0.155 = 4.96 px.
        float halfSpan = ((side - (CircleInset * 2f)) * CrossHalfSpanRatio);
        float cx = originX + (side / 2f);
        float cy = originY + (side / 2f);
        // Never thinner than 1.5 px; at a 72 px square the stroke becomes 3 px.
        float stroke = Math.Max(CrossStrokeWidth, side / 36f * CrossStrokeWidth);

        using var pen = new System.Drawing.Pen(color, stroke)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round
        };

        g.DrawLine(pen, cx - halfSpan, cy - halfSpan, cx + halfSpan, cy + halfSpan);
        g.DrawLine(pen, cx + halfSpan, cy - halfSpan, cx - halfSpan, cy + halfSpan);
    }
}
