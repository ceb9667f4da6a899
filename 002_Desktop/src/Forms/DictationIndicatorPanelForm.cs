/*
 * Shows an overlay panel above the indicator pill with a centred row of mode tiles, a hint for the
 * record shortcut, a dictionary button and a round mic button. It does not act on clicks itself.
 * It raises ModeChosen, OpenDictionaryRequested and MicClicked, and reports through
 * PointerInsideChanged whether the pointer is over the form or any child. Update rebuilds the
 * tiles only when the list of modes changes, then marks the active tile and sets the hint.
 * ShowAbove calls Update, places the panel against the pill and shows it without activation, while
 * IsShown records the state that was last requested.
 */
using System.Drawing.Drawing2D;
using Desktop.Controls;
using Desktop.Helpers;
using Desktop.Models;

namespace Desktop.Forms;

/// <summary>
/// Панель над пилой индикатора: плитки режимов, подсказка сочетания записи, кнопка словаря и
/// микрофон, который начинает диктовку без клавиш.
/// </summary>
public sealed class DictationIndicatorPanelForm : OverlayForm
{
    private const int CardRadius = 12;
    private const int PanelWidth = 256;
    private const int TileWidth = 76;

    private readonly Panel _modesRow;
    private readonly Label _hintLabel;
    private readonly Button _dictionaryButton;
    private readonly MicButton _micButton;
    private readonly ToolTip _toolTip = new();
    /// <summary>
    /// The tiles currently in _modesRow, in display order, so Update can compare their ModeIds with
    /// the requested list.
    /// </summary>
    private readonly List<DictationModeItemControl> _items = new();
    /// <summary>
    /// The last value reported through PointerInsideChanged; the event fires only when it changes.
    /// </summary>
    private bool _pointerInside;

    public event EventHandler<DictationModeId>? ModeChosen;
    public event EventHandler? OpenDictionaryRequested;
    public event EventHandler? MicClicked;
    public event EventHandler<bool>? PointerInsideChanged;

