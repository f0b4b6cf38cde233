/*
 * Starts the tray application. The first run is told apart by the settings file not existing yet,
 * so App switches autostart on only then.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace MelteZa
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Checked before App loads Config, because loading writes the file when it is missing.
            bool firstRun = !File.Exists(Config.FilePath);
            Application.EnableVisualStyles();
            Application.Run(new App(firstRun));
        }
    }
}
