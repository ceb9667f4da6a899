namespace Desktop.Forms;

/// <summary>
/// Окно «Диагностика»: живой журнал текущих диктовок со снимком машины в начале. Стоит рядом
/// с окном записи, чтобы журнал был виден во время диктовки, и не забирает фокус при показе.
/// </summary>
public sealed class DiagnosticsForm : Form
{
    private const int Gap = 12;

    private readonly TextBox _logBox;

    public DiagnosticsForm()
    {
        Text = "Диагностика";
        ClientSize = new Size(560, 420);
        MinimumSize = new Size(360, 240);
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = true;
        TopMost = true;

        _logBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            BackColor = Color.White,
            Font = new Font(FontFamily.GenericMonospace, 9f)
        };
        Controls.Add(_logBox);
    }

    protected override bool ShowWithoutActivation => true;

    /// <summary>Журнал целиком; вызывается из любого потока.</summary>
    public void SetLog(string text)
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetLog(text)));
            return;
        }

        _logBox.Text = text;
        _logBox.SelectionStart = _logBox.TextLength;
        _logBox.ScrollToCaret();
    }

    /// <summary>
    /// Справа от окна записи (слева, если справа нет места); без него — в правом нижнем углу
    /// экрана курсора.
    /// </summary>
    public void RepositionNextTo(Form? anchor)
    {
        if (IsDisposed)
        {
            return;
        }

        if (anchor is not { IsDisposed: false, Visible: true })
        {
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(area.Right - Width - Gap, area.Bottom - Height - Gap);
            return;
        }

        var workingArea = Screen.FromRectangle(anchor.Bounds).WorkingArea;
        var x = anchor.Right + Gap;
        if (x + Width > workingArea.Right)
        {
            x = Math.Max(workingArea.Left, anchor.Left - Width - Gap);
        }

        var y = Math.Max(workingArea.Top, Math.Min(anchor.Bottom - Height, workingArea.Bottom - Height));
        Location = new Point(x, y);
    }
}
