/*
 * Builds a clickable picker tile: a DictationModeBadgeControl stacked over a label with the mode's
 * name, inside a one-column TableLayoutPanel that fills the tile. Clicks on any child are
 * re-raised as this control's Click, and mouse enter and leave on the tile or its children drive a
 * hover flag. SetActive and hover changes both go through ApplyVisual, which recolours the badge
 * accent and label and switches the label between bold and regular.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Desktop.Helpers;

namespace Desktop.Controls;

/// <summary>
/// Mode-picker tile that stacks a <see cref="DictationModeBadgeControl"/>
/// above the mode name and forwards clicks from its children.
/// </summary>
public sealed class DictationModeItemControl : UserControl
{
    /// <summary>
    /// Public so sibling controls such as DictationModeChipControl can share the same background.
    /// </summary>
    public static readonly Color FormBackground = Color.FromArgb(40, 40, 40);
    private static readonly Color ActiveLabel = Color.FromArgb(240, 240, 240);
    private static readonly Color IdleLabel = Color.FromArgb(120, 120, 120);
    private static readonly Color Accent = Color.FromArgb(220, 130, 155);
    private static readonly Color IdleAccent = Color.FromArgb(110, 110, 110);

    private readonly DictationModeBadgeControl _badge;
    private readonly Label _label;
    private bool _active;
    private bool _hover;

    public DictationModeId ModeId { get; }

    public DictationModeItemControl(DictationModeId mode)
    {
        ModeId = mode;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
        AutoSize = true;
        // The tile grows and shrinks to fit its stack, so the 58x40 size is only a starting value.
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        BackColor = FormBackground;
        Cursor = Cursors.Hand;
        Size = new Size(58, 40);

        _badge = new DictationModeBadgeControl
        {
            Mode = mode,
            AccentColor = IdleAccent,
            BackColor = FormBackground,
            Size = new Size(28, 22),
            Margin = System.Windows.Forms.Padding.Empty,
            Cursor = Cursors.Hand
        };

        _label = new Label
        {
            Text = DictationModes.GetName(mode),
            Font = new Font("Segoe UI", 8f),
            ForeColor = IdleLabel,
            BackColor = FormBackground,
            Dock = DockStyle.Fill,
            Height = 18,
            Margin = System.Windows.Forms.Padding.Empty,
            TextAlign = ContentAlignment.TopCenter,
            Cursor = Cursors.Hand
        };

        var stack = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            BackColor = FormBackground,
            Padding = System.Windows.Forms.Padding.Empty,
            Cursor = Cursors.Hand
        };

        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // Anchor None centres the fixed-size badge in its auto-sized cell; the bottom margin
        // leaves 4 px above the label.
        _badge.Anchor = AnchorStyles.None;
        _badge.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
        stack.Controls.Add(_badge, 0, 0);
        stack.Controls.Add(_label, 0, 1);
        Controls.Add(stack);

        // In WinForms a click on a child does not raise the parent's Click, so forwarding makes a
        // click anywhere on the tile reach this control's Click subscribers.
        _badge.Click += ForwardClick;
        _label.Click += ForwardClick;
        stack.Click += ForwardClick;

        MouseEnter += (_, _) => SetHover(true);
        MouseLeave += (_, _) => SetHover(false);
        _badge.MouseEnter += (_, _) => SetHover(true);
        _label.MouseEnter += (_, _) => SetHover(true);
        stack.MouseEnter += (_, _) => SetHover(true);

        // A child's leave event doesn't clear hover directly, because the cursor may just have
        // moved to another part of the same tile.
        _badge.MouseLeave += OnChildLeave;
        _label.MouseLeave += OnChildLeave;
        stack.MouseLeave += OnChildLeave;
    }

    public void SetActive(bool active)
    {
        // There is no early return, so every SetActive call reapplies colours and font.
        _active = active;
        ApplyVisual();
    }

    private void SetHover(bool hover)
    {
        if (_hover == hover)
        {
            return;
        }

        _hover = hover;
        ApplyVisual();
    }

    private void OnChildLeave(object? sender, EventArgs e)
    {
        // Hover is cleared only when the cursor, converted to client coordinates, lies outside the
        // tile.
        if (!ClientRectangle.Contains(PointToClient(Cursor.Position)))
        {
            SetHover(false);
        }
    }

    private void ApplyVisual()
    {
        bool highlighted = _active || _hover;
        _badge.AccentColor = highlighted ? Accent : IdleAccent;
        _label.ForeColor = highlighted ? ActiveLabel : IdleLabel;
        // The previous font is disposed only after the label has switched to its replacement.
        var oldFont = _label.Font;
        _label.Font = new Font("Segoe UI", 8f, _active || _hover ? FontStyle.Bold : FontStyle.Regular);
        oldFont.Dispose();
        _badge.Invalidate();
    }

    private void ForwardClick(object? sender, EventArgs e) => OnClick(e);
}
