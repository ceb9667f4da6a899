/*
 * MediatR request carrying a dictation and its transform options, answered with a
 * TransformTextResult; defaults match BuildPrompt's.
 */
using MediatR;

namespace Application.TransformText;

public record TransformTextCommand(
    string Text,
    CleanupModeId CleanupMode,
    TranslationTargetId Translation,
    IReadOnlyList<string>? Terms = null,
    PromptVariantId PromptVariant = PromptVariantId.Full,
    DictationContext? Context = null) : IRequest<TransformTextResult>;
