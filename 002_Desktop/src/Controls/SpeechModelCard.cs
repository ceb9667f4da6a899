/*
 * A self-painted settings card for one speech model that switches among three layouts. The caller
 * drives it: SetState chooses which labels and buttons are visible, and SetProgress updates the
 * bar and detail text during a download. The buttons raise DownloadClicked, DeleteClicked and
 * CancelClicked, and the caller handles them. The layout is a four-row table holding name and
 * status, the description, the progress row and the right-aligned buttons. OnPaint draws a light
 * fill and a one-pixel border behind it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Desktop.Controls;

/// <summary>
/// Card modes. Any value other than Installed or Downloading gets the NotInstalled layout through
/// the default branch in ApplyState.
/// </summary>
public enum ModelCardState
{
    NotInstalled,
    Installed,
    Downloading,
}

/// <summary>
/// Одна локальная модель речи в панели настроек: карточка
/// с кнопками «Скачать»/«Удалить»/«Отмена» и полосой прогресса во время загрузки.
/// Состояние переключается вызывающим кодом через <see cref="SetState"/>.
/// </summary>
public sealed class SpeechModelCard : UserControl
{
    private readonly Label _nameLabel;
    private readonly Label _descriptionLabel;
    private readonly Label _statusLabel;
    private readonly Label _progressDetailsLabel;
    private readonly ProgressBar _progressBar;
    private readonly Button _downloadButton;
    private readonly Button _deleteButton;
    private readonly Button _cancelButton;
    private readonly TableLayoutPanel _progressRow;

    /// <summary>
    /// Starts as the default NotInstalled, which the constructor's ApplyState call renders.
    /// </summary>
    private ModelCardState _state;

    public event EventHandler? DownloadClicked;
    public event EventHandler? DeleteClicked;
    public event EventHandler? CancelClicked;

    public SpeechModelCard()
    {
        // Double buffering with user paint avoids flicker while OnPaint draws the background and
        // border itself.
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint,
            true);

        AutoScaleMode = AutoScaleMode.Inherit;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // With AutoSize and GrowAndShrink the size follows the content, and MinimumSize keeps it
        // at least 300 by 108.
        Size = new Size(372, 108);
        MinimumSize = new Size(300, 108);
        Padding = new Padding(12);
        // FillColor is static, so it is set before any instance constructor runs even though it is
        // declared last. Every label uses the same colour so it blends with the painted
        // background.
        BackColor = FillColor;

        _nameLabel = new Label
        {
            AutoSize = true,
            Text = "GigaAM v3 (Сбер)",
            Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
            BackColor = FillColor,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 8, 0),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        _statusLabel = new Label
        {
            AutoSize = true,
            Text = "Не установлено",
            Font = new Font("Segoe UI", 9F),
            ForeColor = SystemColors.GrayText,
            BackColor = FillColor,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            TextAlign = ContentAlignment.MiddleRight,
        };
        _descriptionLabel = new Label
        {
            AutoSize = true,
            Text = "Распознавание русской речи · ~225 МБ",
            Font = new Font("Segoe UI", 8.5F),
            ForeColor = SystemColors.GrayText,
            BackColor = FillColor,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 7, 0, 1),
        };

        _progressBar = new ProgressBar
        {
            Dock = DockStyle.Fill,
            Height = 14,
            Margin = new Padding(0, 6, 8, 6),
            Style = ProgressBarStyle.Continuous,
        };
        _progressDetailsLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 8F),
            ForeColor = SystemColors.GrayText,
            BackColor = FillColor,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        // Hidden until Downloading. The bar takes the remaining width and the details label sizes
        // to its text.
        _progressRow = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Visible = false,
        };
        _progressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _progressRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _progressRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _progressRow.Controls.Add(_progressBar, 0, 0);
        _progressRow.Controls.Add(_progressDetailsLabel, 1, 0);

        _downloadButton = new Button
        {
            Text = "Скачать",
            Size = new Size(88, 32),
            AutoSize = false,
            FlatStyle = FlatStyle.System,
            Margin = Padding.Empty,
            UseVisualStyleBackColor = true,
        };
        // Each button only re-raises its click as the card's own event, with the card as sender.
        _downloadButton.Click += (_, _) => DownloadClicked?.Invoke(this, EventArgs.Empty);

        _deleteButton = new Button
        {
            Text = "Удалить",
            Size = new Size(88, 32),
            AutoSize = false,
            FlatStyle = FlatStyle.System,
            Margin = Padding.Empty,
            UseVisualStyleBackColor = true,
        };
        _deleteButton.Click += (_, _) => DeleteClicked?.Invoke(this, EventArgs.Empty);

        _cancelButton = new Button
        {
            Text = "Отмена",
            Size = new Size(88, 32),
            AutoSize = false,
            FlatStyle = FlatStyle.System,
            Margin = Padding.Empty,
            UseVisualStyleBackColor = true,
            Visible = false,
        };
        _cancelButton.Click += (_, _) => CancelClicked?.Invoke(this, EventArgs.Empty);

        // RightToLeft flow places the first added control at the right edge, so cancel is
        // rightmost and download leftmost. Hidden buttons take no space, so whichever button is
        // visible sits at the right.
        var buttonRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            WrapContents = false,
        };
        buttonRow.Controls.Add(_cancelButton);
        buttonRow.Controls.Add(_deleteButton);
        buttonRow.Controls.Add(_downloadButton);

        // Four auto-sized rows. Status shares row 0 with the name, while the description, progress
        // row and buttons span both columns.
        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            RowCount = 4,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(_nameLabel, 0, 0);
        layout.Controls.Add(_statusLabel, 1, 0);
        layout.Controls.Add(_descriptionLabel, 0, 1);
        layout.SetColumnSpan(_descriptionLabel, 2);
        layout.Controls.Add(_progressRow, 0, 2);
        layout.SetColumnSpan(_progressRow, 2);
        layout.Controls.Add(buttonRow, 0, 3);
        layout.SetColumnSpan(buttonRow, 2);
        Controls.Add(layout);

        // Applies the initial NotInstalled layout so visibility matches _state before the card is
        // first shown.
        ApplyState();
    }

    /// <summary>
    /// The only way to change mode. It reapplies the layout even when the state is unchanged, and
    /// for NotInstalled that also resets the progress.
    /// </summary>
    public void SetState(ModelCardState state)
    {
        _state = state;
        ApplyState();
    }

    /// <summary>
    /// Percent is clamped to 0..100 so assigning ProgressBar.Value cannot go out of range; e.g. 130
    /// becomes 100 and -5 becomes 0. This does not change the state, so the bar only shows after
    /// SetState(Downloading).
    /// </summary>
    public void SetProgress(int percent, string details)
    {
        _progressBar.Value = Math.Clamp(percent, 0, 100);
        _progressDetailsLabel.Text = details;
    }

    /// <summary>
    /// DrawRectangle covers one pixel beyond its width and height, so Width - 1 and Height - 1 keep
    /// the border inside the client area.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        using var background = new SolidBrush(FillColor);
        e.Graphics.FillRectangle(background, ClientRectangle);

        using var pen = new Pen(BorderColor);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    /// <summary>
    /// Maps _state to status text, colour and visibility. Installed shows delete and a green
    /// status. Downloading swaps the description for the progress row and shows cancel. The default
    /// branch shows download and clears the progress, so a later download starts from zero.
    /// </summary>
    private void ApplyState()
    {
        switch (_state)
        {
            case ModelCardState.Installed:
                _statusLabel.Text = "Установлено";
                _statusLabel.ForeColor = Color.FromArgb(0x46, 0x82, 0x50);
                _statusLabel.Visible = true;
                _descriptionLabel.Visible = true;
                _progressRow.Visible = false;
                _downloadButton.Visible = false;
                _deleteButton.Visible = true;
                _cancelButton.Visible = false;
                break;

            case ModelCardState.Downloading:
                _statusLabel.Text = "Скачивание…";
                _statusLabel.ForeColor = SystemColors.GrayText;
                _statusLabel.Visible = true;
                _descriptionLabel.Visible = false;
                _progressRow.Visible = true;
                _downloadButton.Visible = false;
                _deleteButton.Visible = false;
                _cancelButton.Visible = true;
                break;

            default:
                _statusLabel.Text = "Не установлено";
                _statusLabel.ForeColor = SystemColors.GrayText;
                _statusLabel.Visible = true;
                _descriptionLabel.Visible = true;
                _progressRow.Visible = false;
                _progressBar.Value = 0;
                _progressDetailsLabel.Text = string.Empty;
                _downloadButton.Visible = true;
                _deleteButton.Visible = false;
                _cancelButton.Visible = false;
                break;
        }

        // Repaints so the custom background and border follow the new layout.
        Invalidate();
    }

    private static readonly Color FillColor = Color.FromArgb(248, 248, 248);
    private static readonly Color BorderColor = Color.FromArgb(210, 210, 210);
}
