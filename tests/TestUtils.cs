using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

// WinForms under Mono and the static settings of the parts are shared, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Zennorio.Tests
{
    internal static class TestUtils
    {
        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Zennorio.sln")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zennorio-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Waits up to ten seconds for the condition.</summary>
        public static bool WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>Runs the form's message loop on a thread of its own until the form closes.</summary>
        public static Thread RunOnUiThread(Form form)
        {
            var shown = new ManualResetEventSlim();
            form.Shown += (s, e) => shown.Set();
            var ui = new Thread(() => Application.Run(form));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            if (!shown.Wait(20000))
                throw new TimeoutException("The form was not shown.");
            return ui;
        }

        /// <summary>Closes a form that runs on its own UI thread and waits for the thread.</summary>
        public static void CloseOnUiThread(Form form, Thread ui)
        {
            form.Invoke(new Action(form.Close));
            ui.Join(20000);
        }

        public static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true)[0];
    }
}
