using Velopack.Logging;

namespace Desktop.Services;

/// <summary>
/// Velopack's start-up and update messages go to the program's diagnostics log file.
/// </summary>
public sealed class VelopackDiagnosticLogger : IVelopackLogger
{
    public void Log(VelopackLogLevel logLevel, string? message, Exception? exception)
    {
        var line = "velopack " + logLevel + ": " + message;
        DiagnosticLogFile.Append(exception is null ? line : line + " | " + exception.GetType().Name + ": " + exception.Message);
    }
}
