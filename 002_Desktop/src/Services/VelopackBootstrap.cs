/*
 * Starts Velopack's startup handling with the app's diagnostic logger attached.
 */
using Velopack;

namespace Desktop.Services;

public static class VelopackBootstrap
{
    public static void Run()
    {
        VelopackApp.Build()
            .SetLogger(new VelopackDiagnosticLogger())
            .Run();
    }
}
