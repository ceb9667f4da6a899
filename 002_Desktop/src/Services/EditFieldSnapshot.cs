namespace Desktop.Services;

/// <summary>Длина текста и выделение классического Edit-поля в один момент.</summary>
public readonly record struct EditFieldSnapshot(int TextLength, int SelectionStart, int SelectionEnd);
