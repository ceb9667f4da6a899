namespace Application.TransformText;

/// <summary>
/// Одна замена нормализации: исходный фрагмент текста и его замена.
/// </summary>
public sealed record TextReplacement(string From, string To);
