/*
 * Carries recognized text together with a seconds figure and a cost in rubles.
 */
namespace Application.Abstractions;

public sealed record SpeechRecognitionResult(string Text, double Seconds, decimal CostRub);