    public DictationIndicatorPanelForm()
        : base(CardRadius)
    {
        Text = "Панель диктовки";
        // The height of 132 fits the mode row (y 10–58), the hint (y 62–80) and the buttons (y
        // 88–122).
        ClientSize = new Size(PanelWidth, 132);

        _modesRow = new Panel
        {
            Location = new Point(0, 10),
            Size = new Size(PanelWidth, 48),
            BackColor = CardBack
        };
        _hintLabel = new Label
        {
            Location = new Point(0, 62),
            Size = new Size(PanelWidth, 18),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = CardMuted,
            BackColor = CardBack
        };
        _dictionaryButton = new Button
        {
            Text = "Словарь",
            Location = new Point(16, 90),
            Size = new Size(96, 30),
            FlatStyle = FlatStyle.Flat,
            ForeColor = CardText,
            BackColor = Color.FromArgb(58, 58, 58),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        _dictionaryButton.FlatAppearance.BorderColor = Color.FromArgb(96, 96, 96);
        _dictionaryButton.Click += (_, _) => OpenDictionaryRequested?.Invoke(this, EventArgs.Empty);
        // Right-aligned to mirror the dictionary button's 16 px margin: x = 256 − 16 − 34 = 206.
        _micButton = new MicButton { Location = new Point(PanelWidth - 16 - 34, 88), Size = new Size(34, 34) };
        _micButton.Click += (_, _) => MicClicked?.Invoke(this, EventArgs.Empty);
        _toolTip.SetToolTip(_dictionaryButton, "Открыть словарь");
        _toolTip.SetToolTip(_micButton, "Начать диктовку");

        Controls.AddRange([_modesRow, _hintLabel, _dictionaryButton, _micButton]);
        // Hooks the form and the controls added above; _modesRow has no tiles yet, so RebuildModes
        // hooks each tile when it creates it.
        TrackPointer(this);
        FormClosed += (_, _) => _toolTip.Dispose();
    }

    /// <summary>
    /// Set before showing and cleared in HidePanel even after disposal, so it reflects the
    /// requested state rather than Visible.
    /// </summary>
    public bool IsShown { get; private set; }

    public void Update(RecordShortcutId shortcut, DictationModeId mode, IReadOnlyList<DictationModeId> visibleModes)
    {
        // SequenceEqual also compares order, so the same modes in a new order cause a rebuild,
        // while an unchanged list keeps the existing tiles.
        if (!_items.Select(i => i.ModeId).SequenceEqual(visibleModes))
        {
            RebuildModes(visibleModes);
        }

        foreach (var item in _items)
        {
            // Exactly one tile is active when mode is in the list, and none is active when it is
            // not.
            item.SetActive(item.ModeId == mode);
        }

        _hintLabel.Text = RecordShortcut.GetIndicatorHint(shortcut);
    }

    public void ShowAbove(Form pill, RecordShortcutId shortcut, DictationModeId mode, IReadOnlyList<DictationModeId> visibleModes)
    {
        Update(shortcut, mode, visibleModes);
        // Update runs first; OverlayPositionHelper.Above places the panel relative to the pill and
        // is passed a gap of 6.
        OverlayPositionHelper.Above(this, pill, 6);
        IsShown = true;
        ShowNoActivate();
    }

    public void HidePanel()
    {
        IsShown = false;
        // Safe to call after disposal: IsShown is still cleared, but Hide is skipped.
        if (!IsDisposed)
        {
            Hide();
        }
    }

    private void RebuildModes(IReadOnlyList<DictationModeId> modes)
    {
        // Old tiles are removed from the row and disposed, which takes their click and pointer
        // handlers with them.
        foreach (var item in _items)
        {
            _modesRow.Controls.Remove(item);
            item.Dispose();
        }

        _items.Clear();
        foreach (var mode in modes)
        {
            // Плитки одной ширины: подгонка AutoSize по содержимому в Mono даёт слишком широкие.
            var item = new DictationModeItemControl(mode) { AutoSize = false, Size = new Size(TileWidth, 46) };
            // Each tile raises its own ModeId, captured through the item variable of this
            // iteration.
            item.Click += (_, _) => ModeChosen?.Invoke(this, item.ModeId);
            TrackPointer(item);
            _items.Add(item);
            _modesRow.Controls.Add(item);
        }

        // Плитки в ряд по центру, с промежутком 8 px.
        const int spacing = 8;
        // Start x = (256 − n × 84 + 8) / 2; with three tiles it is 6, so the tiles sit at 6, 90
        // and 174 and end at 250. For four or more the result is clamped to 0.
        var x = Math.Max(0, (PanelWidth - _items.Count * (TileWidth + spacing) + spacing) / 2);
        foreach (var item in _items)
        {
            item.Location = new Point(x, 0);
            x += TileWidth + spacing;
        }
    }

    /// <summary>Вход и уход указателя с формы и всех её детей; сервис по ним решает, прятать ли панель.</summary>
    private void TrackPointer(Control control)
    {
        control.MouseEnter += (_, _) => SetPointerInside(true);
        // A leave also fires when the pointer moves from the form onto a child or between
        // children, so the check against the form's screen Bounds keeps the state true while the
        // pointer is still over the panel.
        control.MouseLeave += (_, _) => SetPointerInside(Bounds.Contains(Cursor.Position));
        // Recurses so that nested children also report entry and exit.
        foreach (Control child in control.Controls)
        {
            TrackPointer(child);
        }
    }

    private void SetPointerInside(bool inside)
    {
        if (_pointerInside == inside)
        {
            return;
        }

        _pointerInside = inside;
        PointerInsideChanged?.Invoke(this, inside);
    }

    /// <summary>Круглая кнопка с микрофоном.</summary>
    private sealed class MicButton : Control
    {
        private bool _hover;

        public MicButton()
        {
            // Custom double-buffered painting: UserPaint with AllPaintingInWmPaint draws
            // everything in OnPaint, and ResizeRedraw repaints when the size changes.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
            BackColor = CardBack;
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
            using (var fill = new SolidBrush(_hover ? Accent : Color.FromArgb(68, 68, 68)))
            {
                // Inset by half a pixel so the anti-aliased edge of the circle stays inside the
                // control.
                g.FillEllipse(fill, 0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            }

            // Капсула микрофона, дужка и ножка.
            float cx = Width / 2f, top = Height * 0.22f;
            using var pen = new Pen(_hover ? Color.White : CardText, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            using var body = new SolidBrush(_hover ? Color.White : CardText);
            // The capsule is a 6×6 square between two 6 px circles, spanning top to top + 12. The
            // arc is the lower half of a 12×11 ellipse, since GDI+ sweeps 0–180° clockwise, and
            // the stem runs from top + 14 to top + 18; for 34 px, top is about 7.5.
            g.FillRectangle(body, cx - 3f, top + 3f, 6f, 6f);
            g.FillEllipse(body, cx - 3f, top, 6f, 6f);
            g.FillEllipse(body, cx - 3f, top + 6f, 6f, 6f);
            g.DrawArc(pen, cx - 6f, top + 3f, 12f, 11f, 0f, 180f);
            g.DrawLine(pen, cx, top + 14f, cx, top + 18f);
        }
    }
}
