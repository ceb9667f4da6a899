/*
 * Draws one selectable choice row: a key digit followed by its word, with a rounded fill behind it
 * when the row is chosen or hovered. GetPreferredSize and OnPaint use the same Measure helper and
 * the same padding and gap constants, so the size the layout reserves matches what is painted. The
 * chosen state is set only through SetChosen, and hover only through mouse enter and leave; each
 * change invalidates the control so OnPaint redraws it. The control creates its two fonts itself
 * and disposes of them with itself.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace Desktop.Controls;

/// <summary>
/// Вариант в окне сомнений: цифра клавиши и слово. Выбранный вариант подсвечен, «своё»
/// (custom) написано курсивом.
/// </summary>
public sealed class DoubtChoiceItemControl : Control
{
    private const int HorizontalPadding = 10;
    private const int DigitGap = 6;

    private static readonly Color DigitColor = Color.FromArgb(140, 140, 140);
    private static readonly Color TextColor = Color.FromArgb(228, 228, 228);
    private static readonly Color ChosenTextColor = Color.White;
    private static readonly Color ChosenFill = Color.FromArgb(64, 45, 51);
    private static readonly Color HoverFill = Color.FromArgb(56, 56, 56);
    private static readonly Color ChosenAccent = Color.FromArgb(232, 150, 170);

    private readonly Font _digitFont;
    private readonly Font _textFont;
    private bool _chosen;
    private bool _hover;

    /// <summary>
    /// The custom flag only makes the word italic; the digit font is the same for every row.
    /// </summary>
    public DoubtChoiceItemControl(int digit, string text, bool custom)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
        Digit = digit;
        Text = text;
        _digitFont = new Font("Segoe UI", 9F);
        _textFont = new Font("Segoe UI", 10.5F, custom ? FontStyle.Italic : FontStyle.Regular);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Digit { get; }

    /// <summary>
    /// Invalidates only when the value actually changes, so setting the same state again costs no
    /// repaint.
    /// </summary>
    public void SetChosen(bool chosen)
    {
        if (_chosen == chosen)
            return;

        _chosen = chosen;
        Invalidate();
    }

    /// <summary>
    /// Width is the padding on both sides plus the digit, the gap and the word, and height is the
    /// taller of the two plus 6. With a digit 8 wide and a word 40 wide this gives 10 + 10 + 8 + 6
    /// + 40 = 74.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        var digitSize = Measure(Digit.ToString(), _digitFont);
        var textSize = Measure(Text, _textFont);
        return new Size(HorizontalPadding * 2 + digitSize.Width + DigitGap + textSize.Width, Math.Max(digitSize.Height, textSize.Height) + 6);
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
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (_chosen || _hover)
        {
            // The corner diameter is held between 2 and 12 and never exceeds Height - 1, so even a
            // very short row gets valid arcs. The -1 keeps the right and bottom edges inside the
            // client area.
            var diameter = Math.Max(2, Math.Min(12, Height - 1));
            using var path = new GraphicsPath();
            path.AddArc(0, 0, diameter, diameter, 180, 90);
            path.AddArc(Width - 1 - diameter, 0, diameter, diameter, 270, 90);
            path.AddArc(Width - 1 - diameter, Height - 1 - diameter, diameter, diameter, 0, 90);
            path.AddArc(0, Height - 1 - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            using var brush = new SolidBrush(_chosen ? ChosenFill : HoverFill);
            g.FillPath(brush, path);
        }

        var digitText = Digit.ToString();
        var digitSize = Measure(digitText, _digitFont);
        var digitBounds = new Rectangle(HorizontalPadding, 0, digitSize.Width, Height);
        // The word gets whatever width is left after the digit and gap, clamped at zero so a
        // narrow control never yields a negative width. EndEllipsis then shortens words that do
        // not fit.
        var textBounds = new Rectangle(digitBounds.Right + DigitGap, 0, Math.Max(0, Width - digitBounds.Right - DigitGap), Height);
        const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        TextRenderer.DrawText(g, digitText, _digitFont, digitBounds, _chosen ? ChosenAccent : DigitColor, flags);
        TextRenderer.DrawText(g, Text, _textFont, textBounds, _chosen ? ChosenTextColor : TextColor, flags | TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _digitFont.Dispose();
            _textFont.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Uses the same NoPadding and SingleLine flags as the drawing calls, so measured and drawn
    /// sizes agree.
    /// </summary>
    private static Size Measure(string text, Font font) =>
        TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
}
