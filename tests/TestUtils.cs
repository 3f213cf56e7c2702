using System.IO;

namespace Zennorio.Tests
{
    internal static class TestUtils
    {
        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zennorio-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
