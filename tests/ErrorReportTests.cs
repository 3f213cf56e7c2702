/*
 * Tests the error report directory against the stub server: saving reports while capping how many
 * files stay, uploading them and deleting each local file only after the service accepts it, and
 * the background send of older unsent reports. Uploads land in the stub server's uploads folder,
 * and the tests read that folder to see what arrived. The upload URL is a static setting on
 * ErrorReportSender, so each sending test sets it before it sends. Adding "status=500" to that URL
 * makes the send come back refused with InternalServerError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zennorio.ErrorReport;

namespace Zennorio.Tests
{
    public class ErrorReportTests
    {
        /// <summary>
        /// The stub server stores every received upload here, and all tests share this folder.
        /// </summary>
        private static string Uploads => Path.Combine(StubServer.Root, "uploads");

        /// <summary>
        /// The email address ends up in the saved report text, so a test can pick its own report
        /// out of the shared uploads folder by searching for it.
        /// </summary>
        private static ErrorReportBuilder NewReport(string email = "user@example.com") =>
            new ErrorReportBuilder(new InvalidOperationException("boom"), email, "details of the error");

        [Fact]
        public void TrySaveKeepsAtMostTenReports()
        {
            string dir = TestUtils.NewTempDir();
            // The "_0000_" prefix makes these twelve old names sort before the name of the newly
            // saved report, so ordinal order is the same as age order here.
            for (int i = 0; i < 12; i++)
                File.WriteAllText(Path.Combine(dir, $"ErrorReport_0000_{i:D2}.txt"), "old");

            Assert.True(ErrorReportDirectory.TrySave(NewReport(), dir, out string filePath, out Exception exception));

            Assert.Null(exception);
            Assert.Contains("user@example.com", File.ReadAllText(filePath));
            // Ordinal sorting makes the expected order of names the same on every platform and
            // culture.
            string[] names = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            Assert.Equal(10, names.Length);
            // With 12 old files and 1 new one there are 13, and the cap of 10 removes the three
            // oldest (_00, _01 and _02), so _03 comes first.
            Assert.Equal("ErrorReport_0000_03.txt", names[0]);
            Assert.Equal(Path.GetFileName(filePath), names[9]);

            // A null report is refused with a false result and a null exception, which the
            // assertion after the next call still checks.
            Assert.False(ErrorReportDirectory.TrySave(null, dir, out _, out exception));
            // A blank directory path is refused as well.
            Assert.False(ErrorReportDirectory.TrySave(NewReport(), " ", out _, out _));
            Assert.Null(exception);
        }

        [Fact]
        public async Task SavesSendsAndDeletesOnlyWhenTheServiceTakesIt()
        {
            ErrorReportSender.UploadUrl = StubServer.Url + "error-report/v1/upload";
            string dir = TestUtils.NewTempDir();
            var progress = new List<UploadProgressInfo>();

            // The result pairs a success flag with the exception from a failed attempt. On success
            // the saved local copy is deleted, so the folder ends up empty.
            Tuple<bool, Exception> sent = await ErrorReportDirectory.TrySaveAndSendAsync(
                NewReport("sent@example.com"), dir, CancellationToken.None, new SyncProgress<UploadProgressInfo>(progress.Add));

            // On failure the exception's text becomes the assertion message, which shows why the
            // send failed.
            Assert.True(sent.Item1, sent.Item2?.ToString());
            Assert.Empty(Directory.GetFiles(dir));
            Assert.NotEmpty(progress);
            Assert.Contains(Directory.GetFiles(Uploads), f => File.ReadAllText(f).Contains("sent@example.com"));

            // A file name that is not ASCII arrives in plain ASCII.
            string accented = Path.Combine(dir, "Bericht_\u00e4\u00df.txt");
            // The ä becomes "a" and the ß becomes "ss", which gives the expected upload name
            // "Bericht_ass.txt".
            File.WriteAllText(accented, "accented");
            Assert.True((await ErrorReportDirectory.TrySendAsync(accented, CancellationToken.None)).Item1);
            Assert.Equal("accented", File.ReadAllText(Path.Combine(Uploads, "Bericht_ass.txt")));

            // While one send uploads, each further send gives up at once, the second one too.
            var uploading = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            File.WriteAllText(Path.Combine(dir, "first.txt"), "first");
            File.WriteAllText(Path.Combine(dir, "second.txt"), "second");
            // The progress callback signals that the upload has started and then holds the first
            // send inside Report until the test releases it. This works only because SyncProgress
            // runs the callback on the uploading thread.
            Task<Tuple<bool, Exception>> first = ErrorReportDirectory.TrySendAsync(Path.Combine(dir, "first.txt"), CancellationToken.None,
                new SyncProgress<UploadProgressInfo>(_ => { uploading.Set(); release.Wait(10000); }));
            Assert.True(uploading.Wait(10000));
            // Each of the two extra sends returns (false, null) at once, without waiting for the
            // first send and without reporting an error.
            for (int i = 0; i < 2; i++)
                Assert.Equal(Tuple.Create(false, (Exception)null), await ErrorReportDirectory.TrySendAsync(Path.Combine(dir, "second.txt"), CancellationToken.None));
            release.Set();
            Assert.True((await first).Item1);
            // second.txt was never sent, so it is removed by hand. Otherwise the final single-file
            // check would count it.
            File.Delete(Path.Combine(dir, "second.txt"));

            ErrorReportSender.UploadUrl = StubServer.Url + "error-report/v1/upload?status=500";
            Tuple<bool, Exception> refused = await ErrorReportDirectory.TrySaveAndSendAsync(NewReport(), dir);

            Assert.False(refused.Item1);
            Assert.Contains("InternalServerError", refused.Item2.Message);
            // The report the service refused stays on disk, and it is the only file left.
            Assert.Single(Directory.GetFiles(dir));
        }

        [Fact]
        public void BeginSendUnsentReportsSendsTheThreeOldest()
        {
            ErrorReportSender.UploadUrl = StubServer.Url + "error-report/v1/upload";
            string dir = TestUtils.NewTempDir();
            // The random name of the temporary folder tags this test's files, so the test counts
            // only its own uploads in the shared folder.
            string tag = Path.GetFileName(dir);
            for (int i = 1; i <= 5; i++)
                File.WriteAllText(Path.Combine(dir, $"{tag}_{i}.txt"), "report " + i);

            // The send runs in the background, so the test polls the folder until only two files
            // are left.
            ErrorReportDirectory.BeginSendUnsentReports(dir);

            Assert.True(TestUtils.WaitUntil(() => Directory.GetFiles(dir).Length == 2));
            // Files _1 to _3 were written first, and they are the ones sent, leaving _4 and _5.
            Assert.Equal(new[] { $"{tag}_4.txt", $"{tag}_5.txt" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(3, Directory.GetFiles(Uploads, tag + "_*").Length);
        }

        /// <summary>
        /// Reports run synchronously on the caller's thread, unlike Progress&lt;T&gt;, which posts
        /// them. The lock stops concurrent reports from calling List.Add at the same time.
        /// </summary>
        private class SyncProgress<T> : IProgress<T>
        {
            private readonly Action<T> report;
            public SyncProgress(Action<T> report) => this.report = report;
            public void Report(T value)
            {
                lock (this) report(value);
            }
        }
    }
}
