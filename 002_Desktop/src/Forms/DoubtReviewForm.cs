/*
 * Shows a borderless, topmost dark card where the user settles uncertain words in a text one at a
 * time, then inserts the result, retries or cancels. The constructor copies the doubts and starts
 * each entry of _choices at that doubt's source. RenderText rebuilds the result text and highlight
 * spans from the source text plus the current choices, PaintSpans colours the spans, and
 * RebuildOptions fills the options row with numbered variants of the active doubt plus a
 * custom-word item. Keys, clicks on highlighted words and clicks on option items all go through
 * SetActive and ChooseVariant, which record undo entries and re-render. The caller reads the
 * outcome through DialogResult, ResultText and SelectedReplacementCount.
 */
using System.Runtime.InteropServices;

using Application.TransformText;
using Desktop.Controls;
using Desktop.Helpers;
using Desktop.Services;



namespace Desktop.Forms;


public sealed class DoubtReviewForm : Form
{
    const int CardWidth = 600;
    const int MinCardWidth = 440;
    const int CardPadding = 20;
    const int HeaderHeight = 40;
    const int HeaderGap = 14;
    /// <summary>
    /// FitToText clamps the text row between these two heights, so short texts keep a minimum area
    /// and long texts scroll inside the box.
    /// </summary>
    const int MinTextHeight = 72;
    const int MaxTextHeight = 220;
    const int OptionsHeight = 32;
    const int OptionsGap = 14;
    const int FooterHeight = 36;
    const int FooterGap = 20;
    /// <summary>
    /// Each row height includes its gap, so the layout rows and the ClientSize formulas use the
    /// same totals: header 40+14=54, options 32+14=46, footer 36+20=56. The initial client height
    /// is 2*20+54+72+46+56=268.
    /// </summary>
    const int HeaderRowHeight = HeaderHeight + HeaderGap;
    const int OptionsRowHeight = OptionsHeight + OptionsGap;
    const int FooterRowHeight = FooterHeight + FooterGap;
    const int ActionHeight = 36;
    const int CardRadius = 16;
    const int TextLeftIndent = 12;
    const int TextRightIndent = 18;
    const int ItemGap = 18;
    const int CustomFieldWidth = 300;

    static readonly Color CardBackground = Color.FromArgb(40, 40, 40);
    static readonly Color BodyTextColor = Color.FromArgb(228, 228, 228);
    /// <summary>
    /// Unresolved doubts use this pink, replaced ones use ResolvedTextColor, and the active one
    /// uses ActiveTextColor on ActiveBackground. PaintSpans chooses between them.
    /// </summary>
    static readonly Color DoubtTextColor = Color.FromArgb(232, 150, 170);
    static readonly Color ResolvedTextColor = Color.FromArgb(164, 164, 164);
    static readonly Color ActiveTextColor = Color.White;
    static readonly Color ActiveBackground = Color.FromArgb(64, 45, 51);
    static readonly Color PrimaryFill = Color.FromArgb(185, 103, 127);
    static readonly Color PrimaryHover = Color.FromArgb(203, 119, 144);
    static readonly Color SecondaryFill = Color.FromArgb(68, 68, 68);
    static readonly Color SecondaryHover = Color.FromArgb(86, 86, 86);
    static readonly Color FieldLineColor = Color.FromArgb(104, 104, 104);

    /// <summary>
    /// The HandleCreated handler uses this to give the text box scrollbar the dark theme.
    /// </summary>
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    static extern int SetWindowTheme(IntPtr hwnd, string subAppName, string? subIdList);

    readonly string _sourceText;
    /// <summary>
    /// _doubts and _choices are parallel by index. A doubt counts as replaced only while its choice
    /// differs ordinally from its Source.
    /// </summary>
    readonly CleanupDoubt[] _doubts;
    readonly string[] _choices;
    readonly Panel _root;
    readonly Font _baseFont;
    readonly Font _doubtFont;
    readonly ToolTip _toolTip = new();
    readonly RichTextBox _text;
    readonly FlowLayoutPanel _options;
    readonly TableLayoutPanel _layout;
    readonly List<DoubtChoiceItemControl> _items = [];
    /// <summary>
    /// Holds one entry per real change of a choice: the doubt index and the value before the
    /// change. UndoChoice pops entries in reverse order.
    /// </summary>
    readonly Stack<(int DoubtIndex, string Old)> _undo = new();
    /// <summary>
    /// Replaced on every RenderText call. Start and Length index into the text box content, which
    /// is the result text, not the source.
    /// </summary>
    List<DoubtTextSpan> _spans = [];
    string _resultText;
    /// <summary>
    /// Starts at 0, the first doubt. Changed by SetActive and UndoChoice.
    /// </summary>
    int _activeDoubt;
    /// <summary>
    /// A non-null value means the custom-word field is open. ProcessCmdKey then hands most keys to
    /// the field, and RebuildOptions and SetActive close the field first.
    /// </summary>
    TextBox? _customInput;
    Panel? _customInputHost;
    DoubtChoiceItemControl? _customItem;


