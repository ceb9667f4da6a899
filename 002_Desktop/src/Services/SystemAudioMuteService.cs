using NAudio.CoreAudioApi;

namespace Desktop.Services;

/// <summary>
/// Mutes the default render device and restores it afterwards, but only if this service muted it.
/// </summary>
public sealed class SystemAudioMuteService : IDisposable
{
    private readonly object _gate = new();
    private bool _mutedByUs;
    private bool _disposed;

    public void Mute()
    {
        lock (_gate)
        {
            // A second Mute while already muted by this service is ignored, so one Restore undoes
            // it.
            if (_disposed || _mutedByUs)
                return;

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                // A device the user already muted is left alone and not marked, so Restore never
                // unmutes it.
                if (device.AudioEndpointVolume.Mute)
                    return;

                device.AudioEndpointVolume.Mute = true;
                _mutedByUs = true;
            }
            catch
            {
                // WASAPI unavailable - never block dictation.
            }
        }
    }

    public void Restore()
    {
        lock (_gate)
        {
            RestoreCore();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;
            RestoreCore();
        }
    }

    /// <summary>
    /// Callers must hold _gate.
    /// </summary>
    private void RestoreCore()
    {
        if (!_mutedByUs)
            return;

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // Unmutes whatever device is the default now, which may differ from the device muted
            // earlier.
            device.AudioEndpointVolume.Mute = false;
        }
        catch
        {
            // User may have changed output device; do not fight the system mixer.
        }
        finally
        {
            // Cleared even if unmuting throws, so a stale flag never makes a later Restore unmute
            // a device the user muted themselves.
            _mutedByUs = false;
        }
    }
}
