/*
 * Entry point: enables visual styles and runs the launcher form on a single-threaded apartment
 * thread until the form closes.
 */
using System;
using System.Windows.Forms;

namespace EclipseLauncher
{
    internal static class AppHost
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }
}
