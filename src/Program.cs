/*
 * Entry point: turns the command line into AppStartupOptions and runs the Windows Forms loop on an
 * STA thread until MainForm closes.
 */
using System.Windows.Forms;

namespace Lorritec.RichPresence.App;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var options = AppStartupOptions.FromArgs(args);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(options));
    }
}
