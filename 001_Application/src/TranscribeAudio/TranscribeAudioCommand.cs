/*
 * MediatR request carrying raw audio bytes, a file name and optional recognition terms.
 */
using MediatR;

namespace Application.TranscribeAudio;

public sealed record TranscribeAudioCommand(
    byte[] Audio,
    string FileName,
    IReadOnlyList<string>? Terms = null
) : IRequest<TranscribeAudioResult>;
