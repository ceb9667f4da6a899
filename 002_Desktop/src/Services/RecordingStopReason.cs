/*
 * Outcomes of a recording, from never started to success or failure.
 */
namespace Desktop.Services;

public enum RecordingStopReason
{
    NotStarted,
    TooShort,
    NoSpeech,
    Ok,
    Failed,
}
