using Desktop.Forms;
using Desktop.Helpers;
using Desktop.Models;

namespace Desktop.Services;

/// <summary>
/// Плавающий индикатор записи внизу экрана (#3634): маленькая вспышка микрофона и
/// тонкая зелёная полоска, растущая вверх пропорционально громкости голоса.
///
/// Сервис владеет двумя формами: <see cref="DictationIndicatorForm"/> (пила) и
/// <see cref="DictationIndicatorPanelForm"/> (панель с эквалайзером, кнопками режимов
/// и заметкой). Наведение на пилу плавно разворачивает панель над ней, уведение курсора
/// прячет — как у меню в Wispr Flow. Пока онбординг показан или сессия занята, всё прячется.
///
/// Форму создаём на UI-потоке при первом Apply и переиспользуем: пересоздание формы
/// на каждой диктовке давало ощутимый лаг показа.
/// </summary>
public sealed class DictationIndicatorService : IDisposable
{
    /// <summary>
    /// Hover delay before expanding (80 ms), grace period before collapsing (280 ms) and pointer
    /// polling (250 ms); polling also catches cursor moves that produce no enter or leave event.
    /// </summary>
    private readonly System.Windows.Forms.Timer _showTimer = new() { Interval = 80 };
    private readonly System.Windows.Forms.Timer _hideTimer = new() { Interval = 280 };
    private readonly System.Windows.Forms.Timer _trackTimer = new() { Interval = 250 };

    private DictationIndicatorForm? _pill;
    private DictationIndicatorPanelForm? _panel;
    private RecordShortcutId _shortcut;
    private DictationModeId _mode;
    private IReadOnlyList<DictationModeId> _visibleModes = Array.Empty<DictationModeId>();
    /// <summary>
    /// Set by a click on the pill or the mic; it keeps the panel from reopening until the pointer
    /// leaves the indicator once.
    /// </summary>
    private bool _dismissedUntilLeave;
    /// <summary>
    /// True only between an Apply that shows the indicator and the next HideAll; delayed callbacks
    /// check it so they do not bring back a hidden pill.
    /// </summary>
    private bool _wantedVisible;
    private bool _disposed;

    /// <summary>Пользователь кликнул кнопку режима в панели.</summary>
    public event EventHandler<DictationModeId>? ModeChosen;

    /// <summary>Пользователь нажал шестерёнку на панели заметки.</summary>
    public event EventHandler? OpenDictionaryRequested;

    /// <summary>Пользователь нажал микрофон на плавающей панели — старт/стоп записи (#3644).</summary>
    public event EventHandler? MicClicked;

    public DictationIndicatorService()
    {
        _showTimer.Tick += (_, _) =>
        {
            _showTimer.Stop();
            if (!_dismissedUntilLeave)
            {
                ShowPanel();
            }
        };

        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            if (IsCursorOverIndicator())
            {
                return;
            }

            HidePanel();
        };

