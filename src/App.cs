using System;
using System.Windows;

namespace LorlaTro.Setup
{
    // the start: one window; with --snapshots it draws every page to PNG files and closes
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            new App().Run(new MainWindow());
        }

        // There is no telemetry server; a click on a wait block's button is only logged.
        public void TelemetryClick(string what)
        {
            Log.Write("click: " + what);
        }
    }
}
