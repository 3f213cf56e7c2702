/*
 * Tests the updater against the stub server. Each test instance gets its own random folder under
 * the server root, and a file written there is served at Url(name). The tests cover client info in
 * metadata URLs and choosing the latest release through device and regex rules. They also cover
 * downloads that switch mirrors, resume and check MD5, and cleanup in a setup folder. The update
 * dialog is driven from background tasks that click its buttons and close message boxes, and the
 * last test reads online installer details from a file name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Zennorio.Updater2;
using Zennorio.Updater2.Gui;
using Zennorio.Utils;

namespace Zennorio.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Warnings and errors are recorded, so a failed assertion can show them, as the online
        /// installer test does with Log.
        /// </summary>
        private class App : IUpdaterIntegration
        {
            public readonly List<string> Log = new List<string>();
            public void LogWarning(string message, Exception exception) => Log.Add(message + " " + exception);
            public void LogError(string message, Exception exception) => Log.Add(message + " " + exception);
            public CultureInfo CurrentLanguage => new CultureInfo("en-US");
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so each test serves its files from a fresh
        /// folder.
        /// </summary>
        private readonly string folder = Path.GetRandomFileName();
        /// <summary>
        /// The folder is created again if needed on each access, so it always exists before files
        /// are written to it.
        /// </summary>
        private string Dir => Directory.CreateDirectory(Path.Combine(StubServer.Root, folder)).FullName;
        private string Url(string file) => StubServer.Url + folder + "/" + file;

        /// <summary>
        /// The stub installer is copied from the test output into the served folder, and its bytes
        /// are returned so the test can compare them with the downloaded copy.
        /// </summary>
        private byte[] ServeInstaller(string name)
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StubInstaller.exe"), Path.Combine(Dir, name), true);
            return File.ReadAllBytes(Path.Combine(Dir, name));
        }

        /// <summary>
        /// Each release has a fixed date and lists Version 2.0 in its final argument, which the
        /// OfferDowngrade checks rely on.
        /// </summary>
        private LatestAppInstaller Release(string version, string md5, params string[] mirrors) =>
            new LatestAppInstaller(Version.Parse(version), new DateTime(2026, 1, 31, 12, 0, 0, DateTimeKind.Utc), md5, mirrors, new[] { Version.Parse("2.0") });

        [Fact]
        public void ClientInfoGoesIntoTheMetadataUrls()
        {
            string appData = TestUtils.NewTempDir();
            Dictionary<string, string> info = LatestAppInstaller.MetadataFileUrl.GetClientInfoDict(new Version(1, 2, 3), appData);

            Assert.Equal("1.2.3", info["version"]);
            Assert.Equal(ZennorioUtils.TryGetSystemUUID(appData), info["uid"]);
            string url = LatestAppInstaller.MetadataFileUrl.GetDynaTree(info);
            Assert.StartsWith("https://files.vendor.example/dynatree/update.json?", url);
            Assert.Contains("version=1.2.3", url);
        }

        [Fact]
        public void DownloadLatestInfoFollowsDeviceRegexAndRootDocuments()
        {
            var app = new App();
            string appData = TestUtils.NewTempDir();
            string uuid = ZennorioUtils.TryGetSystemUUID(appData);
            // This client info matches the second regex rule and not the first.
            var clientInfo = new Dictionary<string, string> { ["version"] = "1.0", ["culture"] = "de-DE" };
            Release("1.1", "aa", "http://mirror/device.exe").SaveTo(Path.Combine(Dir, "device.json"));
            Release("1.2", "bb", "http://mirror/german.exe").SaveTo(Path.Combine(Dir, "german.json"));
            Release("1.3", "cc", "http://mirror/root.exe").SaveTo(Path.Combine(Dir, "update.json"));
            var root = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(Dir, "update.json")));
            // The C# text "\\\\." becomes "\\." in the JSON and then the regex "\.", a literal
            // dot. So version "1.0" with culture "de-DE" matches the German rule, and the French
            // rule does not match.
            root["regex_match"] = Newtonsoft.Json.Linq.JArray.Parse("[{ 'match': { 'culture': '^fr' }, 'url': 'french.json' }, { 'match': { 'culture': '^de', 'version': '^1\\\\.' }, 'url': 'german.json' }]");
            File.WriteAllText(Path.Combine(Dir, "regex.json"), root.ToString());
            // devices.json also carries the regex rules. The device entry, keyed by the upper-case
            // UUID, still wins and gives release 1.1.
            root["devices"] = new Newtonsoft.Json.Linq.JObject { [uuid.ToUpperInvariant()] = "device.json" };
            File.WriteAllText(Path.Combine(Dir, "devices.json"), root.ToString());
            // A document whose version does not parse is expected to yield null.
            File.WriteAllText(Path.Combine(Dir, "bad.json"), "{ 'version': 'x' }");

            // The query "?a=1" on the root URL does not stop "device.json" from being found in the
            // same folder.
            Assert.Equal("1.1", LatestAppInstaller.DownloadLatestInfo(Url("devices.json?a=1"), clientInfo, app, appData).Version.ToString());
            Assert.Equal("1.2", LatestAppInstaller.DownloadLatestInfo(Url("regex.json"), clientInfo, app, appData).Version.ToString());
            LatestAppInstaller latest = LatestAppInstaller.DownloadLatestInfo("http://unused/", new Dictionary<string, string>(), app, appData, Url("regex.json"));
            Assert.Equal(Release("1.3", "cc", "http://mirror/root.exe").ToString(), latest.ToString());
            // Version equality compares the build component too, so 2.0 matches the listed 2.0 and
            // 2.0.0 does not.
            Assert.True(latest.OfferDowngrade(new Version(2, 0)));
            Assert.False(latest.OfferDowngrade(new Version(2, 0, 0)));
            // An unusable or missing document gives null instead of an exception.
            Assert.Null(LatestAppInstaller.DownloadLatestInfo(Url("bad.json"), clientInfo, app, appData));
            Assert.Null(LatestAppInstaller.DownloadLatestInfo(Url("missing.json"), clientInfo, app, appData));
        }

        [Fact]
        public void DownloadUsesTheNextMirrorResumesAndChecks()
        {
            // The values i*7 wrap into bytes, giving 300,000 bytes that are not all alike.
            byte[] content = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(Dir, "data.bin"), content);
            File.WriteAllBytes(Path.Combine(Dir, "md5.bin"), content);
            string md5 = LatestAppInstaller.CalculateMD5(Path.Combine(Dir, "md5.bin"));
            string target = Path.Combine(TestUtils.NewTempDir(), "data.bin");
            var reports = new List<DownloadProgress>();

            // The first mirror is missing, so the download must move on to the second and report
            // the full size at the end.
            Assert.True(FileDownloader.Download(new[] { Url("missing.bin"), Url("data.bin") }, target, md5, new SyncProgress(reports.Add)));
            Assert.Equal(content, File.ReadAllBytes(target));
            Assert.Contains(reports, r => r.BytesDownloaded == content.Length && r.TotalSize == content.Length);

            // A cut ".part" file is resumed; a download without a progress reporter counts too.
            File.Delete(target);
            // The first 1000 bytes are left as a ".part" file, so the download starts from an
            // existing partial file.
            File.WriteAllBytes(target + ".part", content.Take(1000).ToArray());
            Assert.True(FileDownloader.Download(new[] { Url("data.bin") }, target, md5, maxRetries: 1));
            Assert.Equal(content, File.ReadAllBytes(target));
            // A server that advertises ranges but sends the whole file: the file is written anew.
            File.Delete(target);
            File.WriteAllBytes(target + ".part", content.Take(1000).ToArray());
            Assert.True(FileDownloader.Download(new[] { Url("data.bin?full") }, target, md5, maxRetries: 1));
            Assert.Equal(content, File.ReadAllBytes(target));

            // An installer without a trusted signature never takes its final name.
            File.WriteAllBytes(Path.Combine(Dir, "Unsigned_Setup.exe"), content);
            string unsigned = Path.Combine(TestUtils.NewTempDir(), "Unsigned_Setup.exe");
            Assert.False(FileDownloader.Download(new[] { Url("Unsigned_Setup.exe") }, unsigned));
            Assert.False(File.Exists(unsigned));

            File.Delete(target);
            // With a wrong MD5 the download fails, and neither the final file nor the ".part" file
            // is left behind.
            Assert.False(FileDownloader.Download(new[] { Url("data.bin") }, target, md5: "0123"));
            Assert.False(File.Exists(target) || File.Exists(target + ".part"));
            // A token that is already cancelled makes the download fail.
            Assert.False(FileDownloader.Download(new[] { Url("data.bin") }, target, new CancellationToken(true)));
            // Sizes use 1024-based units: 1.5 × 1024 × 1024 bytes prints as "1.5 MB".
            Assert.Equal("1.5 MB", DownloadProgress.ToHumanReadableSize(1.5 * 1024 * 1024, CultureInfo.InvariantCulture));
        }

        [Fact]
        public void DownloadKeepsOtherInstallersOutsideASetupFolder()
        {
            File.WriteAllText(Path.Combine(Dir, "data.txt"), "data");
            string dir = Path.Combine(TestUtils.NewTempDir(), "setup files");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Other.exe"), "keep");
            File.WriteAllText(Path.Combine(dir, "Old_Setup.exe"), "remove");

            // The download into a folder holding other files removes the one ending in
            // "_Setup.exe" and keeps Other.exe.
            Assert.True(FileDownloader.Download(new[] { Url("data.txt") }, Path.Combine(dir, "data.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "Other.exe")));
            Assert.False(File.Exists(Path.Combine(dir, "Old_Setup.exe")));
        }

        /// <summary>
        /// This has to be called before the dialog call that blocks. The task waits up to 30
        /// seconds for a named button whose handle exists, then clicks it on the UI thread, running
        /// beforeClick first so the form can be read. If no button appears, nothing is clicked.
        /// </summary>
        private static void ClickWhenShown(string buttonName, Action<Button> beforeClick = null)
        {
            Task.Run(() =>
            {
                Button button = null;
                // The open forms are copied to an array because another thread may open or close
                // forms during the search.
                TestUtils.WaitUntil(() => (button = Application.OpenForms.OfType<Form>().ToArray()
                    .Select(f => f.Controls.Find(buttonName, true).OfType<Button>().FirstOrDefault()).FirstOrDefault(b => b != null && b.IsHandleCreated)) != null, 30000);
                button?.BeginInvoke(new Action(() =>
                {
                    beforeClick?.Invoke(button);
                    button.PerformClick();
                }));
            });
        }

        /// <summary>Closes every message box shown until the returned source is cancelled.</summary>
        private static CancellationTokenSource CloseMessageBoxes(List<string> texts)
        {
            // Every 100 ms this task closes any open form whose type name contains "MessageBox",
            // and records the box's Text first so the test can assert on it.
            var cts = new CancellationTokenSource();
            Task.Run(() =>
            {
                while (!cts.IsCancellationRequested)
                {
                    foreach (Form box in Application.OpenForms.OfType<Form>().ToArray().Where(f => f.GetType().Name.Contains("MessageBox") && f.IsHandleCreated))
                    {
                        texts.Add(box.Text);
                        box.BeginInvoke(new Action(box.Close));
                    }
                    Thread.Sleep(100);
                }
            });
            return cts;
        }

        [Fact]
        public void UpdateDownloaderShowsTheReleaseAndStartsTheInstaller()
        {
            var app = new App();
            byte[] installer = ServeInstaller("Product_Setup.exe");
            // There are two changelog entries, so the test can check that the entry at or below
            // the installed version is left out.
            File.WriteAllText(Path.Combine(Dir, "changelog.json"),
                "[{ 'version': '1.1', 'date': '2026-01-10', 'text': { 'en-US': 'Older fix' } }, { 'version': '1.2', 'date': '2026-01-31', 'text': { 'en-US': 'New feature', 'de-DE': 'Neu' } }]");
            Assert.True(Changelog.TryDownloadFrom(Url("changelog.json"), app, out Changelog changelog));
            // The lower bound is exclusive and the upper bound inclusive: between 1.1 and 1.2,
            // only 1.2 is listed.
            Assert.Equal(new[] { "1.2" }, changelog.GetEntriesAfter(new Version(1, 1), new Version(1, 2)).Select(e => e.Version.ToString()));
            LatestAppInstaller release = Release("1.2", LatestAppInstaller.CalculateMD5(Path.Combine(Dir, "Product_Setup.exe")), Url("Product_Setup.exe"));
            string downloads = TestUtils.NewTempDir();

            string shownText = null;
            // Before "No" is clicked, the changelog text box is read, to check which entries the
            // dialog showed.
            ClickWhenShown("No_Button", no => shownText = no.FindForm().Controls.Find("Changelog_TextBox", true)[0].Text);
            Assert.Equal(UpdateResult.UserCancelled, UpdaterForm.ShowUpdateDownloader(release, downloads, app, changelog, new Version(1, 1), downloads, null));
            Assert.Contains("New feature", shownText);
            Assert.DoesNotContain("Older fix", shownText);

            ClickWhenShown("Yes_Button");
            // After "Yes", the installer is downloaded from the single mirror into the downloads
            // folder and started.
            Assert.Equal(UpdateResult.SetupDownloadedAndStarted, UpdaterForm.ShowUpdateDownloader(release, downloads, app, changelog, new Version(1, 1), downloads, null));
            Assert.Equal(installer, File.ReadAllBytes(Path.Combine(downloads, "Product_Setup.exe")));

            // An installer that ends without showing a window counts as started too.
            Environment.SetEnvironmentVariable("STUB_INSTALLER_QUIET", "1");
            UpdateResult quiet = UpdateResult.Error;
            // The dialog runs on its own background STA thread, so a hang cannot keep the test
            // process alive. The click is queued before the thread starts.
            var ui = new Thread(() => quiet = UpdaterForm.ShowUpdateDownloader(release, downloads, app, changelog, new Version(1, 1), downloads, null)) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ClickWhenShown("Yes_Button");
            ui.Start();
            Assert.True(ui.Join(30000));
            // The variable is cleared so later installers show a window again.
            Environment.SetEnvironmentVariable("STUB_INSTALLER_QUIET", null);
            Assert.Equal(UpdateResult.SetupDownloadedAndStarted, quiet);

            var boxes = new List<string>();
            using (CancellationTokenSource closer = CloseMessageBoxes(boxes))
            {
                ClickWhenShown("Yes_Button");
                // The missing mirror makes the download fail. The "Download failed" box is closed
                // by the background closer, and the result is Error; a null changelog is accepted.
                Assert.Equal(UpdateResult.Error, UpdaterForm.ShowUpdateDownloader(Release("1.2", "00", Url("missing.exe")), TestUtils.NewTempDir(), app, null, new Version(1, 1), downloads, null));
                closer.Cancel();
            }
            Assert.Contains("Download failed", boxes);
            Assert.Equal("en-US", UpdaterForm.GetDefaultLanguage().Name);
        }

        [Fact]
        public void OnlineInstallerInfoReadsTheProductFromTheFileName()
        {
            var app = new App();
            // The update server is pointed at this test's folder. The setting is static, so the
            // finally block resets it.
            OnlineInstallerInfo.UpdateServerUrlOverride = Url("");
            try
            {
                Release("1.4", "dd", "http://mirror/DynaTree_Setup.exe").SaveTo(Path.Combine(Dir, "update.json"));
                // A copy suffix such as " (1)" in the file name does not stop the product from
                // being read.
                OnlineInstallerInfo info = OnlineInstallerInfo.FromFileName("dynatree_OnlineInstaller (1)", app, TestUtils.NewTempDir());

                Assert.Null(info.InstalledVersion);
                // The changelog URL is built from the server URL plus "changelog.json".
                Assert.Equal(Url("changelog.json"), info.ChangelogUrl);
                // On failure, the warnings and errors the updater logged become the assertion
                // message.
                Assert.True(info.DownloadUpdateJson(app, TestUtils.NewTempDir())?.Version.ToString() == "1.4", string.Join("\n", app.Log));
                // A name without the expected parts throws the format exception.
                Assert.Throws<OnlineInstallerInfo.UnknownFileNameFormatException>(() => OnlineInstallerInfo.FromFileName("Setup", app, TestUtils.NewTempDir()));
            }
            finally
            {
                OnlineInstallerInfo.UpdateServerUrlOverride = null;
            }
        }

        /// <summary>
        /// The callback runs synchronously on the downloading thread, and the lock stops concurrent
        /// calls to List.Add.
        /// </summary>
        private class SyncProgress : IProgress<DownloadProgress>
        {
            private readonly Action<DownloadProgress> report;
            public SyncProgress(Action<DownloadProgress> report) => this.report = report;
            public void Report(DownloadProgress value)
            {
                lock (this) report(value);
            }
        }
    }
}
