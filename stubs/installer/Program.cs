// Stand-in for a product installer, served by the update-server stand-in: it opens a window (which
// the updater waits for) and closes itself after a few seconds. With STUB_INSTALLER_QUIET set it
// ends at once without a window, as an installer with nothing to show does. Its build signs it (see
// StubInstaller.csproj), since the updater starts signed installers only.
using System;
using System.Windows.Forms;

namespace StubInstaller
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            if (Environment.GetEnvironmentVariable("STUB_INSTALLER_QUIET") != null)
                return;
            var form = new Form { Text = "Installer stand-in" };
            var timer = new Timer { Interval = 5000 };
            timer.Tick += (s, e) => form.Close();
            timer.Start();
            Application.Run(form);
        }
    }
}
