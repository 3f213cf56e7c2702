/*
 * Tests FLog, which is static and writes to whatever folder DirPath points at. One warning must
 * come out as a CSV line with the comma-containing text quoted. CompressCsvFiles must then replace
 * a CSV from an earlier day with a .zst file that decompresses to the same bytes, and leave the
 * current day's file alone.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zennorio.Log;
using ZstdSharp;

namespace Zennorio.Tests
{
    public class LogTests
    {
        [Fact]
        public void WritesCsvLinesAndCompressesAnOlderDay()
        {
            string dir = TestUtils.NewTempDir();
            FLog.DirPath = dir;
            try
            {
                FLog.Warn("hello, world");
                FLog.CloseCurrentLogFile();
                string logFile = Directory.GetFiles(dir, "*.csv").Single();
                Assert.Contains("\"hello, world\"", File.ReadAllText(logFile));

                // The file name carries a past date, so the file counts as an older day's log.
                string older = Path.Combine(dir, "log_2001-02-03.csv");
                // The bytes repeat 0 to 6 over 5000 entries, so the round trip is checked on data
                // that compresses well.
                byte[] content = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();
                File.WriteAllBytes(older, content);

                Assert.True(FLog.CompressCsvFiles());

                Assert.False(File.Exists(older));
                Assert.True(File.Exists(logFile)); // today's file is left alone
                using (var decompressor = new Decompressor())
                    Assert.Equal(content, decompressor.Unwrap(File.ReadAllBytes(older + ".zst")).ToArray());
            }
            finally
            {
                // The static log is closed even when an assertion fails, so no file stays open for
                // later tests.
                FLog.CloseCurrentLogFile();
            }
        }
    }
}
