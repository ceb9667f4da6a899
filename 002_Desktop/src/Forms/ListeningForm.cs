/*
 * Shows a 260×48 overlay card for an active dictation whose middle area is either the audio level
 * bars, a spinner or a status text. SetListeningMode, SetThinkingMode and SetSetupRequiredMode
 * each reset the bars, show exactly one of the three through ShowOnly, and refresh the percent
 * label. The percent label depends on the mode, the setup flag and the remaining percent, and
 * UpdatePercent recomputes it whenever any of them changes. The close glyph appears only for
 * indicator sessions and raises FinishRequested.
 */
using Desktop.Controls;
using Desktop.Helpers;

namespace Desktop.Forms;

/// <summary>
/// Окно диктовки: пока идёт запись — полоски громкости, пока текст распознаётся — спиннер,
/// без модели — подсказка скачать её. Слева значок режима, справа остаток лимита ИИ и, в сессии
/// с индикатора, крестик «закончить».
/// </summary>
public sealed class ListeningForm : OverlayForm
{
    private const int CardRadius = 12;
    private const int FormHeight = 48;

    private readonly DictationModeBadgeControl _badge;
    private readonly AudioLevelControl _levels;
    private readonly ThinkingSpinnerControl _spinner;
    private readonly Label _statusLabel;
    private readonly Label _percentLabel;
    private readonly CloseGlyphButtonControl _closeButton;
    private readonly ToolTip _toolTip = new();
    /// <summary>
    /// Starts as Quick, matching the badge set in the constructor; Quick keeps the percent label
    /// hidden.
    /// </summary>
    private DictationModeId _mode = DictationModeId.Quick;
    /// <summary>
    /// Null means no value is known, which keeps the percent label hidden.
    /// </summary>
    private int? _remainingPercent;
    private bool _setupRequired;

    /// <summary>Нажат крестик: сессию с индикатора нужно закончить.</summary>
    public event EventHandler? FinishRequested;

    public ListeningForm()
        : base(CardRadius)
    {
        Text = "Диктовка";
        ClientSize = new Size(260, FormHeight);

        _badge = new DictationModeBadgeControl { Location = new Point(12, 13), Mode = _mode };
        _levels = new AudioLevelControl { Location = new Point(46, 4), Size = new Size(110, 40) };
        // Centred on the level bars: 89 + 24 / 2 = 101 = 46 + 110 / 2.
        _spinner = new ThinkingSpinnerControl { Location = new Point(89, 12), Size = new Size(24, 24), Visible = false };
        _statusLabel = new Label
        {
            Location = new Point(46, 0),
            Size = new Size(150, FormHeight),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = CardText,
            Visible = false
        };
        // Overlaps the right end of the status label (x 160–196), but both are never shown
        // together, because setup mode hides the percent.
        _percentLabel = new Label
        {
            Location = new Point(160, 0),
            Size = new Size(56, FormHeight),
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = CardMuted,
            Visible = false
        };
        _closeButton = new CloseGlyphButtonControl
        {
            Location = new Point(222, 8),
            Size = new Size(32, 32),
            Visible = false
        };
        _closeButton.Click += (_, _) => FinishRequested?.Invoke(this, EventArgs.Empty);
        _toolTip.SetToolTip(_closeButton, "Закончить диктовку");

        Controls.AddRange([_badge, _levels, _spinner, _statusLabel, _percentLabel, _closeButton]);
        FormClosed += (_, _) => _toolTip.Dispose();
    }

    public void SetBarLevels(float[] levels)
    {
        if (IsDisposed)
        {
            return;
        }

        // Level updates can arrive from another thread; BeginInvoke queues them onto the UI thread
        // without waiting and passes the same array along.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetBarLevels(levels)));
            return;
        }

        _levels.UpdateBarLevels(levels);
    }

    public void SetDictationMode(DictationModeId mode)
    {
        _mode = mode;
        _badge.Mode = mode;
        _toolTip.SetToolTip(_badge, "Режим: " + DictationModes.GetName(mode));
        // The percent label depends on the mode, so it is recomputed after each mode change.
        UpdatePercent();
    }

    /// <summary>В сессии с индикатора клавишу не держат, поэтому закончить её можно крестиком.</summary>
    public void SetIndicatorSession(bool indicatorSession)
    {
        _closeButton.Visible = indicatorSession;
    }

    public void SetListeningMode()
    {
        _setupRequired = false;
        // Every state switch clears the bars, so they start empty the next time they are shown.
        _levels.Reset();
        ShowOnly(_levels);
        UpdatePercent();
    }

    public void SetThinkingMode()
    {
        _setupRequired = false;
        _levels.Reset();
        ShowOnly(_spinner);
        UpdatePercent();
    }

    public void SetSetupRequiredMode()
    {
        _setupRequired = true;
        _levels.Reset();
        _statusLabel.Text = "Скачайте модель в Настройках";
        ShowOnly(_statusLabel);
        UpdatePercent();
    }

    /// <summary>Остаток лимита грамотных правок; нужен только режимам с сервером.</summary>
    public void SetRemainingPercent(int? percent)
    {
        _remainingPercent = percent;
        UpdatePercent();
    }

    public void ShowInactive()
    {
        OverlayPositionHelper.AboveTaskbarCenter(this, CardRadius);
        ShowNoActivate();
    }

    /// <summary>Над пилой индикатора, чтобы окно не закрывало её.</summary>
    public void ShowInactiveAbove(Form anchor)
    {
        OverlayPositionHelper.Above(this, anchor);
        ShowNoActivate();
    }

    public void HideInactive()
    {
        if (IsDisposed)
        {
            return;
        }

        // Clears the bars before hiding, as the state switches do.
        _levels.Reset();
        Hide();
    }

    private void ShowOnly(Control content)
    {
        _levels.Visible = content == _levels;
        _spinner.Visible = content == _spinner;
        _statusLabel.Visible = content == _statusLabel;
    }

    private void UpdatePercent()
    {
        // The label is shown only outside setup, in a mode other than Quick and with a known
        // value; for example, 42 gives "42%", while null hides it.
        var show = !_setupRequired && _mode != DictationModeId.Quick && _remainingPercent is not null;
        // When hidden, the old text and tooltip remain and are overwritten the next time the label
        // is shown.
        _percentLabel.Visible = show;
        if (show)
        {
            _percentLabel.Text = _remainingPercent + "%";
            _toolTip.SetToolTip(_percentLabel, "Осталось лимита ИИ: " + _remainingPercent + "%");
        }
    }
}
