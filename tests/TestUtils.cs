using System;
using System.IO;
using System.Threading;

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
    }
}
