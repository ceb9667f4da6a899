/*
 * Shows a borderless, top-most card near the mouse pointer with the text that could not be pasted,
 * and closes it on a timer. Present fills and sizes the card, places it, sets the dismiss
 * deadline, shows it and starts the timer. Each tick then restores the copy label when its
 * feedback time ends and, once the deadline passes, fades Opacity down to zero and closes the
 * card. CopyToClipboard uses the same deadline and fade fields, so a copy made during the fade
 * brings the card back to full opacity and moves the deadline.
 */
using Desktop.Controls;
using Desktop.Helpers;

namespace Desktop.Forms;

/// <summary>
/// #3629: «готовник» — карточка у курсора с текстом диктовки, который не удалось вставить.
/// Текст можно выделить или скопировать кнопкой; карточка гаснет сама через
/// <see cref="DictationFallbackTiming.AutoDismissMs"/>, после копирования — быстрее.
/// </summary>
public sealed class DictationFallbackForm : Form
{
    private const int CardWidth = 380;
    private const int CardPadding = 14;
    private const int CardRadius = 12;
    private const int MaxTextHeight = 200;
    private const int CursorOffset = 16;
    private const string CopyText = "Копировать";
    private const string CopiedText = "Скопировано";

    private static readonly Color CardBackground = Color.FromArgb(40, 40, 40);

    private readonly TextBox _textBox;
    private readonly PillButtonControl _copyButton;
    /// <summary>
    /// A WinForms timer raises Tick on the UI thread, so OnTimerTick can set control text and
    /// Opacity directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = DictationFallbackTiming.TimerTickMs };
    /// <summary>
    /// UTC deadlines checked on every tick: _dismissAtUtc is when fading begins,
    /// _copyFeedbackUntilUtc is when the button label reverts (null while no feedback is shown),
    /// and _fadeStartedUtc is the first tick past the deadline (null while not fading).
    /// </summary>
    private DateTime _dismissAtUtc;
    private DateTime? _copyFeedbackUntilUtc;
    private DateTime? _fadeStartedUtc;

    public DictationFallbackForm()
    {
        BackColor = CardBackground;
        FormBorderStyle = FormBorderStyle.None;
        Padding = new Padding(CardPadding);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;

        var title = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Font = new Font("Segoe UI", 9F),
            ForeColor = Color.FromArgb(164, 164, 164),
            Padding = new Padding(0, 0, 0, 6),
            Text = "Не удалось вставить — текст здесь",
        };

