namespace Application.Admin;

/// <summary>
/// Сколько токенов пользователь потратил и какой лимит действует: строка детали пользователя в админке.
/// </summary>
public sealed record AdminUserTokenStats(int Used, int? Limit, int Records, DateTime? LastUsageAt);