    public DoubtReviewForm(string text, IReadOnlyList<CleanupDoubt> doubts)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Text is required.", nameof(text));
        if (doubts.Count == 0)
            throw new ArgumentException("At least one doubt is required.", nameof(doubts));

        _sourceText = text;
        _resultText = text;
        // Copies the caller's list into a new array, so the indexes stay fixed even if the
        // caller's list changes later.
        _doubts = [.. doubts];
        _choices = _doubts.Select(doubt => doubt.Source).ToArray();
        _baseFont = new Font("Segoe UI", 12F);
        _doubtFont = new Font(_baseFont, FontStyle.Underline);

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = CardBackground;
        // This is only a starting size built with MinTextHeight. FitToText sets the real size once
        // the form is shown.
        ClientSize = new Size(CardWidth, CardPadding * 2 + HeaderRowHeight + MinTextHeight + OptionsRowHeight + FooterRowHeight);
        FormBorderStyle = FormBorderStyle.None;
        KeyPreview = true;
        // Caps the width at CardWidth, so FitToText can never make the card wider than 600.
        MaximumSize = new Size(CardWidth, 780);
        MinimumSize = new Size(MinCardWidth, 0);
        Padding = new Padding(CardPadding);
        ShowInTaskbar = false;
        // Manual because OverlayPositionHelper positions the card in the Shown handler.
        StartPosition = FormStartPosition.Manual;
        TopMost = true;

        _root = new Panel
        {
            BackColor = CardBackground,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        Controls.Add(_root);

        _text = new RichTextBox
        {
            BackColor = CardBackground,
            BorderStyle = BorderStyle.None,
            DetectUrls = false,
            Dock = DockStyle.Fill,
            Font = _baseFont,
            ForeColor = BodyTextColor,
            Margin = Padding.Empty,
            ReadOnly = true,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            TabStop = false
        };
        _text.MouseUp += TextMouseUp;
        _text.MouseMove += TextMouseMove;
        // RenderText skips indents and span painting while no handle exists, so both run here once
        // the handle appears. The first RenderText call happens before this point.
        _text.HandleCreated += (_, _) =>
        {
            try
            {
                // Gives the text box scrollbar the dark theme. The catch keeps a missing uxtheme
                // library from failing handle creation.
                SetWindowTheme(_text.Handle, "DarkMode_Explorer", null);
            }
            catch (DllNotFoundException)
            {
                // No uxtheme outside Windows: the scrollbar keeps its default look.
            }
            ApplyTextIndents();
            PaintSpans();
        };

        _toolTip.InitialDelay = 300;
        _toolTip.ReshowDelay = 100;
        _toolTip.AutoPopDelay = 6000;

        var close = new CloseGlyphButtonControl
        {
            BackColor = CardBackground,
            GlyphColor = Color.FromArgb(172, 172, 172),
            GlyphHoverColor = Color.FromArgb(242, 242, 242),
            Margin = new Padding(0, 5, 0, 0),
            Size = new Size(30, 30)
        };
        // The close button ends the dialog the same way Escape does.
        close.Click += (_, _) => DialogResult = DialogResult.Cancel;
        _toolTip.SetToolTip(close, "Закрыть (Esc)");

        // Right-to-left flow puts the single close button at the right edge of the header.
        var header = new FlowLayoutPanel
        {
            BackColor = CardBackground,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 0, 0, HeaderGap),
            Padding = Padding.Empty,
            WrapContents = false
        };
        header.Controls.Add(close);