        _textBox = new TextBox
        {
            BackColor = CardBackground,
            BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 11F),
            ForeColor = Color.FromArgb(228, 228, 228),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.None,
            TabStop = false,
        };

        _copyButton = new PillButtonControl
        {
            Text = CopyText,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            ForeColor = Color.White,
            Margin = new Padding(0, 0, 8, 0),
            Padding = new Padding(18, 5, 18, 5),
            CornerRadius = 16,
            PillBackColor = Color.FromArgb(185, 103, 127),
            PillHoverColor = Color.FromArgb(203, 119, 144),
            PillPressedColor = Color.FromArgb(150, 80, 102),
        };
        // The width is set once, from the preferred width for the initial label plus 24 px, at a
        // fixed height of 32.
        _copyButton.Size = new Size(_copyButton.GetPreferredSize(Size.Empty).Width + 24, 32);
        _copyButton.Click += (_, _) => CopyToClipboard();

        var close = new CloseGlyphButtonControl { Size = new Size(30, 30), BackColor = CardBackground, Margin = new Padding(0, 1, 0, 0) };
        close.Click += (_, _) => CloseImmediately();

        var footer = new FlowLayoutPanel
        {
            BackColor = CardBackground,
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Height = 40,
            Padding = new Padding(0, 8, 0, 0),
            WrapContents = false,
        };
        // With RightToLeft flow the first control added sits at the right edge, so the close glyph
        // is rightmost and the copy button is to its left.
        footer.Controls.Add(close);
        footer.Controls.Add(_copyButton);

        // Docking runs in reverse order of addition: title takes the top, footer takes the bottom,
        // and the Fill text box, added first, gets the space between them.
        Controls.Add(_textBox);
        Controls.Add(footer);
        Controls.Add(title);

        _timer.Tick += (_, _) => OnTimerTick();
        // The rounded shape is reapplied on every resize and on first show, because Present
        // changes ClientSize before calling Show.
        Resize += (_, _) => RoundedOverlayHelper.Apply(this, CardRadius);
        Shown += (_, _) => RoundedOverlayHelper.Apply(this, CardRadius);
        // Disposing here stops the timer even when the form is closed by some path other than
        // CloseImmediately.
        FormClosed += (_, _) => _timer.Dispose();
    }

    /// <summary>Показ без фокуса: фокус остаётся в окне, куда диктовали.</summary>
    protected override bool ShowWithoutActivation => true;

    public void Present(string text)
    {
        _textBox.Text = text;
        // Word-wrapped height at the text box's inner width, 380 − 2×14 = 352 px, with no height
        // limit.
        var textHeight = TextRenderer.MeasureText(text, _textBox.Font, new Size(CardWidth - CardPadding * 2, int.MaxValue), TextFormatFlags.WordBreak).Height;
        _textBox.ScrollBars = textHeight > MaxTextHeight ? ScrollBars.Vertical : ScrollBars.None;
        // Height is 28 of padding + 24 for the title + min(measured + 8, 200) + 40 for the footer;
        // a measured height of 60 gives 160, and one of 300 gives 292 with a scroll bar.
        ClientSize = new Size(CardWidth, CardPadding * 2 + 24 + Math.Min(textHeight + 8, MaxTextHeight) + 40);
        // Placement must come after the resize, since PlaceNearCursor reads Width and Height.
        PlaceNearCursor();
        _dismissAtUtc = DateTime.UtcNow.AddMilliseconds(DictationFallbackTiming.AutoDismissMs);
        Show();
        _timer.Start();
    }

    public void CloseImmediately()
    {
        _timer.Stop();
        Close();
    }

    private void PlaceNearCursor()
    {
        var cursor = Cursor.Position;
        var area = Screen.FromPoint(cursor).WorkingArea;
        // Pulls the card left so its right edge stays on the screen; the Math.Max below keeps the
        // left edge on it as well.
        var left = Math.Min(cursor.X + CursorOffset, area.Right - Width);
        // Goes below the pointer if it fits, otherwise above it: with the pointer at Y 1000, a
        // height of 160 and a bottom of 1040, 1176 > 1040, so top = 824.
        var top = cursor.Y + CursorOffset + Height <= area.Bottom ? cursor.Y + CursorOffset : cursor.Y - CursorOffset - Height;
        Location = new Point(Math.Max(area.Left, left), Math.Max(area.Top, top));
    }

    private void CopyToClipboard()
    {
        try
        {
            // Clipboard.SetText also rejects null or empty text, and the catch covers that case
            // too, leaving the label and deadline as they were.
            Clipboard.SetText(_textBox.Text);
        }
        catch (Exception)
        {
            // Another program holds the clipboard; the text stays selectable in the card.
            return;
        }

        _copyButton.Text = CopiedText;
        _copyFeedbackUntilUtc = DateTime.UtcNow.AddMilliseconds(DictationFallbackTiming.CopyFeedbackMs);
        // A successful copy replaces the dismiss deadline with the shorter after-copy delay,
        // counted from now.
        _dismissAtUtc = DateTime.UtcNow.AddMilliseconds(DictationFallbackTiming.AfterCopyDismissMs);
        // Clearing the fade start and restoring full opacity undoes a fade already in progress.
        _fadeStartedUtc = null;
        Opacity = 1;
    }

    private void OnTimerTick()
    {
        var now = DateTime.UtcNow;
        // The label reverts on the first tick at or after its deadline, whether or not the card is
        // fading.
        if (_copyFeedbackUntilUtc is { } feedbackUntil && now >= feedbackUntil)
        {
            _copyFeedbackUntilUtc = null;
            _copyButton.Text = CopyText;
        }

        if (now < _dismissAtUtc)
            return;

        // The first tick past the deadline marks the start of the fade, and later ticks measure
        // from it.
        _fadeStartedUtc ??= now;
        // Fraction of the fade that has elapsed: if FadeOutMs were 300, a tick 150 ms in gives 0.5
        // and Opacity 0.5.
        var faded = (now - _fadeStartedUtc.Value).TotalMilliseconds / DictationFallbackTiming.FadeOutMs;
        if (faded >= 1)
        {
            CloseImmediately();
            return;
        }

        Opacity = 1 - faded;
    }
}
