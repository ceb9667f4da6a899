using Application.TransformText;

namespace Desktop.Services;

/// <summary>
/// Фрагмент текста с сомнительным словом: позиция, длина и индекс сомнения.
/// </summary>
public readonly record struct DoubtTextSpan(int Start, int Length, int DoubtIndex);

/// <summary>Предложенная замена для сомнительного фрагмента.</summary>
public readonly record struct DoubtReplacement(CleanupDoubt Doubt, string Replacement);
