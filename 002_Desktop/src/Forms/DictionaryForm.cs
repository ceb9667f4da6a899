/*
 * Shows and edits a word list held by UserWordsService in a dialog. Words are read from the
 * service into _allWords and shown in a ListBox that can be filtered. Every add, edit or delete
 * changes that list and writes the whole list back through SaveWords. If a write fails, the list
 * is reloaded from the service so the screen matches the file. One text box handles both adding,
 * one word per line including pasted lists, and editing; _editOriginal switches between the two
 * modes and most handlers check it. Neutral status messages clear themselves on a timer, while
 * warnings and errors stay until replaced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Desktop.Services;
using Timer = System.Windows.Forms.Timer;

namespace Desktop.Forms;

public sealed class DictionaryForm : Form
{
    /// <summary>
    /// Shown under the word box whenever the form is not editing and the typed text is not already
    /// in the list.
    /// </summary>
    private const string DefaultHint =
        "Можно вставить сразу список: одна строка - одно слово.";
    // Фильтр показывается, когда слов становится много.
    private const int FilterThreshold = 15;
    // Счётчик начинает предупреждать о переполнении до самого 300.
    private const int WarningThreshold = 280;
    /// <summary>
    /// Row height shared by the word field row, the edit/delete row and each FieldPanel.
    /// </summary>
    private const int ControlHeight = 32;
    private const int ActionButtonWidth = 88;
    /// <summary>
    /// Also used as the remove button's column; after its 8-pixel left margin, 96 - 8 leaves 88,
    /// the same width as the edit button column.
    /// </summary>
    private const int AddColumnWidth = 96;
    private const int StatusHeight = 20;
    private const int StatusRowHeight = 28;
    private static readonly Color MutedText = Color.FromArgb(107, 107, 107);
    private static readonly Color DividerColor = Color.FromArgb(235, 233, 228);
    private static readonly Color WarningText = Color.FromArgb(150, 94, 8);
    private static readonly Color ErrorText = Color.FromArgb(176, 42, 55);
    /// <summary>
    /// Offered as one-click links only while the list is empty; each link goes through AddWords
    /// like typed input.
    /// </summary>
    private static readonly string[] SuggestedWords = ["Jira", "Notion", "Ромашка Опт"];
    private readonly UserWordsService _userWords;
    private readonly FieldPanel _wordField;
    private readonly FieldPanel _filterField;
    private readonly Label _counterLabel = new();
    private readonly Label _subtitleLabel = new();
    private readonly TextBox _wordTextBox = new();
    private readonly Button _addButton = new();
    private readonly Label _hintLabel = new();
    private readonly TextBox _filterTextBox = new();
    private readonly Label _emptyLabel = new();
    private readonly FlowLayoutPanel _suggestedFlow = new();
    private readonly ListBox _wordsListBox = new();
    private readonly Button _editButton = new();
    private readonly Button _removeButton = new();
    private readonly Label _statusLabel = new();
    private readonly LinkLabel _openFileLink = new();
    private readonly Timer _statusTimer = new();
    /// <summary>
    /// In-memory copy of the saved list, in file order; RefreshList derives the ListBox contents
    /// from it.
    /// </summary>
    private List<string> _allWords = [];
    /// <summary>
    /// Null means add mode; otherwise it holds the word being edited, which SaveEdit looks up
    /// case-insensitively.
    /// </summary>
    private string? _editOriginal;

    public DictionaryForm(UserWordsService userWords)
    {
        _userWords = userWords;
        _wordField = new FieldPanel(_wordTextBox) { Name = "wordField" };
        _filterField = new FieldPanel(_filterTextBox) { Name = "filterField" };
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        DoubleBuffered = true;
        Text = "Словарь";
        ClientSize = new Size(420, 470);
        MinimumSize = new Size(436, 430);
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        // With KeyPreview on, OnKeyDown sees keys before the focused control, so Escape and Delete
        // can be handled at the form level first.
        KeyPreview = true;

        BuildLayout();
        WireEvents();
        // Runs before any words are loaded, so the buttons start disabled: the text box is empty
        // and nothing is selected.
        UpdateButtons();
        // Neutral status messages disappear 2500 ms after SetStatus starts the timer.
        _statusTimer.Interval = 2500;
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            SetStatus(string.Empty, MutedText);
        };
        Shown += (_, _) =>
        {
            ReloadWords();
            _wordTextBox.Focus();
        };
        // Re-reads the list each time the window is activated, so changes to the file made outside
        // this window show up. This is skipped during an edit so the word being edited stays in
        // the list it came from.
        Activated += (_, _) =>
        {
            if (_editOriginal == null)
            {
                ReloadWords();
            }
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The status timer is neither a control nor in a container, so the form disposes it
            // here.
            _statusTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    private void WireEvents()
    {
        _addButton.Click += (_, _) => AddOrSave();
        _editButton.Click += (_, _) => BeginEdit();
        _removeButton.Click += (_, _) => RemoveSelected();

        _openFileLink.LinkClicked += (_, _) => OpenFile();

        // The duplicate hint and the add button's enabled state both follow the typed text on
        // every change.
        _wordTextBox.TextChanged += (_, _) =>
        {
            UpdateDuplicateHint();
            UpdateButtons();
        };
        _wordTextBox.KeyDown += WordTextBox_KeyDown;
        // The filter works on the in-memory list only; typing in it never reads the file.
        _filterTextBox.TextChanged += (_, _) => RefreshList();
        _wordsListBox.SelectedIndexChanged += (_, _) => UpdateButtons();
    }

    private void WordTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            // SuppressKeyPress prevents the default beep that Escape causes and the line break that
            // Enter would type.
            e.SuppressKeyPress = true;
            CancelEdit();
            return;
        }
        // Any key other than Escape or Enter falls through to the text box's normal handling.
        if (e.KeyCode != Keys.Enter)
        {
            return;
        }
        e.SuppressKeyPress = true;
        AddOrSave();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape closes the form only in add mode. While editing, it passes through to
        // WordTextBox_KeyDown, which cancels the edit, so the first Escape leaves edit mode and a
        // second one closes the window.
        if (e.KeyCode == Keys.Escape && _editOriginal == null)
        {
            e.SuppressKeyPress = true;
            Close();
            return;
        }
        // Delete removes a word only when the list has focus; in the text boxes it still deletes
        // characters.
        if (e.KeyCode == Keys.Delete && _wordsListBox.Focused)
        {
            e.SuppressKeyPress = true;
            RemoveSelected();
            return;
        }
        base.OnKeyDown(e);
    }

    private void UpdateDuplicateHint()
    {
        // In edit mode the hint shows the edit instructions set by BeginEdit, and this leaves them
        // alone.
        if (_editOriginal != null)
        {
            return;
        }
        var text = _wordTextBox.Text.Trim();
        // Compares the whole trimmed text, so a multi-line paste never counts as a duplicate here;
        // AddWords checks each line separately.
        var duplicate = text.Length > 0
            && _allWords.Any(word => string.Equals(word, text, StringComparison.OrdinalIgnoreCase));
        _hintLabel.Text = duplicate ? "Уже есть в словаре" : DefaultHint;
        _hintLabel.ForeColor = duplicate ? WarningText : MutedText;
    }

    private void SetStatus(string text, Color color)
    {
        _statusLabel.Text = text;
        _statusLabel.ForeColor = color;
        // Stopping first restarts the countdown, so a new message gets the full 2500 ms and an
        // older timer cannot wipe it early.
        _statusTimer.Stop();
        // Only non-empty neutral messages expire; warning and error messages stay until the next
        // SetStatus call.
        if (text.Length > 0 && color == MutedText)
        {
            _statusTimer.Start();
        }
    }

    private void BuildLayout()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(24),
            RowCount = 12
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // title + counter
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // subtitle
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // add row
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // hint
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // filter
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // empty label
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // starter words
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // list
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // edit/delete
        // The status row has a fixed height, so it keeps the same size whether or not it shows
        // text and the rows below don't move.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, StatusRowHeight)); // status
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // divider
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // file row

        var titleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9.75F, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 8),
            Text = "Словарь"
        };
        _counterLabel.AutoSize = true;
        _counterLabel.Anchor = AnchorStyles.Right;
        _counterLabel.ForeColor = MutedText;
        _counterLabel.Margin = Padding.Empty;
        _counterLabel.TextAlign = ContentAlignment.MiddleRight;
        var titleRow = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 4),
            RowCount = 1
        };
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        titleRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        titleRow.Controls.Add(titleLabel, 0, 0);
        titleRow.Controls.Add(_counterLabel, 1, 0);

        _subtitleLabel.AutoSize = true;
        _subtitleLabel.ForeColor = MutedText;
        _subtitleLabel.Margin = new Padding(0, 0, 0, 12);
        // Caps the width so AutoSize wraps the text onto more lines instead of widening the form.
        _subtitleLabel.MaximumSize = new Size(368, 0);
        _subtitleLabel.Text = "Слова, имена и названия, которые продукт пишет точно так, как вы указали.";

        _wordField.Dock = DockStyle.Fill;
        _wordField.Margin = new Padding(0, 0, 8, 0);
        _wordField.TabIndex = 0;
        _wordTextBox.Name = "wordTextBox";
        // A single-line box keeps only the first line of a pasted list, so the box takes several
        // lines and Enter (suppressed in KeyDown) still adds them all.
        _wordTextBox.Multiline = true;
        _wordTextBox.WordWrap = false;
        _wordTextBox.TabIndex = 0;
        _addButton.Dock = DockStyle.Fill;
        _addButton.FlatStyle = FlatStyle.System;
        _addButton.Margin = Padding.Empty;
        _addButton.Name = "addButton";
        _addButton.TabIndex = 1;
        _addButton.Text = "Добавить";
        _addButton.UseVisualStyleBackColor = true;

        var addRow = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 4),
            RowCount = 1
        };
        addRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        addRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, AddColumnWidth));
        addRow.RowStyles.Add(new RowStyle(SizeType.Absolute, ControlHeight));
        addRow.Controls.Add(_wordField, 0, 0);
        addRow.Controls.Add(_addButton, 1, 0);

        _hintLabel.AutoSize = true;
        _hintLabel.ForeColor = MutedText;
        _hintLabel.Margin = new Padding(0, 0, 0, 12);
        _hintLabel.MaximumSize = new Size(368, 0);
        _hintLabel.Text = DefaultHint;

        _filterField.Dock = DockStyle.Fill;
        _filterField.Margin = new Padding(0, 0, 0, 8);
        _filterField.TabIndex = 2;
        // Hidden at start; RefreshList shows it once the list has more than FilterThreshold words.
        _filterField.Visible = false;
        _filterTextBox.Name = "filterTextBox";
        _filterTextBox.PlaceholderText = "Поиск по словарю";
        _filterTextBox.TabIndex = 0;

        _emptyLabel.AutoSize = true;
        _emptyLabel.ForeColor = MutedText;
        _emptyLabel.Margin = new Padding(0, 0, 0, 4);
        _emptyLabel.Text = "Пока пусто. Начните с частых терминов:";

        _suggestedFlow.AutoSize = true;
        _suggestedFlow.Dock = DockStyle.Fill;
        _suggestedFlow.Margin = new Padding(0, 0, 0, 8);
        _suggestedFlow.TabIndex = 2;
        _suggestedFlow.WrapContents = false;
        foreach (var word in SuggestedWords)
        {
            var link = new LinkLabel { AutoSize = true, Margin = new Padding(0, 0, 12, 0), Text = word };
            link.LinkClicked += (_, _) => AddWords(word);
            _suggestedFlow.Controls.Add(link);
        }

        _wordsListBox.BorderStyle = BorderStyle.FixedSingle;
        _wordsListBox.Dock = DockStyle.Fill;
        _wordsListBox.IntegralHeight = false;
        _wordsListBox.Margin = new Padding(0, 0, 0, 8);
        _wordsListBox.Name = "wordsListBox";
        _wordsListBox.TabIndex = 3;

        _editButton.Dock = DockStyle.Fill;
        _editButton.FlatStyle = FlatStyle.System;
        _editButton.Margin = Padding.Empty;
        _editButton.Name = "editButton";
        _editButton.TabIndex = 4;
        _editButton.Text = "Изменить";
        _editButton.UseVisualStyleBackColor = true;

        _removeButton.Dock = DockStyle.Fill;
        _removeButton.FlatStyle = FlatStyle.System;
        _removeButton.Margin = new Padding(8, 0, 0, 0);
        _removeButton.Name = "removeButton";
        _removeButton.TabIndex = 5;
        _removeButton.Text = "Удалить";
        _removeButton.UseVisualStyleBackColor = true;

        var listActions = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 3,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 8),
            RowCount = 1
        };
        listActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ActionButtonWidth));
        listActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, AddColumnWidth));
        // The last percent column takes the leftover width, so the two buttons keep fixed widths
        // at the left edge as the form resizes.
        listActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        listActions.RowStyles.Add(new RowStyle(SizeType.Absolute, ControlHeight));
        listActions.Controls.Add(_editButton, 0, 0);
        listActions.Controls.Add(_removeButton, 1, 0);

        _statusLabel.AutoEllipsis = true;
        _statusLabel.AutoSize = false;
        _statusLabel.Dock = DockStyle.Fill;
        _statusLabel.ForeColor = MutedText;
        _statusLabel.Margin = new Padding(0, 0, 0, 8);
        _statusLabel.Name = "statusLabel";
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;

        var divider = new Panel
        {
            BackColor = DividerColor,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 8),
            MaximumSize = new Size(0, 1),
            MinimumSize = new Size(0, 1)
        };

        var hintText = new Label
        {
            AutoSize = true,
            ForeColor = MutedText,
            Margin = new Padding(0, 0, 8, 0),
            MaximumSize = new Size(272, 0),
            Text = "Файл words.txt у вас на компьютере. При чистке или переводе словарь уходит на сервер вместе со звуком, при распознавании на компьютере остаётся здесь."
        };
        _openFileLink.AutoSize = true;
        _openFileLink.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _openFileLink.LinkBehavior = LinkBehavior.HoverUnderline;
        _openFileLink.Margin = Padding.Empty;
        _openFileLink.Name = "openFileLink";
        _openFileLink.TabIndex = 6;
        _openFileLink.Text = "Открыть файл";
        var hintRow = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            RowCount = 1
        };
        hintRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        hintRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        hintRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        hintRow.Controls.Add(hintText, 0, 0);
        hintRow.Controls.Add(_openFileLink, 1, 0);

        layout.Controls.Add(titleRow, 0, 0);
        layout.Controls.Add(_subtitleLabel, 0, 1);
        layout.Controls.Add(addRow, 0, 2);
        layout.Controls.Add(_hintLabel, 0, 3);
        layout.Controls.Add(_filterField, 0, 4);
        layout.Controls.Add(_emptyLabel, 0, 5);
        layout.Controls.Add(_suggestedFlow, 0, 6);
        layout.Controls.Add(_wordsListBox, 0, 7);
        layout.Controls.Add(listActions, 0, 8);
        layout.Controls.Add(_statusLabel, 0, 9);
        layout.Controls.Add(divider, 0, 10);
        layout.Controls.Add(hintRow, 0, 11);
        Controls.Add(layout);

        // Окно растёт до высоты содержимого, и меньше её не ужимается.
        var contentSize = layout.GetPreferredSize(new Size(ClientSize.Width, 0));
        ClientSize = new Size(ClientSize.Width, Math.Max(ClientSize.Height, contentSize.Height));
        // Uses the outer Height, not ClientSize, because MinimumSize applies to the whole window
        // including its frame.
        MinimumSize = new Size(MinimumSize.Width, Height);
    }

    private void ReloadWords()
    {
        // Creates the file if needed before Load, so a first run reads an empty list.
        _userWords.EnsureFileExists();
        // Copies the loaded words into a new list, because AddWords, SaveEdit and RemoveSelected
        // change _allWords in place.
        _allWords = [.. _userWords.Load()];
        RefreshList();
    }

    private void RefreshList()
    {
        var filter = _filterTextBox.Text.Trim();
        // With no filter, visible is _allWords itself; otherwise it is a new list of
        // case-insensitive substring matches.
        var visible = filter.Length == 0
            ? _allWords
            : _allWords.Where(word => word.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        // The selection is read before Items.Clear removes it and is restored afterwards. If the
        // word was filtered out or deleted, SelectWord finds nothing and no item stays selected.
        var selected = _wordsListBox.SelectedItem as string;
        _wordsListBox.BeginUpdate();
        try
        {
            _wordsListBox.Items.Clear();
            foreach (var word in visible)
            {
                _wordsListBox.Items.Add(word);
            }
        }
        finally
        {
            _wordsListBox.EndUpdate();
        }
        if (selected != null)
        {
            SelectWord(selected);
        }
        // An empty list swaps the ListBox for the empty-state label and the suggested-word links.
        var empty = _allWords.Count == 0;
        _emptyLabel.Visible = empty;
        _suggestedFlow.Visible = empty;
        _wordsListBox.Visible = !empty;
        _filterField.Visible = _allWords.Count > FilterThreshold;
        // Reports no matches only when a filter is typed and the list itself has words; the
        // message is neutral, so it clears after the timer runs out.
        if (filter.Length > 0 && !empty && visible.Count == 0)
        {
            SetStatus("Ничего не найдено", MutedText);
        }
        UpdateCounter();
        UpdateButtons();
    }

    private void AddOrSave()
    {
        var value = _wordTextBox.Text.Trim();
        if (value.Length == 0)
        {
            return;
        }
        // Enter and the add/save button both come here, so the current mode decides between saving
        // the edit and adding words.
        if (_editOriginal != null)
        {
            SaveEdit(value);
            return;
        }
        AddWords(value);
    }

    private void AddWords(string text)
    {
        // Enter in the field and pasted lists share one path: one line becomes
        // exactly one entry, blanks are ignored, and the field keeps its text
        // only if the file could not be written.
        var candidates = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim());
        var added = 0;
        var duplicates = 0;
        var tooLong = 0;
        var overLimit = 0;
        string? lastAdded = null;
        foreach (var candidate in candidates)
        {
            // Lines starting with '#' are skipped and counted nowhere in the report.
            if (candidate.Length == 0 || candidate.StartsWith('#'))
            {
                continue;
            }
            // Checked against the list as it grows, so a word repeated inside one paste is added
            // once and then counted as a duplicate.
            if (_allWords.Any(word => string.Equals(word, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                duplicates++;
                continue;
            }
            // Checks run in order: duplicate, then length, then limit. A line that is both too
            // long and a duplicate is counted only as a duplicate.
            if (candidate.Length > UserWordsService.MaxWordLength)
            {
                tooLong++;
                continue;
            }
            // Once the list reaches MaxWords, every further new line is counted as over the limit
            // instead of added.
            if (_allWords.Count >= UserWordsService.MaxWords)
            {
                overLimit++;
                continue;
            }
            _allWords.Add(candidate);
            lastAdded = candidate;
            added++;
        }
        // The file is written only if something was added. A batch of pure duplicates or skips
        // still clears the field and shows its report.
        if (added > 0 && !SaveWords())
        {
            // Restores the on-disk list after a failed write.
            ReloadWords();
            // Returning here keeps the typed text and leaves SaveWords' error message as the
            // status.
            return;
        }
        _wordTextBox.Clear();
        RefreshList();
        if (lastAdded != null)
        {
            SelectWord(lastAdded);
        }
        // When there was nothing to report, BuildAddReport returns an empty string, and SetStatus
        // then clears the status line.
        SetStatus(BuildAddReport(added, duplicates, tooLong, overLimit), ReportColor(tooLong, overLimit));
    }

    private static string BuildAddReport(int added, int duplicates, int tooLong, int overLimit)
    {
        // All zero happens when the input held only blank or '#' lines.
        if (added == 0 && duplicates == 0 && tooLong == 0 && overLimit == 0)
        {
            return string.Empty;
        }
        var parts = new List<string>();
        if (added > 0)
        {
            parts.Add($"Добавлено: {added}");
        }
        if (duplicates > 0)
        {
            parts.Add($"уже было: {duplicates}");
        }
        if (tooLong > 0)
        {
            parts.Add($"длиннее 64 символов пропущено: {tooLong}");
        }
        if (overLimit > 0)
        {
            parts.Add("лимит 300 слов");
        }
        // Parts stay in a fixed order, for example "Добавлено: 2. уже было: 1".
        return string.Join(". ", parts);
    }

    // Нейтральную сводку покрасят провалы, их место в конце.
    private static Color ReportColor(int tooLong, int overLimit) =>
        tooLong > 0 || overLimit > 0 ? WarningText : MutedText;

    private void SaveEdit(string value)
    {
        // The mode is read once into a local so the rest of the method works with a non-null
        // original.
        var original = _editOriginal;
        if (original == null)
        {
            return;
        }
        // A word that is too long is refused and edit mode stays on, so the user can shorten it.
        if (value.Length > UserWordsService.MaxWordLength)
        {
            SetStatus("Слово длиннее 64 символов", ErrorText);
            return;
        }
        // An exact, case-sensitive match means nothing changed, so edit mode ends without writing
        // the file.
        if (string.Equals(value, original, StringComparison.Ordinal))
        {
            CancelEdit();
            return;
        }
        // The original is left out of the duplicate check, so a change in case only, such as
        // "jira" to "Jira", is allowed and replaces the word where it stands.
        if (_allWords.Any(word =>
            !string.Equals(word, original, StringComparison.OrdinalIgnoreCase)
            && string.Equals(word, value, StringComparison.OrdinalIgnoreCase)))
        {
            SetStatus("Такое слово уже есть в словаре", WarningText);
            return;
        }
        var index = _allWords.FindIndex(word => string.Equals(word, original, StringComparison.OrdinalIgnoreCase));
        // The original can be gone from the list if it was removed while being edited, so edit
        // mode ends and the list is reloaded.
        if (index < 0)
        {
            CancelEdit();
            ReloadWords();
            return;
        }
        _allWords[index] = value;
        if (!SaveWords())
        {
            // Edit mode stays on after a failed write, so the same change can be saved again.
            ReloadWords();
            return;
        }
        CancelEdit();
        RefreshList();
        // Selection is restored after RefreshList, because the filter may hide the new spelling.
        SelectWord(value);
        SetStatus("Изменено", MutedText);
    }

    private void BeginEdit()
    {
        if (_wordsListBox.SelectedItem is not string selected)
        {
            return;
        }
        // Set before the text is assigned, so the TextChanged handler finds edit mode and does not
        // flag the word as a duplicate of itself.
        _editOriginal = selected;
        _wordTextBox.Text = selected;
        _wordTextBox.SelectAll();
        _wordTextBox.Focus();
        _addButton.Text = "Сохранить";
        _hintLabel.Text = "Изменяем слово. Enter - сохранить, Esc - отмена.";
        _hintLabel.ForeColor = MutedText;
        UpdateButtons();
    }

    private void CancelEdit()
    {
        if (_editOriginal == null)
        {
            return;
        }
        _editOriginal = null;
        // Clearing the text runs the TextChanged handlers, which now see add mode; the hint is
        // then reset explicitly as well.
        _wordTextBox.Clear();
        _addButton.Text = "Добавить";
        _hintLabel.Text = DefaultHint;
        _hintLabel.ForeColor = MutedText;
        UpdateButtons();
    }

    private void RemoveSelected()
    {
        if (_wordsListBox.SelectedItem is not string selected)
        {
            return;
        }
        // Removes every case-insensitive match, not just the selected entry.
        _allWords.RemoveAll(existing => string.Equals(existing, selected, StringComparison.OrdinalIgnoreCase));
        if (!SaveWords())
        {
            ReloadWords();
            return;
        }
        // The remove button stays enabled during an edit, so deleting the word being edited also
        // ends edit mode.
        if (_editOriginal != null && string.Equals(_editOriginal, selected, StringComparison.OrdinalIgnoreCase))
        {
            CancelEdit();
        }
        RefreshList();
        SetStatus("Удалено", MutedText);
    }

    private bool SaveWords()
    {
        try
        {
            _userWords.Save(_allWords);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            SetStatus("Не удалось сохранить словарь: " + ex.Message, ErrorText);
            return false;
        }
    }

    private void UpdateCounter()
    {
        _counterLabel.Text = $"{_allWords.Count} из {UserWordsService.MaxWords}";
        // The counter is neutral below WarningThreshold, a warning from there up, and an error at
        // MaxWords or more.
        _counterLabel.ForeColor = _allWords.Count >= UserWordsService.MaxWords
            ? ErrorText
            : _allWords.Count >= WarningThreshold ? WarningText : MutedText;
    }

    private void UpdateButtons()
    {
        var selected = _wordsListBox.SelectedItem != null;
        var nonEmpty = _wordTextBox.Text.Trim().Length > 0;
        _addButton.Enabled = nonEmpty;
        // Edit is disabled while an edit is in progress, so _editOriginal is only ever set from
        // add mode.
        _editButton.Enabled = selected && _editOriginal == null;
        _removeButton.Enabled = selected;
    }

    private void SelectWord(string word)
    {
        for (var index = 0; index < _wordsListBox.Items.Count; index++)
        {
            // Selects the first case-insensitive match, which lines up with how duplicates are
            // detected elsewhere.
            if (_wordsListBox.Items[index] is string item && string.Equals(item, word, StringComparison.OrdinalIgnoreCase))
            {
                _wordsListBox.SelectedIndex = index;
                return;
            }
        }
    }

    private void OpenFile()
    {
        try
        {
            // Creates the file first so there is something to open even before any word has been
            // saved.
            _userWords.EnsureFileExists();
            Helpers.ShellOpener.Open(_userWords.FilePath);
        }
        catch (Exception ex)
        {
            SetStatus("Не удалось открыть файл: " + ex.Message, ErrorText);
        }
    }

    // Autoscale keeps a constant padding while the font and rows grow with DPI, so this
    // panel replaces the framed TextBox: the border hugs the content, and the inner
    // TextBox renders at the panel's left edge while staying the one that takes focus.
    private sealed class FieldPanel : Panel
    {
        private const int HorizontalPadding = 8;
        private readonly TextBox _textBox;

        public FieldPanel(TextBox textBox)
        {
            _textBox = textBox;
            BackColor = SystemColors.Window;
            BorderStyle = BorderStyle.FixedSingle;
            Cursor = Cursors.IBeam;
            Height = ControlHeight;
            Margin = Padding.Empty;
            Padding = new Padding(HorizontalPadding, 0, HorizontalPadding, 0);
            // The panel itself is skipped when tabbing, and the hosted text box is the tab stop.
            TabStop = false;
            textBox.BackColor = SystemColors.Window;
            textBox.BorderStyle = BorderStyle.None;
            textBox.ForeColor = SystemColors.WindowText;
            Controls.Add(textBox);
            // A click on the padding around the text box moves focus into it.
            Click += (_, _) => textBox.Focus();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            _textBox.Left = Padding.Left;
            // The width never drops below 1, even when the panel is narrower than its 16 pixels of
            // total horizontal padding.
            _textBox.Width = Math.Max(1, ClientSize.Width - Padding.Horizontal);
            // Centers the text box vertically. For example, a 20-pixel-high box in a 30-pixel
            // client area gets Top = 5, and a box taller than the client area is pinned to the
            // top.
            _textBox.Top = Math.Max(0, (ClientSize.Height - _textBox.Height) / 2);
        }
    }
}
