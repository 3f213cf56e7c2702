using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Zennorio.Tests
{
    /// <summary>
    /// Starts stubs/server/stub_server.py (the update-server and report-service stand-in) once for the
    /// test run, on a free port of 127.0.0.1, serving a temporary folder.
    /// </summary>
    internal static class StubServer
    {
        private static readonly Lazy<(string Root, string Url)> server = new Lazy<(string, string)>(Start);

        public static string Root => server.Value.Root;

        public static string Url => server.Value.Url;

        private static (string, string) Start()
        {
            // Mono allows two connections a host by default, and a failed request's connection is
            // only freed when collected, so later requests to the stand-in could wait past the
            // updater's two-second timeout.
            System.Net.ServicePointManager.DefaultConnectionLimit = 64;
            string root = TestUtils.NewTempDir();
            string script = Path.Combine(TestUtils.RepoRoot, "stubs", "server", "stub_server.py");
            var process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" \"{root}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => process.Kill();
            string url = "http://127.0.0.1:" + process.StandardOutput.ReadLine() + "/";
            // The first request of a process sets up Mono's web stack, which takes long enough to
            // eat into the updater's two-second timeout: it is made here, before the tests.
            try
            {
                new WebClient().DownloadString(url);
            }
            catch (WebException)
            {
                // 404 for the folder: the server answers.
            }
            return (root, url);
        }
    }
}
