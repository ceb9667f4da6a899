/*
 * Shows the final step: a two-column table of caption and value rows and a start-with-Windows
 * check box that is checked by default. The value labels start empty and are exposed for the
 * caller to fill in. Only the mode-switch row also keeps its caption label, so
 * SetModeSwitchVisible can hide both cells of that row.
 */
namespace Desktop.Forms.Onboarding;

/// <summary>Шаг 5: итог настройки и автозапуск вместе с Windows.</summary>
public sealed class CompleteStepControl : OnboardingStepControl
{
    private readonly Label _modeSwitchTitle;

    public CompleteStepControl()
        : base("Всё готово")
    {
        Column.Controls.Add(CreateText("Программа будет ждать в области уведомлений."));

        var summary = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 12)
        };
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        AccountValue = AddRow(summary, "Аккаунт");
        ModelValue = AddRow(summary, "Модель");
        ModeValue = AddRow(summary, "Режим");
        RecordShortcutValue = AddRow(summary, "Запись");
        // This row also keeps its caption label so that it can be hidden together with the value.
        ModeSwitchValue = AddRow(summary, "Смена режима", out _modeSwitchTitle);

        StartWithWindowsCheckBox = new CheckBox
        {
            Text = "Запускать вместе с Windows",
            AutoSize = true,
            Checked = true,
            Margin = Padding.Empty
        };
        Column.Controls.AddRange([summary, StartWithWindowsCheckBox]);
    }

    public Label AccountValue { get; }

    public Label ModelValue { get; }

    public Label ModeValue { get; }

    public Label RecordShortcutValue { get; }

    public Label ModeSwitchValue { get; }

    public CheckBox StartWithWindowsCheckBox { get; }

    public void SetModeSwitchVisible(bool visible)
    {
        _modeSwitchTitle.Visible = visible;
        // Both cells are hidden together, so no caption is left without a value.
        ModeSwitchValue.Visible = visible;
    }

    /// <summary>
    /// An overload for rows whose caption is never needed again; it discards it.
    /// </summary>
    private static Label AddRow(TableLayoutPanel table, string title) => AddRow(table, title, out _);

    private static Label AddRow(TableLayoutPanel table, string title, out Label titleLabel)
    {
        // The post-increment returns the current count as this row's index and grows the table, so
        // the five rows take indices 0 to 4.
        var row = table.RowCount++;
        // The value label is created without text and is filled in by the caller through the
        // returned reference.
        var value = new Label { AutoSize = true, Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 6) };
        titleLabel = new Label { Text = title, AutoSize = true, ForeColor = MutedText, Margin = new Padding(0, 0, 16, 6) };
        table.Controls.Add(titleLabel, 0, row);
        table.Controls.Add(value, 1, row);
        return value;
    }
}
