/*
 * Paints the glyph for one dictation mode, optionally on a grey rounded pill with a border.
 * Setting Mode stores it, refreshes ToolTipText from DictationModes.GetName and repaints; OnPaint
 * then draws either the bolt polygon or centred text chosen by mode, in AccentColor. AccentColor
 * has no repaint of its own, so callers that change it invalidate the badge afterwards.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Desktop.Helpers;

namespace Desktop.Controls;

/// <summary>
/// Compact read-only glyph for the active dictation mode: a lightning bolt
/// for Quick, "Aa" for Literate and "EN" for Translate, optionally drawn
/// on a rounded pill.
/// </summary>
public sealed class DictationModeBadgeControl : Control
{
    private DictationModeId _mode = DictationModeId.Literate;

    /// <summary>
    /// Changed only through the Mode setter, so it names the current mode; it starts with the
    /// Literate name to match the initial _mode.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string ToolTipText { get; private set; } = DictationModes.GetName(DictationModeId.Literate);

    [DefaultValue(true)]
    public bool ShowChrome { get; set; } = true;

    public DictationModeBadgeControl()
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
                | ControlStyles.UserPaint
                | ControlStyles.OptimizedDoubleBuffer,
            true);

        Size = new Size(28, 22);
        AccentColor = Color.FromArgb(220, 130, 155);
        BackColor = Color.FromArgb(40, 40, 40);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DictationModeId Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            ToolTipText = DictationModes.GetName(value);
            Invalidate();
        }
    }

    [DefaultValue(typeof(Color), "220, 130, 155")]
    public Color AccentColor { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        if (ShowChrome)
        {
            // The half-pixel inset and one pixel less width and height keep the border stroke
            // inside the client area; radius 6 gives 12 px corner arcs.
            using var pill = CreateRoundedRectPath(
                new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f),
                6f);
            using var fill = new System.Drawing.SolidBrush(Color.FromArgb(68, 68, 68));
            g.FillPath(fill, pill);

            using var border = new System.Drawing.Pen(Color.FromArgb(96, 96, 96));
            g.DrawPath(border, pill);
        }

        // Any mode other than these three leaves only the chrome painted.
        switch (_mode)
        {
            case DictationModeId.Quick:
                DrawLightning(g);
                break;
            case DictationModeId.Literate:
                DrawTextBadge(g, "Aa", 7.5f);
                break;
            case DictationModeId.Translate:
                DrawTextBadge(g, "EN", 7f);
                break;
        }
    }

    private void DrawTextBadge(Graphics g, string text, float emSize)
    {
        // emSize is given in pixels rather than points.
        using var font = new System.Drawing.Font("Segoe UI Semibold", emSize, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        var size = g.MeasureString(text, font);
        // The measured string size centres the text over the whole control, chrome or not.
        float x = (Width - size.Width) / 2f;
        float y = (Height - size.Height) / 2f;
        using var brush = new System.Drawing.SolidBrush(AccentColor);
        g.DrawString(text, font, brush, x, y);
    }

    private void DrawLightning(Graphics g)
    {
        // Mirrored Z bolt inside a 12x14 box sized for the 28px badge.
        RectangleF box = new(8f, 4f, 12f, 14f);
        // Vertices are fractions of a fixed 12x14 box at (8, 4), which does not follow Width or
        // Height; it is centred only at the default 28x22 size, since (28 - 12) / 2 = 8 and (22 -
        // 14) / 2 = 4.
        PointF[] polygon = new[]
        {
            new PointF(box.X + (box.Width * 0.62f), box.Y),
            new PointF(box.X + (box.Width * 0.18f), box.Y + (box.Height * 0.52f)),
            new PointF(box.X + (box.Width * 0.46f), box.Y + (box.Height * 0.52f)),
            new PointF(box.X + (box.Width * 0.34f), box.Y + box.Height),
            new PointF(box.X + (box.Width * 0.86f), box.Y + (box.Height * 0.44f)),
            new PointF(box.X + (box.Width * 0.54f), box.Y + (box.Height * 0.44f))
        };

        using var brush = new System.Drawing.SolidBrush(AccentColor);
        g.FillPolygon(brush, polygon);
    }

    private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRectPath(RectangleF bounds, float radius)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        // The diameter is not limited to the bounds, so the pill needs bounds at least 12 px in
        // each direction for the four arcs to fit.
        float diameter = radius * 2f;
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
