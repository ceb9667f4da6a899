using System.Diagnostics;

namespace Desktop.Helpers;

/// <summary>
/// Opens a page or a file in the user's default program. Mono on Linux no longer hands such a
/// start over to xdg-open itself (Process.Start throws "Cannot find the specified file"), so
/// xdg-open is called directly there.
/// </summary>
public static class ShellOpener
{
    public static void Open(string target)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            Process.Start(new ProcessStartInfo("xdg-open", "\"" + target.Replace("\"", "%22") + "\"") { UseShellExecute = false });
            return;
        }

        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }
}
