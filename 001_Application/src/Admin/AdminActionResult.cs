namespace Application.Admin;

/// <summary>
/// Результат операции подписки в админке: успех/ошибка плюс человекочитаемое сообщение для UI.
/// </summary>
public sealed record AdminActionResult(bool Success, string Message)
{
    /// <summary>
    /// Ok means the change was saved, or the subscription was created.
    /// </summary>
    public static AdminActionResult Ok(string message) => new(true, message);

    /// <summary>
    /// Fail means nothing was saved; the message tells the operator why.
    /// </summary>
    public static AdminActionResult Fail(string message) => new(false, message);
}
