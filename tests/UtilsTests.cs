/*
 * Checks two helpers that must not throw and the per-folder system UUID. SafeAdd replaces an
 * existing key, and RaiseSilentErrorLog still reaches a subscriber when another subscriber throws.
 * TryGetSystemUUID keeps one GUID per folder and returns null when its folder cannot exist.
 */
using System;
using System.IO;
using Xunit;
using Zennorio.Utils;

namespace Zennorio.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void SafeAddAndSilentErrorLogNeverThrow()
        {
            var ex = new InvalidOperationException();
            ex.Data.SafeAdd("file", "a.txt");
            // A second SafeAdd with the same key replaces the value instead of throwing, as the
            // next assert shows.
            ex.Data.SafeAdd("file", "b.txt");
            Assert.Equal("b.txt", ex.Data["file"]);

            (string Message, Exception Exception, object Context) logged = default;
            Action<(string, Exception, object)> record = e => logged = e;
            // This subscriber throws, so RaiseSilentErrorLog must keep the exception from reaching
            // the test while record still gets the tuple.
            Action<(string, Exception, object)> fail = e => throw new Exception("subscriber failed");
            ZennorioUtils.SilentErrorLog += record;
            ZennorioUtils.SilentErrorLog += fail;
            try
            {
                ZennorioUtils.RaiseSilentErrorLog("swallowed", ex);
                Assert.Equal(("swallowed", ex, (object)null), logged);
            }
            finally
            {
                // SilentErrorLog is static and shared by every test, so both handlers are removed
                // even when an assert fails.
                ZennorioUtils.SilentErrorLog -= record;
                ZennorioUtils.SilentErrorLog -= fail;
            }
        }

        [Fact]
        public void SystemUuidIsKeptInTheAppDataFolder()
        {
            string dir = Path.Combine(TestUtils.NewTempDir(), "app data");
            string uuid = ZennorioUtils.TryGetSystemUUID(dir);

            Assert.True(Guid.TryParse(uuid, out _));
            Assert.Equal(uuid, ZennorioUtils.TryGetSystemUUID(dir));
            Assert.NotEqual(uuid, ZennorioUtils.TryGetSystemUUID(TestUtils.NewTempDir()));
            // This path runs through system_uuid.txt as if it were a folder, so no UUID can be
            // stored and null is expected.
            Assert.Null(ZennorioUtils.TryGetSystemUUID(Path.Combine(dir, "system_uuid.txt", "below a file")));
            Assert.Null(ZennorioUtils.TryGetOsBuildNumber());
        }
    }
}
