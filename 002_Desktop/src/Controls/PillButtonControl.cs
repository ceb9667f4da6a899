/*
 * Paints a rounded pill button by hand, with a fill colour that follows the hover and pressed
 * state. Every mouse handler passes through SetState, which stores both flags and repaints only
 * when one of them changes. OnPaint draws two half-circle arcs joined by straight edges, fills
 * them with the colour for the current state and centres the text over the whole client area. The
 * preferred size is the measured text plus Padding.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace Desktop.Controls;

/// <summary>
/// Кнопка-«пилюля»: скруглённая заливка с цветами наведения и нажатия и текст по центру.
/// Предпочтительная ширина — текст плюс Padding.
/// </summary>
public sealed class PillButtonControl : Control
{
    private bool _hover;
    private bool _pressed;

    public PillButtonControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int CornerRadius { get; set; } = 18;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color PillBackColor { get; set; } = Color.FromArgb(68, 68, 68);

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color PillHoverColor { get; set; } = Color.FromArgb(86, 86, 86);

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color PillPressedColor { get; set; } = Color.FromArgb(58, 58, 58);

    public override Size GetPreferredSize(Size proposedSize)
    {
        var textSize = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        return new Size(textSize.Width + Padding.Horizontal, textSize.Height + Padding.Vertical);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        SetState(true, _pressed);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Leaving also clears pressed, so dragging out of the button does not leave it drawn
        // pressed.
        SetState(false, false);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button shows the pressed colour; other buttons leave the state unchanged.
        if (e.Button == MouseButtons.Left)
            SetState(_hover, true);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        SetState(_hover, false);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Skips drawing when the control is too small to hold an arc.
        if (Width <= 1 || Height <= 1)
            return;

        // The radius is capped at half the height, so a tall radius still draws round ends.
        var diameter = Math.Min(CornerRadius * 2, Height - 1);
        using (var path = new GraphicsPath())
        {
            // The left end sweeps from 90 to 270 degrees and the right end from 270 to 90;
            // CloseFigure then joins them with straight top and bottom edges.
            path.AddArc(0, 0, diameter, diameter, 90, 180);
            path.AddArc(Width - 1 - diameter, 0, diameter, diameter, 270, 180);
            path.CloseFigure();
            // Pressed takes precedence over hover, and hover over the normal colour.
            using var brush = new SolidBrush(_pressed ? PillPressedColor : _hover ? PillHoverColor : PillBackColor);
            g.FillPath(brush, path);
        }

        TextRenderer.DrawText(g, Text, Font, ClientRectangle, ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }

    private void SetState(bool hover, bool pressed)
    {
        if (_hover == hover && _pressed == pressed)
            return;

        _hover = hover;
        _pressed = pressed;
        Invalidate();
    }
}
