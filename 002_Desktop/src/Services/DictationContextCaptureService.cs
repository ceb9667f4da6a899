using Application.TransformText;

namespace Desktop.Services;

/// <summary>
/// Собирает слабый <see cref="DictationContext"/> для текущей диктовки.
///
/// Контекст — best-effort и опциональный: если что-то недоступно (пустая история,
/// не вышло считать поле), возвращается неполный/пустой контекст, а диктовка идёт
/// как обычно. Никакой сетевой логики здесь нет — только чтение локального состояния.
/// </summary>
public sealed class DictationContextCaptureService
{
    private readonly RecentDictationBuffer _history;
    private readonly FieldContextReader _fieldReader;

    /// <summary>
    /// Сколько ждём UIA-снимок поля. Чтение идёт через внешний процесс
    /// (accessibility-провайдер приложения) и на тяжёлых страницах бывает медленным;
    /// при срабатывании таймаута контекст просто уходит без полей.
    /// </summary>
    private static readonly TimeSpan FieldReadTimeout = TimeSpan.FromMilliseconds(100);

    public DictationContextCaptureService(RecentDictationBuffer history)
        : this(history, new FieldContextReader())
    {
    }

    internal DictationContextCaptureService(RecentDictationBuffer history, FieldContextReader fieldReader)
    {
        _history = history;
        _fieldReader = fieldReader;
    }

    /// <summary>
    /// Снимает контекст для целевого корневого окна. Возвращает null, если целевого
    /// окна нет.
    /// </summary>
    public async Task<DictationContext?> CaptureAsync(
        nint rootHwnd,
        nint inputHwnd,
        CancellationToken cancellationToken = default)
    {
        // Without a root window there is nothing to describe, so no context is produced at all,
        // not even the history.
        if (rootHwnd == 0)
            return null;

        var application = FocusHelper.TryGetProcessName(rootHwnd);
        var title = FieldContextReader.TryGetWindowTitle(rootHwnd);

        // History is snapshotted before the slow field read, so it reflects the state at capture
        // time.
        var history = _history.Snapshot();

        // Чтение поля тянет UIA/MSAA, у которых нет собственного таймаута: на
        // тяжёлой рабочей странице оно могло повиснуть, а shutdown ждал задачу (#3632).
        // Снимок текста поля идёт через отдельную задачу с мягким дедлайном; после
        // таймаута контекст уходит без полей по тому же правилу, что и любой сбой,
        // и финализация диктовки не ждёт дольше фиксированного бюджета.
        var fieldTask = Task.Run(() => _fieldReader.Read(rootHwnd, inputHwnd), cancellationToken);
        // The delay shares the caller's token, so cancelling ends the wait early; the read task
        // itself is not stopped and may keep running in the background after the timeout.
        var completed = await Task.WhenAny(fieldTask, Task.Delay(FieldReadTimeout, cancellationToken));
        // On timeout the slice is the default value, so Before and After arrive empty, the same as
        // after a failed read.
        var slice = completed == fieldTask ? fieldTask.Result : default;

        return new DictationContext(application, title, history, slice.Before, slice.After);
    }
}
