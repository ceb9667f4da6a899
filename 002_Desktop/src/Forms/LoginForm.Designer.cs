namespace Desktop.Forms;

partial class LoginForm
{
    private System.ComponentModel.IContainer components = null;
    private TableLayoutPanel rootLayout = null!;
    private Label titleLabel = null!;
    private Label bodyLabel = null!;
    private Label emailLabel = null!;
    private TextBox emailTextBox = null!;
    private Panel pinPanel = null!;
    private TableLayoutPanel pinLayout = null!;
    private Label pinLabel = null!;
    private TextBox pinTextBox = null!;
    private Label statusLabel = null!;
    private TableLayoutPanel buttonsLayout = null!;
    private Button primaryButton = null!;
    private Button cancelButton = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        rootLayout = new TableLayoutPanel();
        titleLabel = new Label();
        bodyLabel = new Label();
        emailLabel = new Label();
        emailTextBox = new TextBox();
        pinPanel = new Panel();
        pinLayout = new TableLayoutPanel();
        pinLabel = new Label();
        pinTextBox = new TextBox();
        statusLabel = new Label();
        buttonsLayout = new TableLayoutPanel();
        primaryButton = new Button();
        cancelButton = new Button();

        rootLayout.SuspendLayout();
        pinPanel.SuspendLayout();
        pinLayout.SuspendLayout();
        buttonsLayout.SuspendLayout();
        SuspendLayout();

        // rootLayout
        rootLayout.ColumnCount = 1;
        rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        rootLayout.Controls.Add(titleLabel, 0, 0);
        rootLayout.Controls.Add(bodyLabel, 0, 1);
        rootLayout.Controls.Add(emailLabel, 0, 2);
        rootLayout.Controls.Add(emailTextBox, 0, 3);
        rootLayout.Controls.Add(pinPanel, 0, 4);
        rootLayout.Controls.Add(statusLabel, 0, 5);
        rootLayout.Controls.Add(buttonsLayout, 0, 6);
        rootLayout.Dock = DockStyle.Fill;
        rootLayout.Name = "rootLayout";
        rootLayout.Padding = new Padding(24, 20, 24, 8);
        rootLayout.RowCount = 7;
        rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rootLayout.TabIndex = 0;

        // titleLabel
        titleLabel.AutoSize = true;
        titleLabel.Dock = DockStyle.Fill;
        titleLabel.Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold);
        titleLabel.Margin = new Padding(0, 0, 0, 12);
        titleLabel.Name = "titleLabel";
        titleLabel.TabIndex = 0;
        titleLabel.Text = "Войдите по email";

        // bodyLabel
        bodyLabel.AutoSize = true;
        bodyLabel.Dock = DockStyle.Fill;
        bodyLabel.Font = new Font("Segoe UI", 10F);
        bodyLabel.ForeColor = Color.FromArgb(107, 107, 107);
        bodyLabel.Margin = new Padding(0, 0, 0, 12);
        bodyLabel.MaximumSize = new Size(372, 0);
        bodyLabel.Name = "bodyLabel";
        bodyLabel.TabIndex = 1;
        bodyLabel.Text = "Вход нужен для диктовки. Мы отправим пин-код на ваш email.";

        // emailLabel
        emailLabel.AutoSize = true;
        emailLabel.Dock = DockStyle.Fill;
        emailLabel.Margin = new Padding(0, 0, 0, 4);
        emailLabel.Name = "emailLabel";
        emailLabel.TabIndex = 1;
        emailLabel.Text = "Email";

        // emailTextBox
        emailTextBox.Dock = DockStyle.Fill;
        emailTextBox.Margin = new Padding(0, 0, 0, 8);
        emailTextBox.Name = "emailTextBox";
        emailTextBox.TabIndex = 2;

        // pinPanel
        pinPanel.Controls.Add(pinLayout);
        pinPanel.Dock = DockStyle.Fill;
        pinPanel.Margin = Padding.Empty;
        pinPanel.Name = "pinPanel";
        pinPanel.TabIndex = 3;
        pinPanel.Visible = false;

        // pinLayout
        pinLayout.ColumnCount = 1;
        pinLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        pinLayout.Controls.Add(pinLabel, 0, 0);
        pinLayout.Controls.Add(pinTextBox, 0, 1);
        pinLayout.Dock = DockStyle.Fill;
        pinLayout.Margin = Padding.Empty;
        pinLayout.Name = "pinLayout";
        pinLayout.RowCount = 2;
        pinLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        pinLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        pinLayout.TabIndex = 0;

        // pinLabel
        pinLabel.AutoSize = true;
        pinLabel.Dock = DockStyle.Fill;
        pinLabel.Margin = new Padding(0, 0, 0, 4);
        pinLabel.Name = "pinLabel";
        pinLabel.TabIndex = 0;
        pinLabel.Text = "Пин-код из письма";

        // pinTextBox
        pinTextBox.Dock = DockStyle.Fill;
        pinTextBox.Margin = Padding.Empty;
        pinTextBox.MaxLength = 6;
        pinTextBox.Name = "pinTextBox";
        pinTextBox.TabIndex = 1;

        // statusLabel
        statusLabel.Dock = DockStyle.Fill;
        statusLabel.ForeColor = Color.FromArgb(100, 100, 100);
        statusLabel.Margin = new Padding(0, 6, 0, 8);
        statusLabel.Name = "statusLabel";
        statusLabel.Size = new Size(372, 40);
        statusLabel.TabIndex = 4;

        // buttonsLayout
        buttonsLayout.AutoSize = true;
        buttonsLayout.ColumnCount = 2;
        buttonsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        buttonsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        buttonsLayout.Controls.Add(primaryButton, 0, 0);
        buttonsLayout.Controls.Add(cancelButton, 1, 0);
        buttonsLayout.Dock = DockStyle.Fill;
        buttonsLayout.Margin = Padding.Empty;
        buttonsLayout.Name = "buttonsLayout";
        buttonsLayout.RowCount = 1;
        buttonsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        buttonsLayout.TabIndex = 5;

        // primaryButton
        primaryButton.Dock = DockStyle.Fill;
        primaryButton.Margin = new Padding(0, 0, 10, 0);
        primaryButton.Name = "primaryButton";
        primaryButton.Size = new Size(170, 32);
        primaryButton.TabIndex = 5;
        primaryButton.Text = "Получить код";
        primaryButton.Click += async (_, _) => await OnPrimaryClickAsync();

        // cancelButton
        cancelButton.DialogResult = DialogResult.Cancel;
        cancelButton.Dock = DockStyle.Fill;
        cancelButton.Margin = new Padding(10, 0, 0, 0);
        cancelButton.Name = "cancelButton";
        cancelButton.Size = new Size(170, 32);
        cancelButton.TabIndex = 6;
        cancelButton.Text = "Отмена";

        // form
        AcceptButton = primaryButton;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = cancelButton;
        ClientSize = new Size(420, 288);
        Controls.Add(rootLayout);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "LoginForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Вход в SayPlus";

        rootLayout.ResumeLayout(false);
        rootLayout.PerformLayout();
        pinPanel.ResumeLayout(false);
        pinLayout.ResumeLayout(false);
        pinLayout.PerformLayout();
        buttonsLayout.ResumeLayout(false);
        ResumeLayout(false);
    }
}
