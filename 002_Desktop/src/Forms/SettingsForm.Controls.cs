/*
 * Builds the settings dialog's control tree: a two-column table of thirteen auto-sized rows
 * holding the speech-model card and its hint, the two hotkey pickers, the option checkboxes and a
 * footer with the version label and the Save and Cancel buttons. It also wires the card and button
 * events to handlers in the other part of this class.
 */
using Desktop.Controls;
using Desktop.Models;

namespace Desktop.Forms;

partial class SettingsForm
{
    private System.ComponentModel.IContainer? components = null;

    private TableLayoutPanel rootLayout = null!;
    private Label hotkeyTitleLabel = null!;
    private Label dictationShortcutLabel = null!;
    private ComboBox recordShortcutComboBox = null!;
    private Label modeSwitchShortcutLabel = null!;
    private ComboBox modeSwitchShortcutComboBox = null!;
    private Label speechTitleLabel = null!;
    private SpeechModelCard speechModelCard = null!;
    private CheckBox muteAudioWhileRecordingCheckBox = null!;
    private CheckBox showDictationIndicatorCheckBox = null!;
    private CheckBox useAppContextCheckBox = null!;
    private Label useAppContextHintLabel = null!;
    private CheckBox startWithWindowsCheckBox = null!;
    private Label speechModelHintLabel = null!;
    private Panel footerDivider = null!;
    private TableLayoutPanel footerLayout = null!;
    private FlowLayoutPanel buttonsFlow = null!;
    private Label versionLabel = null!;
    private Button cancelButton = null!;
    private Button saveButton = null!;

    private const string SpeechModelHintText =
        "Нужна для режима «Быстрый»: работает без интернета, данные не уходят на сервер. " +
        "Режим выбирается в меню трея или по горячей клавише переключения режима.";

    private const string UseContextHintText =
        "В режиме «Грамотный» учитываются заголовок окна, последние фразы и текст рядом с курсором. " +
        "Данные не сохраняются.";

    /// <summary>
    /// ToString returns Text so the combo box shows the display name, while Id carries the value
    /// that is read back on save.
    /// </summary>
    private sealed record ShortcutComboBoxItem(RecordShortcutId Id, string Text)
    {
        public override string ToString() => Text;
    }

