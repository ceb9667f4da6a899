/*
 * Rounds a form's corners, first through the DWM corner-preference attribute and otherwise through
 * a GDI+ clipping Region built from a rounded-rectangle path. Apply and Clear return early until
 * the window handle exists and after disposal, so callers must run them once the window is
 * created. Each path disposes the previous Region before replacing it, so the form holds at most
 * one region made here. Clear removes the region and, on new enough builds, asks DWM not to round.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Desktop.Helpers;

internal static class RoundedOverlayHelper
{
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmWcpDonotRound = 1;
    private const int DwmWcpRound = 2;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// When DWM accepts the request, any earlier fallback region is dropped so the two rounding
    /// methods don't stack. The fallback region uses the form's Width and Height at call time, so a
    /// resize needs another Apply.
    /// </summary>
    public static void Apply(Form form, int designRadius)
    {
        if (!form.IsHandleCreated || form.IsDisposed)
        {
            return;
        }

        if (TryApplyDwmCorners(form.Handle))
        {
            form.Region?.Dispose();
            form.Region = null;
            return;
        }

        // designRadius is in design units; e.g. 8 becomes 12 pixels at 150% scaling. The DPI is
        // read from a Graphics, since Mono's WinForms has no LogicalToDeviceUnits.
        using var graphics = form.CreateGraphics();
        var radius = (int)Math.Round(designRadius * graphics.DpiX / 96f);
        using var path = CreateRoundedRectPath(new Rectangle(0, 0, form.Width, form.Height), radius);
        form.Region?.Dispose();
        form.Region = new Region(path);
    }

    public static void Clear(Form form)
    {
        if (!form.IsHandleCreated || form.IsDisposed)
        {
            return;
        }

        form.Region?.Dispose();
        form.Region = null;

        // Builds below 22000 skip the DWM call, and its return value is ignored here.
        if (Environment.OSVersion.Version.Build < 22000)
        {
            return;
        }

        var attr = DwmWcpDonotRound;
        DwmSetWindowAttribute(form.Handle, DwmwaWindowCornerPreference, ref attr, sizeof(int));
    }

    /// <summary>
    /// Returns true only when DwmSetWindowAttribute returns 0; older builds and any failing result
    /// send Apply to the Region fallback.
    /// </summary>
    private static bool TryApplyDwmCorners(nint hwnd)
    {
        if (Environment.OSVersion.Version.Build < 22000)
        {
            return false;
        }

        var attr = DwmWcpRound;
        return DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref attr, sizeof(int)) == 0;
    }

    private static GraphicsPath CreateRoundedRectPath(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        // Radius is capped at half the shorter side. For example, a 100x40 form with radius 30
        // gets 20, so opposite arcs meet without overlapping, and a zero radius yields a plain
        // rectangle.
        var maxRadius = Math.Max(0, Math.Min(bounds.Width, bounds.Height) / 2);
        radius = Math.Clamp(radius, 0, maxRadius);

        if (radius == 0)
        {
            path.AddRectangle(bounds);
            return path;
        }

        var diameter = radius * 2;
        var arc = new Rectangle(bounds.X, bounds.Y, diameter, diameter);

        // Arcs run clockwise from the top-left corner (180°), then top-right (270°), bottom-right
        // (0°) and bottom-left (90°). Moving the one arc rectangle between corners places each
        // arc, and CloseFigure joins the last arc back to the first.
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();

        return path;
    }
}
