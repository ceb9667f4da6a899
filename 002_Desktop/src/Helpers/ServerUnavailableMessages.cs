namespace Desktop.Helpers;

/// <summary>
/// Заранее известные тексты пользователя в fallback-режиме, когда сервер
/// недоступен: диктовка успешна, чистка не запускалась, словарь продолжает работать.
/// </summary>
public static class ServerUnavailableMessages
{
    /// <summary>
    /// This is fixed text with no placeholders, and it is shown to the user exactly as written.
    /// </summary>
    public const string Body =
        "Нет связи с сервером: текст распознан без чистки. Словарь продолжает работать.";
}