        _trackTimer.Tick += (_, _) => TrackPointer();
    }

    /// <summary>Панель развёрнута над пилой.</summary>
    public bool IsExpanded => _panel is { IsDisposed: false } && _panel.IsShown;

    /// <summary>
    /// Видимая пила или null. Используется координатором: фоллбэк-попап прижимается
    /// над этой формой — так он не перекрывает индикатор (#3632).
    /// </summary>
    public Form? VisiblePill => _pill is { IsDisposed: false, Visible: true } ? _pill : null;

    /// <summary>
    /// Готовит пилу к показу в оверлей-стеке (#3632): диктовка в приложении без
    /// собственного окна уже идёт, а индикатор ждёт fallback-попапа в том же оверлее.
    /// Возвращает форму, если её можно найти (попап прижмётся над ней), иначе null —
    /// тогда попап встанет рядом с курсором, считая и его место.
    /// </summary>
    public Form? PreparePillAnchorForOverlay()
    {
        // The pill is shown only if Apply already wanted it visible, so preparing an anchor never
        // overrides a hide caused by onboarding or a busy session.
        if (_disposed || !_wantedVisible || _pill is not { IsDisposed: false })
        {
            return null;
        }

        _pill.ShowIdle();
        return VisiblePill;
    }

    public void Apply(
        bool visible,
        bool sessionBusy,
        bool onboardingOpen,
        RecordShortcutId shortcut,
        DictationModeId mode,
        IReadOnlyList<DictationModeId> visibleModes)
    {
        if (_disposed)
        {
            return;
        }

        _shortcut = shortcut;
        _mode = mode;
        _visibleModes = visibleModes;

        // Any one of these hides everything and clears the dismiss and visibility state; the
        // settings above are still stored, so the next show uses them.
        if (!visible || sessionBusy || onboardingOpen)
        {
            HideAll();
            return;
        }

        _wantedVisible = true;
        var pill = EnsurePill();
        // The panel is created in advance but stays hidden until hover, so the first expand does
        // not have to build the form.
        EnsurePanel();

        pill.ShowIdle();
        _trackTimer.Start();

        if (IsExpanded)
        {
            // Обновляем панель на месте (смена режима или заметки) без переразворота.
            _panel!.Update(shortcut, mode, visibleModes);
            // The panel is shown above the pill again so that a size change after Update keeps it
            // aligned with the pill.
            _panel.ShowAbove(pill, shortcut, mode, visibleModes);
        }
    }

    public void Reposition()
    {
        if (_pill is { IsDisposed: false, Visible: true })
        {
            _pill.Reposition();
            if (IsExpanded)
            {
                _panel!.ShowAbove(_pill, _shortcut, _mode, _visibleModes);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so that timer ticks or BeginInvoke callbacks still queued become no-ops.
        _disposed = true;
        _showTimer.Stop();
        _hideTimer.Stop();
        _trackTimer.Stop();
        _showTimer.Dispose();
        _hideTimer.Dispose();
        _trackTimer.Dispose();

        // Hide before unsubscribing and disposing, so no pointer event arrives midway and restarts
        // the timers.
        HideAll();
        if (_panel is { IsDisposed: false })
        {
            _panel.ModeChosen -= OnModeChosen;
            _panel.OpenDictionaryRequested -= OnOpenDictionaryRequested;
            _panel.MicClicked -= OnMicClicked;
            _panel.PointerInsideChanged -= OnPointerInsideChanged;
        }

        if (_pill is { IsDisposed: false })
        {
            _pill.PointerInsideChanged -= OnPointerInsideChanged;
            _pill.Clicked -= OnPillClicked;
        }

        DisposeForm(ref _panel);
        DisposeForm(ref _pill);
    }

    private DictationIndicatorForm EnsurePill()
    {
        if (_pill is { IsDisposed: false })
        {
            return _pill;
        }

        _pill = new DictationIndicatorForm();
        _pill.PointerInsideChanged += OnPointerInsideChanged;
        _pill.Clicked += OnPillClicked;
        return _pill;
    }

    private DictationIndicatorPanelForm EnsurePanel()
    {
        if (_panel is { IsDisposed: false })
        {
            return _panel;
        }

        _panel = new DictationIndicatorPanelForm();
        _panel.ModeChosen += OnModeChosen;
        _panel.OpenDictionaryRequested += OnOpenDictionaryRequested;
        _panel.MicClicked += OnMicClicked;
        _panel.PointerInsideChanged += OnPointerInsideChanged;
        return _panel;
    }

    private void OnPillClicked(object? sender, EventArgs e)
    {
        _showTimer.Stop();
        _hideTimer.Stop();

        // Клик по пиле при развёрнутой панели скрывает её до ухода курсора.
        if (!IsExpanded)
        {
            return;
        }

        _dismissedUntilLeave = true;
        HidePanel();
    }

    private void OnPointerInsideChanged(object? sender, bool inside)
    {
        TrackPointer();
    }

    private void TrackPointer()
    {
        // Polling can outlive a hide; without the wanted flag it would bring the pill back on
        // every tick.
        if (_disposed || !_wantedVisible || _pill is not { IsDisposed: false } pill)
        {
            return;
        }

        if (!pill.Visible)
        {
            pill.ShowIdle();
        }

        FollowCursorScreen();

        if (IsCursorOverIndicator())
        {
            _hideTimer.Stop();
            if (_dismissedUntilLeave || IsExpanded)
            {
                return;
            }

            // Разворачиваем панель с задержкой, чтобы пролётное наведение не мигало.
            if (!_showTimer.Enabled)
            {
                _showTimer.Start();
            }

            return;
        }

        // The pointer has left both forms and the gap between them, so the dismissal ends and the
        // next hover may expand again.
        _dismissedUntilLeave = false;
        _showTimer.Stop();
        // The hide timer is not restarted if it is already running, so repeated ticks do not keep
        // pushing the collapse back.
        if (IsExpanded && !_hideTimer.Enabled)
        {
            _hideTimer.Start();
        }
    }

    /// <summary>
    /// #3644: если курсор ушёл на другой монитор, пила (и развёрнутая панель)
    /// переезжают вслед за ним, а не остаются на прежнем экране.
    /// </summary>
    private void FollowCursorScreen()
    {
        var cursor = OverlayPositionHelper.GetCursorScreen();
        // Moves only when the cursor is on a different screen than the pill; on the same screen
        // the pill stays where it is.
        if (OverlayPositionHelper.IsOnScreen(_pill, cursor))
        {
            return;
        }

        _pill!.Reposition();
        if (IsExpanded)
        {
            _panel!.ShowAbove(_pill, _shortcut, _mode, _visibleModes);
        }
    }

    private void ShowPanel()
    {
        // The timer can fire after a hide or a dismissal, so the state is checked again when it
        // ticks.
        if (_disposed || _dismissedUntilLeave || _pill is not { Visible: true, IsDisposed: false })
        {
            return;
        }

        FollowCursorScreen();
        EnsurePanel().ShowAbove(_pill, _shortcut, _mode, _visibleModes);
    }

    private void HidePanel()
    {
        _panel?.HidePanel();
        KeepPillVisible();
    }

    /// <summary>
    /// #3638: плавное схлопывание панели (WS_EX_COMPOSITED + таймер смещения) оставляет
    /// только что спрятанный слой в неопределённом состоянии — он может на кадр не
    /// отрисоваться, и под ним пропадает сама пила. Пилу возвращаем показом на
    /// следующем цикле сообщений, уже после скрытия панели.
    /// </summary>
    private void KeepPillVisible()
    {
        if (_disposed || !_wantedVisible || _pill is not { IsDisposed: false } pill)
        {
            return;
        }

        pill.ShowIdle();
        // BeginInvoke needs a window handle; before one exists, the direct ShowIdle above is all
        // that can be done.
        if (!pill.IsHandleCreated)
        {
            return;
        }

        // The second ShowIdle runs on the next message-loop pass, after the panel's hide has been
        // processed.
        pill.BeginInvoke(new Action(() =>
        {
            if (!_disposed && _wantedVisible && _pill is { IsDisposed: false })
            {
                _pill.ShowIdle();
            }
        }));
    }

    private void HideAll()
    {
        _showTimer.Stop();
        _hideTimer.Stop();
        _trackTimer.Stop();
        _dismissedUntilLeave = false;
        _wantedVisible = false;
        _panel?.HidePanel();
        if (_pill is { IsDisposed: false })
        {
            _pill.HideIdle();
        }
    }

    private bool IsCursorOverIndicator()
    {
        var cursor = System.Windows.Forms.Cursor.Position;
        // Only visible forms count; the hidden panel keeps its old bounds, which would otherwise
        // keep the hover alive.
        if (_pill is { IsDisposed: false, Visible: true } && _pill.Bounds.Contains(cursor))
        {
            return true;
        }

        if (_panel is { IsDisposed: false } && _panel.IsShown && _panel.Bounds.Contains(cursor))
        {
            return true;
        }

        // Мост между панелью и пилой над их зазором, без зоны по бокам (#3637):
        // на узкой пиле заливка бралась шириной панели и улетала по X налево.
        if (_pill is { IsDisposed: false, Visible: true } pill &&
            _panel is { IsDisposed: false } panel && _panel.IsShown)
        {
            var left = Math.Min(pill.Left, panel.Left);
            var right = Math.Max(pill.Right, panel.Right);
            // The strip spans from the panel's bottom to the pill's top, at the combined width of
            // both forms. Example: pill 100–160 and panel 40–220 give X 40–220; if the panel
            // bottom is 500 and the pill top is 508, the strip is 8 px high.
            var gap = Rectangle.FromLTRB(left, panel.Bottom, right, pill.Top);
            // The rectangle is empty when the forms touch or overlap, and then there is no gap to
            // bridge.
            if (!gap.IsEmpty && gap.Contains(cursor))
            {
                return true;
            }
        }

        return false;
    }

    private void OnMicClicked(object? sender, EventArgs e)
    {
        _showTimer.Stop();
        _hideTimer.Stop();
        // Unlike a mode choice, a mic click collapses the panel and keeps it closed until the
        // pointer leaves.
        _dismissedUntilLeave = true;
        HidePanel();
        MicClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OnOpenDictionaryRequested(object? sender, EventArgs e)
    {
        _showTimer.Stop();
        _hideTimer.Stop();
        OpenDictionaryRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnModeChosen(object? sender, DictationModeId mode)
    {
        _showTimer.Stop();
        _hideTimer.Stop();
        _mode = mode;
        ModeChosen?.Invoke(this, mode);
    }

    private static void DisposeForm<T>(ref T? form) where T : Form
    {
        if (form is null || form.IsDisposed)
        {
            form = null;
            return;
        }

        // A form that is already disposed is only forgotten; Close is never called on it.
        form.Close();
        form.Dispose();
        form = null;
    }
}
