namespace Desktop.Helpers;

/// <summary>
/// Заранее известные тексты пользователя в fallback-режиме,
/// когда чистка недоступна из-за неактивной подписки.
/// </summary>
public static class SubscriptionInactiveMessages
{
    /// <summary>
    /// This is fixed text with no placeholders, shown exactly as written.
    /// </summary>
    public const string Body =
        "Чистка речи недоступна: подписка не активна. Словарь продолжает работать.";
}
