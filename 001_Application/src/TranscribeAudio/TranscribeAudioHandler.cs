/*
 * Handles transcription by passing the audio to the speech recognition client and timing that
 * call. It returns the client's text, seconds and cost, plus a flag set when RussianTextGuard
 * finds the text suspect.
 */
using Application.Abstractions;
using Application.TransformText;
using MediatR;
using System.Diagnostics;

namespace Application.TranscribeAudio;

public sealed class TranscribeAudioHandler(ISpeechRecognitionClient speechClient)
    : IRequestHandler<TranscribeAudioCommand, TranscribeAudioResult>
{
    public async Task<TranscribeAudioResult> Handle(TranscribeAudioCommand command, CancellationToken cancellationToken)
    {
        // Empty audio is rejected before any client call is made.
        if (command.Audio.Length == 0)
            throw new ArgumentException("Пустой звук.", nameof(command));

        // The stopwatch covers only the client call, and its elapsed time becomes TranscribeMs.
        var watch = Stopwatch.StartNew();

        var raw = await speechClient.TranscribeAsync(
            command.Audio, command.FileName, command.Terms, cancellationToken);

        watch.Stop();

        return new TranscribeAudioResult(
            raw.Text, raw.Seconds, raw.CostRub, (int)watch.ElapsedMilliseconds,
            LanguageSuspect: RussianTextGuard.IsSuspect(raw.Text));
    }
}
