using Desktop.Forms;
using Desktop.Services;

namespace Desktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Velopack's install and update hooks run first and may end the process themselves.
        VelopackBootstrap.Run();
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.Run(new MainForm());
    }
}
