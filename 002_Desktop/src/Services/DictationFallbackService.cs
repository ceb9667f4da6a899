using Desktop.Forms;

namespace Desktop.Services;

/// <summary>
/// #3629: показывает рядом с курсором готовника (<see cref="DictationFallbackForm"/>),
/// если диктовку не удалось вставить. Сервис лишь ведёт один экземпляр формы —
/// решение «показывать или нет» принимает координатор по <see cref="DictationPasteOutcome"/>.
/// </summary>
public sealed class DictationFallbackService
{
    private DictationFallbackForm? _current;

    /// <summary>Показать готовника с уже обработанным текстом.</summary>
    public void Show(string text)
    {
        // Blank text would give an empty popup, so nothing is shown and any previous popup stays.
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Одна диктовка — один готовник: новая заменяет предыдущую.
        Dismiss();

        _current = new DictationFallbackForm();
        // Clearing on close lets Dismiss and the next Show see that no form is live; a closed form
        // is never reused.
        _current.FormClosed += (_, _) => _current = null;
        _current.Present(text.Trim());
    }

    public void Dismiss()
    {
        if (_current is null || _current.IsDisposed)
        {
            _current = null;
            return;
        }

        // Only the form is closed here; the FormClosed handler is what clears the field.
        _current.CloseImmediately();
    }
}