        _options = new FlowLayoutPanel
        {
            BackColor = CardBackground,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, HeaderGap, 0, 0),
            Padding = Padding.Empty,
            WrapContents = false
        };

        var retry = CreateRetryButton();
        _toolTip.SetToolTip(retry, "Повторить (F5)");

        var insert = CreateInsertButton();
        _toolTip.SetToolTip(insert, "Вставить (Enter)");

        var trailing = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = CardBackground,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = Padding.Empty,
            WrapContents = false
        };
        trailing.Controls.Add(insert);

        // Retry sits in an auto-sized left column. The trailing panel fills the rest, and its
        // right-to-left flow pushes Insert to the right edge.
        var footer = new TableLayoutPanel
        {
            BackColor = CardBackground,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, FooterGap, 0, 0),
            Padding = Padding.Empty,
            RowCount = 1
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.Controls.Add(retry, 0, 0);
        footer.Controls.Add(trailing, 1, 0);

        _layout = new TableLayoutPanel
        {
            BackColor = CardBackground,
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            RowCount = 4
        };
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, HeaderRowHeight));
        // Only the text row stretches. The header, options and footer rows keep the fixed heights
        // derived from the constants.
        _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, OptionsRowHeight));
        _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, FooterRowHeight));
        _layout.Controls.Add(header, 0, 0);
        _layout.Controls.Add(_text, 0, 1);
        _layout.Controls.Add(_options, 0, 2);
        _layout.Controls.Add(footer, 0, 3);
        _root.Controls.Add(_layout);

        // At this point there is no handle yet, so this only sets the text and spans and builds
        // the option items.
        RenderText();
        RebuildOptions();

        Shown += (_, _) =>
        {
            // The first call can change the width, which changes line wrapping. The second call
            // measures the text again against the size the first call set.
            FitToText();
            FitToText();
            OverlayPositionHelper.AboveTaskbarCenter(this, CardRadius);
            RoundedOverlayHelper.Apply(this, CardRadius);
            // Размер окна стабилизируется только здесь: на Load высота ещё от конструктора.
            // От ширины зависит перенос строк, то есть высота текста; делаем ещё шаг.
            RenderText();
            // RenderText replaces the content, which resets formatting, so the options and scroll
            // position are set again afterwards.
            RebuildOptions();
            ScrollToActive();
            Focus();
        };
        // Rounding is applied again after every size change, including the changes FitToText
        // makes.
        Resize += (_, _) => RoundedOverlayHelper.Apply(this, CardRadius);
        FormClosed += (_, _) =>
        {
            // Closes an open custom field so that its host panel and font are disposed. The false
            // argument skips building options for a form that is closing.
            EndCustomWord(false);
            _toolTip.Dispose();
            _baseFont.Dispose();
            _doubtFont.Dispose();
        };
    }


    /// <summary>
    /// The text last produced by RenderText, that is, the source text with every current choice
    /// applied.
    /// </summary>
    public string ResultText => _resultText;

    /// <summary>
    /// Counts doubts whose choice differs ordinally from the source. For example, choosing "счёт"
    /// for "сет" gives 1. Undoing that change or choosing the source again brings it back to 0.
    /// </summary>
    public int SelectedReplacementCount
    {
        get
        {
            var count = 0;
            for (var i = 0; i < _doubts.Length; i += 1)
            {
                if (!string.Equals(_doubts[i].Source, _choices[i], StringComparison.Ordinal))
                    count += 1;
            }
            return count;
        }
    }


    PillButtonControl CreateRetryButton()
    {
        var button = new PillButtonControl
        {
            Text = "Повторить",
            Font = new Font("Segoe UI", 9.5F),
            ForeColor = Color.White,
            Margin = Padding.Empty,
            Padding = new Padding(20, 5, 20, 5),
            CornerRadius = 18,
            PillBackColor = SecondaryFill,
            PillHoverColor = SecondaryHover,
            PillPressedColor = Color.FromArgb(58, 58, 58)
        };
        // Width comes from the button's preferred size for its text and padding. Height is fixed
        // at ActionHeight, so both footer buttons line up.
        button.Size = new Size(button.GetPreferredSize(Size.Empty).Width, ActionHeight);
        button.Click += (_, _) => DialogResult = DialogResult.Retry;
        return button;
    }


    PillButtonControl CreateInsertButton()
    {
        var button = new PillButtonControl
        {
            Text = "Вставить",
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            ForeColor = Color.White,
            Margin = Padding.Empty,
            Padding = new Padding(24, 6, 24, 6),
            CornerRadius = 18,
            PillBackColor = PrimaryFill,
            PillHoverColor = PrimaryHover,
            PillPressedColor = Color.FromArgb(150, 80, 102)
        };
        button.Size = new Size(button.GetPreferredSize(Size.Empty).Width, ActionHeight);
        button.Click += (_, _) => DialogResult = DialogResult.OK;
        return button;
    }


    /// <summary>
    /// Builds one replacement per doubt in index order, pairing each doubt with its current choice,
    /// then takes both the text and the spans from the result. No other method sets _spans or
    /// _resultText.
    /// </summary>
    void RenderText()
    {
        var replacements = new DoubtReplacement[_doubts.Length];
        for (var i = 0; i < _doubts.Length; i += 1)
            replacements[i] = new DoubtReplacement(_doubts[i], _choices[i]);

        var result = DoubtTextReplacer.Build(_sourceText, replacements);
        _spans = [.. result.Spans];
        _resultText = result.Text;

        // Assigning Text replaces the content and its formatting, so indents and span colours have
        // to be applied again after every render.
        _text.Text = result.Text;
        if (!_text.IsHandleCreated)
            return;

        ApplyTextIndents();
        PaintSpans();
    }


    // Поля RichTextBox управляются свойствами, а не Padding формы.
    // Отступы — самим знаком абзаца: это точный контракт layout, а не эвристика.
    void ApplyTextIndents()
    {
        if (!_text.IsHandleCreated)
            return;

        // Indents are paragraph formatting and need a selection, so everything is selected. The
        // caret is then restored, clamped in case the text got shorter.
        var caret = _text.SelectionStart;
        _text.SelectAll();
        _text.SelectionIndent = TextLeftIndent;
        _text.SelectionRightIndent = TextRightIndent;
        _text.Select(Math.Min(caret, _text.TextLength), 0);
    }


    void PaintSpans()
    {
        if (!_text.IsHandleCreated)
            return;

        // Selecting spans moves the view. The first visible character is read first and reselected
        // at the end so the scroll position stays put.
        var anchor = ScrollAnchor();
        foreach (var span in _spans)
        {
            // Zero-length spans have nothing to format and are skipped.
            if (span.Length <= 0)
                continue;

            var isActive = span.DoubtIndex == _activeDoubt;
            // The bounds check keeps a span with an out-of-range doubt index from indexing
            // _choices. Such a span is painted as unresolved.
            var isReplaced = span.DoubtIndex >= 0 &&
                span.DoubtIndex < _choices.Length &&
                !string.Equals(_choices[span.DoubtIndex], _doubts[span.DoubtIndex].Source, StringComparison.Ordinal);

            _text.Select(span.Start, span.Length);
            // Every doubt span is underlined. Colour and background then show whether it is
            // active, replaced or unresolved.
            _text.SelectionFont = _doubtFont;
            _text.SelectionColor = isActive ? ActiveTextColor : isReplaced ? ResolvedTextColor : DoubtTextColor;
            _text.SelectionBackColor = isActive ? ActiveBackground : CardBackground;
        }
        _text.Select(Math.Min(anchor, _text.TextLength), 0);
    }


    // Перерисовка выделяет span-ы, сбрасывая первую видимую строку.
    int ScrollAnchor()
    {
        if (!_text.IsHandleCreated || _text.TextLength == 0)
            return 0;

        // The character nearest the top-left corner is the first visible one. Clamping keeps the
        // value within the text.
        return Math.Clamp(_text.GetCharIndexFromPosition(new Point(1, 1)), 0, _text.TextLength);
    }


    void ScrollToActive()
    {
        if (!_text.IsHandleCreated)
            return;

        var span = FindSpan(_activeDoubt);
        // FindSpan returns a default span with Length 0 when no span matches, so nothing scrolls
        // in that case.
        if (span.Length <= 0)
            return;

        // A zero-length selection at the span start, followed by ScrollToCaret, brings the active
        // word into view without highlighting it.
        _text.Select(span.Start, 0);
        _text.ScrollToCaret();
    }


    // Высота подгоняется под фактический текст; однострочный текст сужает карточку.
    void FitToText()
    {
        var lineHeight = _text.Font.Height;
        // lastLineTop is the Y of the top of the last character's line. A value of at most half a
        // line means the whole text fits on the first line.
        var lastLineTop = _text.TextLength == 0 ? 0 : _text.GetPositionFromCharIndex(_text.TextLength - 1).Y;
        int width;
        // With integer division, a line height of 21 gives a threshold of 10. Any last-line top
        // above 10 means at least two lines and the full 600 width.
        if (lastLineTop <= lineHeight / 2)
        {
            const int shortTextWidth = 560;
            var textWidth = TextRenderer.MeasureText(_resultText, _baseFont,
                new Size(shortTextWidth, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak).Width;
            // Под самый короткий вариант фраз карточка сужается до MinCardWidth,
            // чтобы вопрос не плавал шире замены на пустом месте.
            width = Math.Clamp(textWidth + 8 + CardPadding * 2 + TextLeftIndent + TextRightIndent, MinCardWidth, CardWidth);
        }
        else
        {
            width = CardWidth;
        }
        // With a line height of 21, a last-line top of 42 gives 67, raised to 72. A top of 189
        // gives 214, which is kept. Anything past 220 is capped, and the text box scrolls.
        var height = Math.Clamp(lastLineTop + lineHeight + 4, MinTextHeight, MaxTextHeight);
        ClientSize = new Size(width, CardPadding * 2 + HeaderRowHeight + height + OptionsRowHeight + FooterRowHeight);
    }


    /// <summary>
    /// Rebuilds the options row from scratch for the active doubt. Old items are disposed rather
    /// than only removed, so their handles are released.
    /// </summary>
    void RebuildOptions()
    {
        _options.SuspendLayout();
        // Must pass false: with true, EndCustomWord would call RebuildOptions again.
        EndCustomWord(false);
        while (_options.Controls.Count > 0)
        {
            var control = _options.Controls[0];
            _options.Controls.RemoveAt(0);
            control.Dispose();
        }
        _items.Clear();
        _customItem = null;

        if (_activeDoubt >= 0 && _activeDoubt < _doubts.Length)
        {
            var variants = GetDisplayVariants(_activeDoubt);
            for (var i = 0; i < variants.Count; i += 1)
            {
                var variant = variants[i];
                // Item digits start at 1, matching ChooseByDigit, which uses digit - 1 as the
                // index. Digit 0 is kept for the custom item.
                var item = new DoubtChoiceItemControl(i + 1, variant, custom: false)
                {
                    BackColor = CardBackground,
                    Margin = new Padding(0, 1, ItemGap, 0)
                };
                // Marks the item whose text ordinally equals the current choice.
                // GetDisplayVariants makes sure such an item exists whenever the choice is not
                // blank.
                item.SetChosen(IsChosen(_activeDoubt, variant));
                var size = item.GetPreferredSize(Size.Empty);
                item.Size = new Size(size.Width, OptionsHeight - 2);
                // The variant is captured per item, but _activeDoubt is read at click time. That
                // is correct only because every change of the active doubt rebuilds these items.
                item.Click += (_, _) => ChooseVariant(_activeDoubt, variant, true);
                _toolTip.SetToolTip(item, $"Клавиша {i + 1}");
                _items.Add(item);
                _options.Controls.Add(item);
            }

            // The custom item always exists while a doubt is active and carries digit 0, which
            // ChooseByDigit reserves for opening the field.
            _customItem = new DoubtChoiceItemControl(0, "своё", custom: true)
            {
                BackColor = CardBackground,
                Margin = new Padding(0, 1, 0, 0)
            };
            var customSize = _customItem.GetPreferredSize(Size.Empty);
            _customItem.Size = new Size(customSize.Width, OptionsHeight - 2);
            _customItem.Click += (_, _) => OpenCustomWord();
            _toolTip.SetToolTip(_customItem, "Своё слово: клавиша 0 или F2");
            _options.Controls.Add(_customItem);
        }

        _options.ResumeLayout();
    }


    /// <summary>
    /// Builds a form with fixed text and seven doubts. The last doubt has no alternatives, so its
    /// row shows only its source and the custom item.
    /// </summary>
    internal static DoubtReviewForm CreateDebugSample()
    {
        const string sample =
            "Отправь сет клиенту и смержи ветку в мастер, потом пересобери контейнер " +
            "с миграциями и проверь, что репликация не отвалилась.\n\n" +
            "Если сборка упала, посмотри лог в артефактах и приложи хвост ошибки к задаче, " +
            "чтобы дежурный увидел причину.\n\n" +
            "Не забудь обновить документацию по деплою, иначе на следующей неделе " +
            "ребята опять будут спрашивать про токены и доступы.\n\n" +
            "И проверь, что мониторинг видит новый под, а алерты не уходят в тишину " +
            "после перезапуска кластера.";
        return new DoubtReviewForm(sample,
        [
            new CleanupDoubt("сет", 1, ["счёт", "сайт"]),
            new CleanupDoubt("смержи", 1, ["смержь"]),
            new CleanupDoubt("миграциями", 1, ["миграция", "миграциях"]),
            new CleanupDoubt("репликация", 1, ["реплика", "репликации"]),
            new CleanupDoubt("артефактах", 1, ["артефакты"]),
            new CleanupDoubt("дежурный", 1, ["дежурного"]),
            new CleanupDoubt("тишину", 1, [])
        ]);
    }


    /// <summary>
    /// Uses GetVariants rather than GetDisplayVariants, so a custom choice that is not in the
    /// doubt's own list cannot be picked here. Out-of-range indexes are ignored. The choice does
    /// not advance to another doubt.
    /// </summary>
    public void SelectOption(int groupIndex, int optionIndex)
    {
        if (groupIndex < 0 || groupIndex >= _doubts.Length)
            return;
        var variants = GetVariants(groupIndex);
        if (optionIndex < 0 || optionIndex >= variants.Count)
            return;

        SetActive(groupIndex);
        ChooseVariant(groupIndex, variants[optionIndex], false);
    }


    internal int ActiveDoubtIndex => _activeDoubt;

    internal IReadOnlyList<DoubtTextSpan> HighlightedSpans => _spans;

    /// <summary>
    /// Returns a new snapshot on each read, so callers do not see later rebuilds.
    /// </summary>
    internal IReadOnlyList<string> ChoiceItemTexts => [.. _items.Select(item => item.Text)];

    internal IReadOnlyList<int> ChoiceItemDigits => [.. _items.Select(item => item.Digit)];

    /// <summary>
    /// Returns -1 while there is no custom item, for example while the custom field is open.
    /// </summary>
    internal int ActionItemDigit => _customItem?.Digit ?? -1;

    internal string ToolTipOf(Control control) => _toolTip.GetToolTip(control) ?? string.Empty;

    internal TextBox? CustomInput => _customInput;


    /// <summary>
    /// Wraps around: from 0 with -1 it goes to the last doubt, and from the last with +1 it goes to
    /// 0.
    /// </summary>
    void MoveActive(int direction)
    {
        if (_doubts.Length == 0)
            return;

        var next = _activeDoubt + direction;
        if (next < 0)
            next = _doubts.Length - 1;
        else if (next >= _doubts.Length)
            next = 0;

        SetActive(next);
    }


    /// <summary>
    /// Order matters: the custom field is closed without a rebuild because RebuildOptions runs
    /// after the index changes. Repainting first lets the highlight move before the scroll.
    /// </summary>
    void SetActive(int doubtIndex)
    {
        if (doubtIndex < 0 || doubtIndex >= _doubts.Length)
            return;

        EndCustomWord(rebuild: false);
        _activeDoubt = doubtIndex;
        PaintSpans();
        RebuildOptions();
        ScrollToActive();
    }


    internal void ActivateNext() => MoveActive(1);

    internal void BeginCustomWord() => OpenCustomWord();

    // Автоматизированный ввод своего слова проходит через обычный путь: поле открывается,
    // получает текст и подтверждается. То, что видно глазам, и есть то, что применяется.
    internal void ApplyCustomWord(string text)
    {
        // If the field is already open it is reused and its text overwritten. If it cannot open,
        // CommitCustomWord finds no field and does nothing.
        OpenCustomWord();
        if (_customInput is not null)
            _customInput.Text = text;
        CommitCustomWord();
    }


    /// <summary>
    /// Up and Down move through the displayed variants without wrapping. With three variants and
    /// the third chosen, Down chooses the third again, which only rebuilds the options.
    /// </summary>
    void StepVariant(int direction)
    {
        var variants = GetDisplayVariants(_activeDoubt);
        if (variants.Count == 0)
            return;

        var current = variants.FindIndex(variant => IsChosen(_activeDoubt, variant));
        // Falls back to the first variant when nothing matches, for example when the current
        // choice is blank.
        if (current < 0)
            current = 0;
        var next = Math.Clamp(current + direction, 0, variants.Count - 1);
        ChooseVariant(_activeDoubt, variants[next], false);
    }


    /// <summary>
    /// Digits 1 to 5 select display variants 0 to 4 and then advance to the next unresolved doubt.
    /// A digit with no matching variant is ignored.
    /// </summary>
    void ChooseByDigit(int digit)
    {
        if (digit == 0)
        {
            OpenCustomWord();
            return;
        }

        var variants = GetDisplayVariants(_activeDoubt);
        var index = digit - 1;
        if (index >= 0 && index < variants.Count)
            ChooseVariant(_activeDoubt, variants[index], true);
    }

    /// <summary>
    /// Returns the first span for the doubt, or a default span with Length 0 when none exists.
    /// </summary>
    DoubtTextSpan FindSpan(int doubtIndex)
    {
        foreach (var span in _spans)
        {
            if (span.DoubtIndex == doubtIndex)
                return span;
        }
        return default;
    }


    bool IsChosen(int doubtIndex, string variant) =>
        doubtIndex >= 0 && doubtIndex < _choices.Length &&
        string.Equals(_choices[doubtIndex], variant, StringComparison.Ordinal);

    // source всегда идёт первым вариантом, за ним — альтернативы.
    List<string> GetVariants(int doubtIndex)
    {
        var variants = new List<string>();
        if (doubtIndex < 0 || doubtIndex >= _doubts.Length)
            return variants;

        var doubt = _doubts[doubtIndex];
        // Alternatives are compared without regard to case, both against the source and against
        // each other, and blank ones are dropped. Source "сет" with alternatives "Сет" and "счёт"
        // gives "сет", "счёт".
        if (!string.IsNullOrWhiteSpace(doubt.Source))
            variants.Add(doubt.Source);
        foreach (var alternative in doubt.Alternatives ?? [])
        {
            if (!string.IsNullOrWhiteSpace(alternative) &&
                !variants.Any(variant => string.Equals(variant, alternative, StringComparison.OrdinalIgnoreCase)))
                variants.Add(alternative);
        }
        return variants;
    }

    // Текущий выбор обязан быть показанным вариантом: иначе индексы клавиш и
    // подсветка расходятся с тем, что реально вставится, — клавиша 1 меняет фразу,
    // а Enter вставляет прежнее.
    List<string> GetDisplayVariants(int doubtIndex)
    {
        var variants = GetVariants(doubtIndex);
        var current = doubtIndex >= 0 && doubtIndex < _choices.Length ? _choices[doubtIndex] : string.Empty;
        // Here the comparison is ordinal, so a custom word that differs only in case from a listed
        // variant is still added as an extra item. A custom "счета" for "сет" becomes item 4 after
        // "сет", "счёт", "сайт".
        if (!string.IsNullOrWhiteSpace(current) && !variants.Any(variant => string.Equals(variant, current, StringComparison.Ordinal)))
            variants.Add(current);
        return variants;
    }


    void TextMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;

        // Only a left click on a highlighted word changes the active doubt. Clicks elsewhere leave
        // it unchanged.
        var doubtIndex = FindDoubtAt(e.Location);
        if (doubtIndex >= 0)
            SetActive(doubtIndex);
    }


    void TextMouseMove(object? sender, MouseEventArgs e)
    {
        var cursor = FindDoubtAt(e.Location) >= 0 ? Cursors.Hand : Cursors.IBeam;
        // The cursor is assigned only when it changes, so moving within one word does not reset it
        // on every mouse event.
        if (_text.Cursor != cursor)
            _text.Cursor = cursor;
    }


    int FindDoubtAt(Point point)
    {
        if (_text.TextLength == 0)
            return -1;

        // GetCharIndexFromPosition returns the nearest character even for points outside the text,
        // so the index alone cannot tell a hit from a miss.
        var charIndex = _text.GetCharIndexFromPosition(point);
        if (charIndex < 0 || charIndex >= _text.TextLength)
            return -1;

        // Точка ниже последней строки всё равно «ближайший» символ; точка левее
        // левого поля содержит следующую строку с её отступом — оба промаха отсекаются.
        var lineTop = _text.GetPositionFromCharIndex(charIndex).Y;
        if (point.Y < lineTop || point.Y > lineTop + _text.Font.Height)
            return -1;

        foreach (var span in _spans)
        {
            // Spans are scanned in order, and the first span containing the character decides the
            // result.
            if (charIndex >= span.Start && charIndex < span.Start + span.Length)
                return span.DoubtIndex;
        }
        return -1;
    }


    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While the custom field is open, only Enter (commit) and Escape (cancel) are taken. Every
        // other key goes to the field, so digits and arrows are typed instead of choosing options.
        if (_customInput is not null)
        {
            if (keyData == Keys.Return)
            {
                CommitCustomWord();
                return true;
            }
            if (keyData == Keys.Escape)
            {
                EndCustomWord(true);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Plain Enter and Ctrl+Enter both insert.
        if (keyData == Keys.Return || keyData == (Keys.Control | Keys.Return))
        {
            DialogResult = DialogResult.OK;
            return true;
        }
        if (keyData == Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            return true;
        }
        if (keyData == Keys.F5)
        {
            DialogResult = DialogResult.Retry;
            return true;
        }
        if (keyData == Keys.F2)
        {
            OpenCustomWord();
            return true;
        }
        // Tab and Shift+Tab move between doubts instead of moving focus between controls.
        if (keyData == Keys.Left || keyData == (Keys.Shift | Keys.Tab))
        {
            MoveActive(-1);
            return true;
        }
        if (keyData == Keys.Right || keyData == Keys.Tab)
        {
            MoveActive(1);
            return true;
        }
        if (keyData == Keys.Up)
        {
            StepVariant(-1);
            return true;
        }
        if (keyData == Keys.Down)
        {
            StepVariant(1);
            return true;
        }
        if (keyData == (Keys.Control | Keys.Z))
        {
            UndoChoice();
            return true;
        }

        // Only digits 0 to 5 are mapped, from the top row or the keypad. Other digits fall through
        // to the base handler.
        var digit = keyData switch
        {
            Keys.D0 or Keys.NumPad0 => 0,
            Keys.D1 or Keys.NumPad1 => 1,
            Keys.D2 or Keys.NumPad2 => 2,
            Keys.D3 or Keys.NumPad3 => 3,
            Keys.D4 or Keys.NumPad4 => 4,
            Keys.D5 or Keys.NumPad5 => 5,
            _ => -1
        };
        if (digit >= 0)
        {
            ChooseByDigit(digit);
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }


    void OpenCustomWord()
    {
        // Does nothing if the field is already open or no doubt is active.
        if (_customInput is not null || _activeDoubt < 0)
            return;

        // Empties the row directly instead of calling RebuildOptions, which would fill it with
        // items again. The field takes the whole row.
        while (_options.Controls.Count > 0)
        {
            var control = _options.Controls[0];
            _options.Controls.RemoveAt(0);
            control.Dispose();
        }
        _items.Clear();
        _customItem = null;

        _customInputHost = new Panel
        {
            BackColor = CardBackground,
            Margin = new Padding(0, 1, 0, 0),
            Size = new Size(CustomFieldWidth, OptionsHeight - 2)
        };
        // Draws a single bottom line as the field's only border.
        _customInputHost.Paint += (_, e) =>
        {
            using var pen = new Pen(FieldLineColor);
            e.Graphics.DrawLine(pen, 0, _customInputHost.Height - 1, _customInputHost.Width, _customInputHost.Height - 1);
        };
        _customInput = new TextBox
        {
            BackColor = CardBackground,
            BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10.5F),
            ForeColor = BodyTextColor,
            Text = _choices[_activeDoubt]
        };
        _customInputHost.Controls.Add(_customInput);
        _options.Controls.Add(_customInputHost);
        _customInput.Focus();
        _customInput.SelectAll();
    }


    void CommitCustomWord()
    {
        if (_customInput is null)
            return;

        // The doubt index is taken before the field closes. A blank value after trimming leaves
        // the choice unchanged and only brings back the option items.
        var value = _customInput.Text.Trim();
        var doubtIndex = _activeDoubt;
        EndCustomWord(rebuild: false);
        if (string.IsNullOrWhiteSpace(value))
        {
            RebuildOptions();
            return;
        }
        // Advances to the next unresolved doubt, like a digit key. If the value equals the current
        // choice, ChooseVariant adds no undo entry.
        ChooseVariant(doubtIndex, value, true);
    }


    void EndCustomWord(bool rebuild = true)
    {
        if (_customInput is null)
            return;

        // Disposing the host also disposes the child text box. Its font was created with it and is
        // disposed separately.
        _options.Controls.Remove(_customInputHost!);
        _customInputHost?.Dispose();
        _customInput.Font.Dispose();
        _customInputHost = null;
        _customInput = null;
        if (rebuild)
            RebuildOptions();
        // Moves focus back to the form from the closed field.
        if (IsHandleCreated)
            Focus();
    }


    void ChooseVariant(int doubtIndex, string variant, bool advance)
    {
        if (doubtIndex < 0 || doubtIndex >= _choices.Length)
            return;
        // Choosing the current value adds no undo entry and does not re-render. It only rebuilds
        // the options, which also restores them after the custom field.
        if (string.Equals(_choices[doubtIndex], variant, StringComparison.Ordinal))
        {
            RebuildOptions();
            return;
        }

        // The old value is pushed before it is overwritten, so UndoChoice can restore it.
        _undo.Push((doubtIndex, _choices[doubtIndex]));
        _choices[doubtIndex] = variant;
        RenderText();
        // Choices made by click, digit or custom word move on. Choices made by arrow keys or
        // SelectOption stay on the same doubt.
        if (advance)
            AdvanceToNextUnresolved(doubtIndex);
        else
            RebuildOptions();
    }


    // К следующему doubt, который ещё не получил замену.
    void AdvanceToNextUnresolved(int doubtIndex)
    {
        // Checks every other doubt once, in cyclic order starting after the given one. With seven
        // doubts, a choice at index 5 and doubts 1 and 6 still unresolved, index 6 is checked
        // first and becomes active.
        for (var step = 1; step < _doubts.Length; step += 1)
        {
            var index = (doubtIndex + step) % _doubts.Length;
            if (string.Equals(_choices[index], _doubts[index].Source, StringComparison.Ordinal))
            {
                SetActive(index);
                return;
            }
        }

        // When every other doubt is already replaced, the active doubt stays and only its options
        // refresh.
        RebuildOptions();
    }


    void UndoChoice()
    {
        if (_undo.Count == 0)
            return;

        // Activates the undone doubt directly. RenderText then paints it as active, so a separate
        // repaint is not needed. Restoring a value pushes nothing, so repeated Ctrl+Z keeps
        // walking back through the history.
        var (doubtIndex, previous) = _undo.Pop();
        _activeDoubt = doubtIndex;
        _choices[doubtIndex] = previous;
        RenderText();
        RebuildOptions();
        ScrollToActive();
    }
}
