// Stand-in for a product installer, served by the update-server stand-in: it opens a window (which
// the updater waits for) and closes itself after a few seconds.
using System;
using System.Windows.Forms;

namespace StubInstaller
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var form = new Form { Text = "Installer stand-in" };
            var timer = new Timer { Interval = 5000 };
            timer.Tick += (s, e) => form.Close();
            timer.Start();
            Application.Run(form);
        }
    }
}
