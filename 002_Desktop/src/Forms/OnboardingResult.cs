using Desktop.Helpers;

namespace Desktop.Forms;

/// <summary>Итог мастера первого запуска для MainForm.</summary>
public sealed record OnboardingResult(bool Completed, bool IsAuthenticated, DictationModeId DictationMode);