    private sealed record ModeSwitchComboBoxItem(ModeSwitchShortcutId Id, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// Layout is suspended on the containers before their children are configured and resumed at
    /// the end, so the auto-sized table is measured once.
    /// </summary>
    private void InitializeComponent()
    {
        rootLayout = new TableLayoutPanel();
        speechTitleLabel = new Label();
        speechModelCard = new SpeechModelCard();
        hotkeyTitleLabel = new Label();
        dictationShortcutLabel = new Label();
        recordShortcutComboBox = new ComboBox();
        modeSwitchShortcutLabel = new Label();
        modeSwitchShortcutComboBox = new ComboBox();
        muteAudioWhileRecordingCheckBox = new CheckBox();
        showDictationIndicatorCheckBox = new CheckBox();
        useAppContextCheckBox = new CheckBox();
        useAppContextHintLabel = new Label();
        startWithWindowsCheckBox = new CheckBox();
        speechModelHintLabel = new Label();
        footerDivider = new Panel();
        footerLayout = new TableLayoutPanel();
        versionLabel = new Label();
        buttonsFlow = new FlowLayoutPanel();
        cancelButton = new Button();
        saveButton = new Button();
        rootLayout.SuspendLayout();
        footerLayout.SuspendLayout();
        buttonsFlow.SuspendLayout();
        SuspendLayout();

        // 
        // rootLayout
        // 
        rootLayout.AutoSize = true;
        rootLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        rootLayout.ColumnCount = 2;
        rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        rootLayout.Controls.Add(speechTitleLabel, 0, 0);
        rootLayout.SetColumnSpan(speechTitleLabel, 2);
        rootLayout.Controls.Add(speechModelCard, 0, 1);
        rootLayout.SetColumnSpan(speechModelCard, 2);
        rootLayout.Controls.Add(speechModelHintLabel, 0, 2);
        rootLayout.SetColumnSpan(speechModelHintLabel, 2);
        rootLayout.Controls.Add(hotkeyTitleLabel, 0, 3);
        rootLayout.SetColumnSpan(hotkeyTitleLabel, 2);
        rootLayout.Controls.Add(dictationShortcutLabel, 0, 4);
        rootLayout.Controls.Add(recordShortcutComboBox, 1, 4);
        rootLayout.Controls.Add(modeSwitchShortcutLabel, 0, 5);
        rootLayout.Controls.Add(modeSwitchShortcutComboBox, 1, 5);
        rootLayout.Controls.Add(muteAudioWhileRecordingCheckBox, 0, 6);
        rootLayout.SetColumnSpan(muteAudioWhileRecordingCheckBox, 2);
        rootLayout.Controls.Add(showDictationIndicatorCheckBox, 0, 7);
        rootLayout.SetColumnSpan(showDictationIndicatorCheckBox, 2);
        rootLayout.Controls.Add(useAppContextCheckBox, 0, 8);
        rootLayout.SetColumnSpan(useAppContextCheckBox, 2);
        rootLayout.Controls.Add(useAppContextHintLabel, 0, 9);
        rootLayout.SetColumnSpan(useAppContextHintLabel, 2);
        rootLayout.Controls.Add(startWithWindowsCheckBox, 0, 10);
        rootLayout.SetColumnSpan(startWithWindowsCheckBox, 2);
        rootLayout.Controls.Add(footerDivider, 0, 11);
        rootLayout.SetColumnSpan(footerDivider, 2);
        rootLayout.Controls.Add(footerLayout, 0, 12);
        rootLayout.SetColumnSpan(footerLayout, 2);
        rootLayout.Dock = DockStyle.Fill;
        rootLayout.Location = new Point(0, 0);
        rootLayout.Name = "rootLayout";
        rootLayout.Padding = new Padding(24);
        rootLayout.RowCount = 13;
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.RowStyles.Add(new RowStyle());
        rootLayout.Size = new Size(512, 360);
        rootLayout.TabIndex = 0;

        // 
        // speechTitleLabel
        // 
        speechTitleLabel.AutoSize = true;
        speechTitleLabel.Dock = DockStyle.Fill;
        speechTitleLabel.Font = new Font("Segoe UI Semibold", 9.75F, FontStyle.Bold);
        speechTitleLabel.Margin = new Padding(0, 0, 0, 8);
        speechTitleLabel.Name = "speechTitleLabel";
        speechTitleLabel.TabIndex = 0;
        speechTitleLabel.Text = "Распознавание речи";

        // 
        // speechModelCard
        // 
        speechModelCard.BackColor = Color.FromArgb(248, 248, 248);
        speechModelCard.Dock = DockStyle.Fill;
        speechModelCard.Margin = new Padding(0, 0, 0, 6);
        speechModelCard.MinimumSize = new Size(300, 108);
        speechModelCard.Name = "speechModelCard";
        speechModelCard.Padding = new Padding(12);
        speechModelCard.Size = new Size(464, 108);
        speechModelCard.TabIndex = 1;
        speechModelCard.DownloadClicked += DownloadButton_Click;
        speechModelCard.DeleteClicked += DeleteButton_Click;
        speechModelCard.CancelClicked += CancelDownloadButton_Click;

        // 
        // speechModelHintLabel
        // 
        speechModelHintLabel.AutoSize = true;
        speechModelHintLabel.Dock = DockStyle.Fill;
        speechModelHintLabel.Font = new Font("Segoe UI", 8.25F);
        speechModelHintLabel.ForeColor = MutedText;
        speechModelHintLabel.Margin = new Padding(0, 0, 0, 16);
        speechModelHintLabel.MaximumSize = new Size(464, 0);
        speechModelHintLabel.Name = "speechModelHintLabel";
        speechModelHintLabel.TabIndex = 2;
        speechModelHintLabel.Text = SpeechModelHintText;

        // 
        // hotkeyTitleLabel
        // 
        hotkeyTitleLabel.AutoSize = true;
        hotkeyTitleLabel.Dock = DockStyle.Fill;
        hotkeyTitleLabel.Font = new Font("Segoe UI Semibold", 9.75F, FontStyle.Bold);
        hotkeyTitleLabel.Margin = new Padding(0, 0, 0, 8);
        hotkeyTitleLabel.Name = "hotkeyTitleLabel";
        hotkeyTitleLabel.TabIndex = 8;
        hotkeyTitleLabel.Text = "Горячие клавиши";

        // 
        // dictationShortcutLabel
        // 
        dictationShortcutLabel.Anchor = AnchorStyles.Left;
        dictationShortcutLabel.AutoSize = true;
        dictationShortcutLabel.ForeColor = MutedText;
        dictationShortcutLabel.Margin = new Padding(0, 0, 12, 12);
        dictationShortcutLabel.Name = "dictationShortcutLabel";
        dictationShortcutLabel.TabIndex = 10;
        dictationShortcutLabel.Text = "Диктовка";

        // 
        // recordShortcutComboBox
        // 
        recordShortcutComboBox.Dock = DockStyle.Fill;
        recordShortcutComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        recordShortcutComboBox.FormattingEnabled = true;
        recordShortcutComboBox.Margin = new Padding(0, 0, 0, 12);
        recordShortcutComboBox.Name = "recordShortcutComboBox";
        recordShortcutComboBox.TabIndex = 2;

        // 
        // modeSwitchShortcutLabel
        // 
        modeSwitchShortcutLabel.Anchor = AnchorStyles.Left;
        modeSwitchShortcutLabel.AutoSize = true;
        modeSwitchShortcutLabel.ForeColor = MutedText;
        modeSwitchShortcutLabel.Margin = new Padding(0, 0, 12, 24);
        modeSwitchShortcutLabel.Name = "modeSwitchShortcutLabel";
        modeSwitchShortcutLabel.TabIndex = 12;
        modeSwitchShortcutLabel.Text = "Переключение режима";

        // 
        // modeSwitchShortcutComboBox
        // 
        modeSwitchShortcutComboBox.Dock = DockStyle.Fill;
        modeSwitchShortcutComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        modeSwitchShortcutComboBox.FormattingEnabled = true;
        modeSwitchShortcutComboBox.Margin = new Padding(0, 0, 0, 24);
        modeSwitchShortcutComboBox.Name = "modeSwitchShortcutComboBox";
        modeSwitchShortcutComboBox.TabIndex = 3;

        // 
        // muteAudioWhileRecordingCheckBox
        // 
        muteAudioWhileRecordingCheckBox.AutoSize = true;
        muteAudioWhileRecordingCheckBox.Dock = DockStyle.Fill;
        muteAudioWhileRecordingCheckBox.Margin = new Padding(0, 0, 0, 8);
        muteAudioWhileRecordingCheckBox.Name = "muteAudioWhileRecordingCheckBox";
        muteAudioWhileRecordingCheckBox.TabIndex = 6;
        muteAudioWhileRecordingCheckBox.Text = "Отключать звук во время записи";
        muteAudioWhileRecordingCheckBox.UseVisualStyleBackColor = true;

        // 
        // showDictationIndicatorCheckBox
        // 
        showDictationIndicatorCheckBox.AutoSize = true;
        showDictationIndicatorCheckBox.Dock = DockStyle.Fill;
        showDictationIndicatorCheckBox.Margin = new Padding(0, 0, 0, 8);
        showDictationIndicatorCheckBox.Name = "showDictationIndicatorCheckBox";
        showDictationIndicatorCheckBox.TabIndex = 7;
        showDictationIndicatorCheckBox.Text = "Показывать панель диктовки";
        showDictationIndicatorCheckBox.UseVisualStyleBackColor = true;

        // 
        // useAppContextCheckBox
        // 
        useAppContextCheckBox.AutoSize = true;
        useAppContextCheckBox.Dock = DockStyle.Fill;
        useAppContextCheckBox.Margin = new Padding(0, 0, 0, 4);
        useAppContextCheckBox.Name = "useAppContextCheckBox";
        useAppContextCheckBox.TabIndex = 9;
        useAppContextCheckBox.Text = "Учитывать контекст приложения";
        useAppContextCheckBox.UseVisualStyleBackColor = true;

        // 
        // useAppContextHintLabel
        // 
        useAppContextHintLabel.AutoSize = true;
        useAppContextHintLabel.Dock = DockStyle.Fill;
        useAppContextHintLabel.Font = new Font("Segoe UI", 8.25F);
        useAppContextHintLabel.ForeColor = MutedText;
        useAppContextHintLabel.Margin = new Padding(22, 0, 0, 16);
        useAppContextHintLabel.MaximumSize = new Size(442, 0);
        useAppContextHintLabel.Name = "useAppContextHintLabel";
        useAppContextHintLabel.TabIndex = 10;
        useAppContextHintLabel.Text = UseContextHintText;

        // 
        // startWithWindowsCheckBox
        // 
        startWithWindowsCheckBox.AutoSize = true;
        startWithWindowsCheckBox.Dock = DockStyle.Fill;
        startWithWindowsCheckBox.Margin = new Padding(0, 0, 0, 16);
        startWithWindowsCheckBox.Name = "startWithWindowsCheckBox";
        startWithWindowsCheckBox.TabIndex = 8;
        startWithWindowsCheckBox.Text = "Запускать вместе с Windows";
        startWithWindowsCheckBox.UseVisualStyleBackColor = true;

        // 
        // footerDivider
        // 
        footerDivider.BackColor = DividerColor;
        footerDivider.Dock = DockStyle.Fill;
        footerDivider.Margin = new Padding(0, 0, 0, 12);
        footerDivider.MaximumSize = new Size(0, 1);
        footerDivider.Name = "footerDivider";
        footerDivider.Size = new Size(372, 1);
        footerDivider.TabIndex = 8;

        // 
        // footerLayout
        // 
        footerLayout.AutoSize = true;
        footerLayout.ColumnCount = 2;
        footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        footerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footerLayout.Controls.Add(versionLabel, 0, 0);
        footerLayout.Controls.Add(buttonsFlow, 1, 0);
        footerLayout.Dock = DockStyle.Fill;
        footerLayout.Margin = Padding.Empty;
        footerLayout.Name = "footerLayout";
        footerLayout.RowCount = 1;
        footerLayout.RowStyles.Add(new RowStyle());
        footerLayout.TabIndex = 9;

        // 
        // versionLabel
        // 
        versionLabel.Anchor = AnchorStyles.Left;
        versionLabel.AutoSize = true;
        versionLabel.Font = new Font("Segoe UI", 9F);
        versionLabel.ForeColor = MutedText;
        versionLabel.Margin = Padding.Empty;
        versionLabel.Name = "versionLabel";
        versionLabel.TabIndex = 9;
        versionLabel.Text = "Версия 1.0";

        // 
        // buttonsFlow
        // 
        buttonsFlow.Anchor = AnchorStyles.Right;
        buttonsFlow.AutoSize = true;
        buttonsFlow.Controls.Add(saveButton);
        buttonsFlow.Controls.Add(cancelButton);
        buttonsFlow.FlowDirection = FlowDirection.LeftToRight;
        buttonsFlow.Margin = Padding.Empty;
        buttonsFlow.Name = "buttonsFlow";
        buttonsFlow.TabIndex = 10;
        buttonsFlow.WrapContents = false;

        // 
        // saveButton
        // 
        saveButton.FlatStyle = FlatStyle.System;
        saveButton.Margin = new Padding(0, 0, 8, 0);
        saveButton.Name = "saveButton";
        saveButton.Size = new Size(88, 32);
        saveButton.TabIndex = 8;
        saveButton.Text = "Сохранить";
        saveButton.UseVisualStyleBackColor = true;
        saveButton.Click += SaveButton_Click;

        // 
        // cancelButton
        // 
        cancelButton.FlatStyle = FlatStyle.System;
        cancelButton.Margin = Padding.Empty;
        cancelButton.Name = "cancelButton";
        cancelButton.Size = new Size(88, 32);
        cancelButton.TabIndex = 9;
        cancelButton.Text = "Отмена";
        cancelButton.UseVisualStyleBackColor = true;
        cancelButton.Click += CancelButton_Click;

        // 
        // SettingsForm
        // 
        AcceptButton = saveButton;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        CancelButton = cancelButton;
        ClientSize = new Size(512, 360);
        MinimumSize = new Size(512, 0);
        Controls.Add(rootLayout);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "SettingsForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Настройки";
        Shown += SettingsForm_Shown;
        rootLayout.ResumeLayout(false);
        rootLayout.PerformLayout();
        footerLayout.ResumeLayout(false);
        footerLayout.PerformLayout();
        buttonsFlow.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
