namespace Desktop.Forms;

partial class AccountForm
{
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.TableLayoutPanel rootLayout;
    private System.Windows.Forms.Label loggedOutLabel;
    private System.Windows.Forms.Label emailTitleLabel;
    private System.Windows.Forms.Label emailValueLabel;
    private System.Windows.Forms.Label planTitleLabel;
    private System.Windows.Forms.Label planValueLabel;
    private System.Windows.Forms.Label expiresTitleLabel;
    private System.Windows.Forms.Label expiresValueLabel;
    private System.Windows.Forms.Label smartEditTitleLabel;
    private System.Windows.Forms.Label smartEditValueLabel;
    private System.Windows.Forms.Label audioTitleLabel;
    private System.Windows.Forms.Label audioValueLabel;
    private System.Windows.Forms.TableLayoutPanel buttonsLayout;
    private System.Windows.Forms.Button changePlanButton;
    private System.Windows.Forms.Button signInOutButton;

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
        rootLayout = new System.Windows.Forms.TableLayoutPanel();
        loggedOutLabel = new System.Windows.Forms.Label();
        emailTitleLabel = new System.Windows.Forms.Label();
        emailValueLabel = new System.Windows.Forms.Label();
        planTitleLabel = new System.Windows.Forms.Label();
        planValueLabel = new System.Windows.Forms.Label();
        expiresTitleLabel = new System.Windows.Forms.Label();
        expiresValueLabel = new System.Windows.Forms.Label();
        smartEditTitleLabel = new System.Windows.Forms.Label();
        smartEditValueLabel = new System.Windows.Forms.Label();
        audioTitleLabel = new System.Windows.Forms.Label();
        audioValueLabel = new System.Windows.Forms.Label();
        buttonsLayout = new System.Windows.Forms.TableLayoutPanel();
        changePlanButton = new System.Windows.Forms.Button();
        signInOutButton = new System.Windows.Forms.Button();
        rootLayout.SuspendLayout();
        buttonsLayout.SuspendLayout();
        SuspendLayout();
        // 
        // rootLayout
        // 
        rootLayout.AutoSize = true;
        rootLayout.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        rootLayout.ColumnCount = 2;
        rootLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        rootLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        rootLayout.Controls.Add(loggedOutLabel, 0, 0);
        rootLayout.Controls.Add(emailTitleLabel, 0, 1);
        rootLayout.Controls.Add(emailValueLabel, 1, 1);
        rootLayout.Controls.Add(planTitleLabel, 0, 2);
        rootLayout.Controls.Add(planValueLabel, 1, 2);
        rootLayout.Controls.Add(expiresTitleLabel, 0, 3);
        rootLayout.Controls.Add(expiresValueLabel, 1, 3);
        rootLayout.Controls.Add(smartEditTitleLabel, 0, 4);
        rootLayout.Controls.Add(smartEditValueLabel, 1, 4);
        rootLayout.Controls.Add(audioTitleLabel, 0, 5);
        rootLayout.Controls.Add(audioValueLabel, 1, 5);
        rootLayout.Controls.Add(buttonsLayout, 0, 6);
        rootLayout.Dock = System.Windows.Forms.DockStyle.Fill;
        rootLayout.Name = "rootLayout";
        rootLayout.Padding = new System.Windows.Forms.Padding(24);
        // The form's least width, kept by the layout too: Mono gives column-spanning rows no width.
        rootLayout.MinimumSize = new System.Drawing.Size(404, 0);
        rootLayout.RowCount = 7;
        rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        rootLayout.TabIndex = 0;
        // 
        // loggedOutLabel
        // 
        loggedOutLabel.AutoSize = true;
        loggedOutLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        loggedOutLabel.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
        loggedOutLabel.Name = "loggedOutLabel";
        loggedOutLabel.TabIndex = 0;
        loggedOutLabel.Text = "Не выполнен вход";
        rootLayout.SetColumnSpan(loggedOutLabel, 2);
        // 
        // emailTitleLabel
        // 
        emailTitleLabel.AutoSize = true;
        emailTitleLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        emailTitleLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        emailTitleLabel.Margin = new System.Windows.Forms.Padding(0, 0, 12, 8);
        emailTitleLabel.Name = "emailTitleLabel";
        emailTitleLabel.TabIndex = 1;
        emailTitleLabel.Text = "Email";
        emailTitleLabel.Visible = false;
        // 
        // emailValueLabel
        // 
        emailValueLabel.AutoEllipsis = true;
        emailValueLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        emailValueLabel.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
        emailValueLabel.Name = "emailValueLabel";
        emailValueLabel.TabIndex = 2;
        emailValueLabel.Text = "…";
        emailValueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        emailValueLabel.Visible = false;
        // 
        // planTitleLabel
        // 
        planTitleLabel.AutoSize = true;
        planTitleLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        planTitleLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        planTitleLabel.Margin = new System.Windows.Forms.Padding(0, 0, 12, 8);
        planTitleLabel.Name = "planTitleLabel";
        planTitleLabel.TabIndex = 3;
        planTitleLabel.Text = "Тариф";
        planTitleLabel.Visible = false;
        // 
        // planValueLabel
        // 
        planValueLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        planValueLabel.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
        planValueLabel.Name = "planValueLabel";
        planValueLabel.TabIndex = 4;
        planValueLabel.Text = "…";
        planValueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        planValueLabel.Visible = false;
        // 
        // expiresTitleLabel
        // 
        expiresTitleLabel.AutoSize = true;
        expiresTitleLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        expiresTitleLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        expiresTitleLabel.Margin = new System.Windows.Forms.Padding(0, 0, 12, 8);
        expiresTitleLabel.Name = "expiresTitleLabel";
        expiresTitleLabel.TabIndex = 5;
        expiresTitleLabel.Text = "Подписка до";
        expiresTitleLabel.Visible = false;
        // 
        // expiresValueLabel
        // 
        expiresValueLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        expiresValueLabel.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
        expiresValueLabel.Name = "expiresValueLabel";
        expiresValueLabel.TabIndex = 6;
        expiresValueLabel.Text = "…";
        expiresValueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        expiresValueLabel.Visible = false;
        // 
        // smartEditTitleLabel
        // 
        smartEditTitleLabel.AutoSize = true;
        smartEditTitleLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        smartEditTitleLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        smartEditTitleLabel.Margin = new System.Windows.Forms.Padding(0, 0, 12, 8);
        smartEditTitleLabel.Name = "smartEditTitleLabel";
        smartEditTitleLabel.TabIndex = 7;
        smartEditTitleLabel.Text = "Грамотных правок";
        smartEditTitleLabel.Visible = false;
        // 
        // smartEditValueLabel
        // 
        smartEditValueLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        smartEditValueLabel.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
        smartEditValueLabel.Name = "smartEditValueLabel";
        smartEditValueLabel.TabIndex = 8;
        smartEditValueLabel.Text = "…";
        smartEditValueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        smartEditValueLabel.Visible = false;
        // 
        // audioTitleLabel
        // 
        audioTitleLabel.AutoSize = true;
        audioTitleLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        audioTitleLabel.ForeColor = System.Drawing.SystemColors.GrayText;
        audioTitleLabel.Margin = new System.Windows.Forms.Padding(0, 0, 12, 8);
        audioTitleLabel.Name = "audioTitleLabel";
        audioTitleLabel.TabIndex = 9;
        audioTitleLabel.Text = "Минут распознавания";
        audioTitleLabel.Visible = false;
        // 
        // audioValueLabel
        // 
        audioValueLabel.Dock = System.Windows.Forms.DockStyle.Fill;
        audioValueLabel.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
        audioValueLabel.Name = "audioValueLabel";
        audioValueLabel.TabIndex = 10;
        audioValueLabel.Text = "…";
        audioValueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        audioValueLabel.Visible = false;
        // 
        // buttonsLayout
        // 
        buttonsLayout.AutoSize = true;
        buttonsLayout.ColumnCount = 2;
        buttonsLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        buttonsLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        buttonsLayout.Controls.Add(changePlanButton, 0, 0);
        buttonsLayout.Controls.Add(signInOutButton, 1, 0);
        buttonsLayout.Dock = System.Windows.Forms.DockStyle.Fill;
        buttonsLayout.Margin = new System.Windows.Forms.Padding(0, 16, 0, 0);
        buttonsLayout.Name = "buttonsLayout";
        buttonsLayout.RowCount = 1;
        buttonsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        buttonsLayout.TabIndex = 11;
        rootLayout.SetColumnSpan(buttonsLayout, 2);
        // 
        // changePlanButton
        // 
        changePlanButton.Anchor = System.Windows.Forms.AnchorStyles.Left;
        changePlanButton.AutoSize = true;
        changePlanButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
        changePlanButton.Margin = System.Windows.Forms.Padding.Empty;
        changePlanButton.MinimumSize = new System.Drawing.Size(0, 32);
        changePlanButton.Name = "changePlanButton";
        changePlanButton.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
        changePlanButton.TabIndex = 0;
        changePlanButton.Text = "Сменить тариф";
        changePlanButton.UseVisualStyleBackColor = true;
        changePlanButton.Visible = false;
        changePlanButton.Click += (_, _) => _openPaywall();
        // 
        // signInOutButton
        // 
        signInOutButton.Anchor = System.Windows.Forms.AnchorStyles.Right;
        signInOutButton.AutoSize = true;
        signInOutButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
        signInOutButton.Margin = System.Windows.Forms.Padding.Empty;
        signInOutButton.MinimumSize = new System.Drawing.Size(0, 32);
        signInOutButton.Name = "signInOutButton";
        signInOutButton.Padding = new System.Windows.Forms.Padding(12, 0, 12, 0);
        signInOutButton.TabIndex = 1;
        signInOutButton.Text = "Войти";
        signInOutButton.UseVisualStyleBackColor = true;
        signInOutButton.Click += SignInOutButton_Click;
        // 
        // AccountForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        ClientSize = new System.Drawing.Size(420, 220);
        Controls.Add(rootLayout);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(420, 0);
        Name = "AccountForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Аккаунт";
        rootLayout.ResumeLayout(false);
        rootLayout.PerformLayout();
        buttonsLayout.ResumeLayout(false);
        buttonsLayout.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
