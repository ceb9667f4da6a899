using Desktop.Helpers;

namespace Desktop.Services;

/// <summary>
/// Находит поле ввода, в которое (возможно) будет вставлен текст диктовки, и решает,
/// можно ли туда вставлять.
///
/// UIA на Electron/CEF-окнах и в терминалах не поднимает accessibility-дерево и
/// возвращает 0 даже при уже выставленном <c>ForceAccessibility</c>. Тогда берём
/// активное окно как fallback: фокус у него уже там, куда вставится Ctrl+V.
///
/// Окна собственного процесса и поверхности, не принимающие вставку, блокируются.
/// </summary>
public sealed class DictationInsertTargetService
{
    private readonly Func<nint, nint> _getInputTarget;
    private readonly Func<nint> _getForegroundWindow;
    private readonly Func<nint, bool> _isOwnProcessWindow;
    private readonly Func<nint, string?> _getClassName;

    public DictationInsertTargetService()
        : this(FocusHelper.GetInputTarget, FocusHelper.GetForegroundWindow, FocusHelper.IsOwnProcessWindow, NativeWindowClassHelper.GetClassName)
    {
    }

    internal DictationInsertTargetService(
        Func<nint, nint> getInputTarget,
        Func<nint> getForegroundWindow,
        Func<nint, bool> isOwnProcessWindow,
        Func<nint, string?> getClassName)
    {
        _getInputTarget = getInputTarget;
        _getForegroundWindow = getForegroundWindow;
        _isOwnProcessWindow = isOwnProcessWindow;
        _getClassName = getClassName;
    }

    /// <summary>
    /// Проверяет, куда пойдёт Ctrl+V: во внутреннее поле (UIA) или, если его нет,
    /// в активное окно. Наше окно или запрещённая поверхность — блокировка.
    /// </summary>
    public DictationInsertVerdict Evaluate(nint targetRootWindow)
    {
        // With no root window there is nowhere to paste, so this counts as a policy block rather
        // than an allowed paste.
        if (targetRootWindow == 0)
            return DictationInsertVerdict.BlockedByPolicy;

        // Zero means UI Automation found no inner field, so the foreground window, which already
        // holds keyboard focus, is taken as the Ctrl+V target.
        var inputTarget = _getInputTarget(targetRootWindow);
        if (inputTarget == 0)
            inputTarget = _getForegroundWindow();

        // Both the root and the resolved target are checked, because the fallback foreground
        // window may belong to a different process than the root.
        if (_isOwnProcessWindow(targetRootWindow) || _isOwnProcessWindow(inputTarget))
            return DictationInsertVerdict.BlockedByPolicy;

        // #3645: диктовка только в поля ввода — явно запрещённую поверхность не вставляем.
        if (IsNonPasteSurface(inputTarget) || IsNonPasteSurface(targetRootWindow))
            return DictationInsertVerdict.BlockedByPolicy;

        return DictationInsertVerdict.Allowed;
    }

    private bool IsNonPasteSurface(nint hwnd)
        => NonPasteWindowClasses.IsNonPasteSurface(_getClassName(hwnd));
}
