/*
 * Shows an application update dialog, downloads the chosen installer and starts it. The two static
 * Show methods build the form through its private constructor, fill its fields, show it, and turn
 * the closing DialogResult into an UpdateResult. When the form loads, an online installer first
 * fetches its update info and changelog on a background task and posts them back to the UI thread;
 * otherwise the "update found" content appears at once. Choosing Yes creates the cancellation
 * source, swaps in the download control and downloads on a background task, while the progress
 * timer passes reported progress to OnUpdateProgress. The shared UpdaterFormState records the
 * result and closes the form from these paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zennorio.WinForms.Utils;
using Zennorio.Utils;

namespace Zennorio.Updater2.Gui
{
    /// <summary>
    /// Dialog for displaying application update info and downloading/executing installer.
    /// </summary>
    /// <remarks>
    /// Instantiate only by calling static method <see cref="ShowUpdateDownloader(LatestAppInstaller, string, IUpdaterIntegration, Changelog, Version, string, Form, bool)"/>
    /// WORKAROUND: Keyword '<c>new</c>' is not allowed on 'UpdaterForm' instances.
    /// </remarks>
    public partial class UpdaterForm : Form
    {
        /// <summary>
        /// With a zero parent and null class and title, each call returns the top-level window
        /// after the given one, and zero once none remain.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindowEx(IntPtr parentWindow, IntPtr previousChildWindow, string windowClass, string windowTitle);

        /// <summary>
        /// Writes into the out parameter the id of the process that created the window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowThreadProcessId(IntPtr window, out int process);

        /// <summary>
        /// Only the static Show methods call this, and they assign app, versions and installer
        /// fields before the form is shown, because the Load handler reads them.
        /// </summary>
        private UpdaterForm(string appDirPath, bool dpiAware)
        {
            // Runs first so the designer's Font scaling is in place before the DPI override below
            // replaces it.
            InitializeComponent();
            appDataDirPath = appDirPath;
            // The state object is given this form; result setting and closing for the dialog go
            // through it.
            state = new UpdaterFormState(this);

            // The timer is given OnUpdateProgress as its callback; during a download, progress
            // values reach it through SetLastProgress.
            progressTimer = new ProgressTimer(this, OnUpdateProgress);
            progressTimer.Interval = 500;

            // Only a DPI-aware host switches the form to Dpi scaling; ChangeFormContentTo does the
            // same for each content control it adds.
            IsDpiAware = dpiAware;
            if (IsDpiAware)
                AutoScaleMode = AutoScaleMode.Dpi;
        }

        #region Scaling fix

        internal bool IsDpiAware { get; }

        /// <summary>
        /// Takes the larger of horizontal and vertical DPI, read from a Graphics made for the
        /// control.
        /// </summary>
        internal static float GetDpi(Control control)
        {
            //Calculate and get DPI same as AutoScaleMode.Dpi does.
            using (Graphics g = control.CreateGraphics())
                return Math.Max(g.DpiX, g.DpiY);
        }

        /// <summary>
        /// 96 DPI is the unscaled baseline, so a size of 10 at 144 DPI becomes 15.
        /// </summary>
        internal static double DpiScale(double size, double dpi) => size * (dpi / 96);

        /// <summary>
        /// Rounds up, so for example 10 at 120 DPI gives 12.5 and then 13.
        /// </summary>
        internal static int DpiScale(int size, double dpi) => (int) Math.Ceiling(DpiScale((double) size, dpi));

        /// <summary>
        /// Width and height are scaled and rounded up separately.
        /// </summary>
        internal static Size DpiScale(Size size, double dpi) => new Size(DpiScale(size.Width, dpi), DpiScale(size.Height, dpi));

        #endregion

        /// <summary>
        /// The directory downloaded installer should be saved at.
        /// </summary>
        /// <exception cref="InvalidOperationException">Download directory hasn't been supplied.</exception>
        /// <exception cref="ArgumentException">Given directory is an empty string (or null).</exception>
        public string DownloadDirectoryPath
        {
            // Reading the path before a Show method has assigned it throws instead of returning
            // null.
            get => downloadDirectoryPath ?? throw new InvalidOperationException();
            private set
            {
                // Null and empty are both rejected, so an empty download directory fails in the
                // Show method.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException();

                downloadDirectoryPath = value;
            }
        }

        /// <summary>
        /// Shows <see cref="UpdaterForm"/> to inform user about available online installer update.
        /// </summary>
        /// <param name="downloadDirectoryPath">Directory to start download installer into, if new update downloading has been started.</param>
        /// <param name="app"><see cref="IUpdaterIntegration"/> of current application.</param>
        /// <param name="appDataDirPath">Zennorio's AppData directory or null to use default location.</param>
        /// <param name="showAsMainForm">True if dialog should form itself as main form of application and should call Application.Run on it.</param>
        /// <param name="appIsDpiAware">Indicates whether main application (hosting this dialog) is high DPI aware.</param>
        /// <returns>Result of update operation.</returns>
        public static UpdateResult ShowOnlineInstaller(string downloadDirectoryPath, IUpdaterIntegration app, string appDataDirPath, bool showAsMainForm, bool appIsDpiAware = false)
        {
            // Checked outside the try because every catch handler below logs through app.
            if (app == null)
                throw new ArgumentNullException(nameof(app));

            try
            {
                // Parses the running executable's file name to identify the app and its installed
                // version; a name it can't parse raises the exception handled below.
                OnlineInstallerInfo installerInfo = OnlineInstallerInfo.FromFileName(CurrentExeFileNameWithoutExt, app, appDataDirPath);

                // Installer and changelog start null and are filled in after the background fetch;
                // a non-null onlineInstallerInfo is what makes Load fetch first.
                var dialog = new UpdaterForm(appDataDirPath, appIsDpiAware);
                dialog.app = app;
                dialog.changelog = null;
                dialog.currentAppVersion = installerInfo.InstalledVersion;
                dialog.latestInstaller = null;
                dialog.DownloadDirectoryPath = downloadDirectoryPath;
                dialog.onlineInstallerInfo = installerInfo;
                dialog.showAsMainForm = showAsMainForm;

                DialogResult result;
                // As the main form, Application.Run runs the message loop until the form closes
                // and returns no DialogResult, so the result is read from the state instead.
                if (showAsMainForm)
                {
                    Application.Run(dialog);
                    // As the main form, the result is the one the form's state was given when it
                    // closed.
                    result = dialog.state.FormResult;
                }
                else
                    result = dialog.ShowDialog();

                // No and Cancel both count as user cancellation, OK means the installer was
                // started and Abort means download or start failed; any other value throws and is
                // turned into Error by the general catch below.
                switch (result)
                {
                    case DialogResult.No:
                        return UpdateResult.UserCancelled;
                    case DialogResult.Cancel:
                        return UpdateResult.UserCancelled;
                    case DialogResult.OK:
                        return UpdateResult.SetupDownloadedAndStarted;
                    case DialogResult.Abort:
                        return UpdateResult.Error;
                    default:
                        throw new NotImplementedException($"Unexpected {nameof(DialogResult)}: {result}!");
                }
            }
            catch (OnlineInstallerInfo.UnknownFileNameFormatException ex)
            {
                // The user is asked not to rename the file, because the file name is the only
                // source of what to install.
                app.LogError("Failed to parse online installer file name!", ex);
                MessageBox.Show("Unable to determine which application to install from online installer file name! Please do not rename the online installer downloaded.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return UpdateResult.Error;
            }
            catch (WebException ex)
            {
                // Network failures get their own log text; the result is the same Error as other
                // failures.
                app.LogWarning("Search for updates failed! (network issue)", ex);
                return UpdateResult.Error;
            }
            catch (Exception ex)
            {
                app.LogWarning("Search for updates failed!", ex);
                return UpdateResult.Error;
            }
        }

        /// <summary>
        /// Shows <see cref="UpdaterForm"/> to inform user about available update.
        /// </summary>
        /// <param name="latestInstaller">Mirror URLs etc. of installer to update to.</param>
        /// <param name="downloadDirectoryPath">Directory to start download installer into.</param>
        /// <param name="app"><see cref="IUpdaterIntegration"/> of current application.</param>
        /// <param name="changelog">Changelog of application. Information will be displayed in expandable part of dialog.</param>
        /// <param name="appDataDirPath">Zennorio's AppData directory or null to use default location.</param>
        /// <param name="clampToScreenOf">
        /// Screen of given <see cref="Form"/> should be clamped to fit inside.
        /// In order to succeed, this should be an instance of the currently running application.
        /// </param>
        /// <param name="appIsDpiAware">Indicates whether main application (hosting this dialog) is high DPI aware.</param>
        /// <returns>Result of update operation.</returns>
        public static UpdateResult ShowUpdateDownloader(LatestAppInstaller latestInstaller, string downloadDirectoryPath, IUpdaterIntegration app, Changelog changelog, Version currentAppVersion, string appDataDirPath, Form clampToScreenOf, bool appIsDpiAware = false)
        {
            // These argument checks sit outside the try, so the caller receives the exceptions
            // instead of an Error result.
            if (latestInstaller == null)
                throw new ArgumentNullException(nameof(latestInstaller));

            if (app == null)
                throw new ArgumentNullException(nameof(app));

            if (currentAppVersion == null)
                throw new ArgumentNullException(nameof(currentAppVersion));

            try
            {
                var dialog = new UpdaterForm(appDataDirPath, appIsDpiAware);
                dialog.app = app;
                dialog.changelog = changelog;
                dialog.currentAppVersion = currentAppVersion;
                dialog.latestInstaller = latestInstaller;
                dialog.DownloadDirectoryPath = downloadDirectoryPath;
                // A null onlineInstallerInfo makes Load skip the fetch and show the update offer
                // immediately.
                dialog.onlineInstallerInfo = null;
                dialog.showAsMainForm = false;

                // The rectangle is clamped to the screen of the given form, or via ClampToScreen
                // with null when none is given, and applied before Load so the dialog opens there.
                WindowRect windowRect = WindowRect.From(dialog);

                if (clampToScreenOf != null)
                    windowRect = windowRect.ClampToScreenOf(clampToScreenOf);
                else
                    windowRect = windowRect.ClampToScreen(null);

                windowRect.ApplyToBeforeFormLoad(dialog);

                // The result mapping matches the online installer path.
                var result = dialog.ShowDialog();
                switch (result)
                {
                    case DialogResult.No:
                        return UpdateResult.UserCancelled;
                    case DialogResult.Cancel:
                        return UpdateResult.UserCancelled;
                    case DialogResult.OK:
                        return UpdateResult.SetupDownloadedAndStarted;
                    case DialogResult.Abort:
                        return UpdateResult.Error;
                    default:
                        throw new NotImplementedException($"Unexpected {nameof(DialogResult)}: {result}!");
                }
            }
            catch (WebException ex)
            {
                // Network failures get their own log text before returning Error.
                app.LogWarning("Search for updates failed! (network issue)", ex);
                return UpdateResult.Error;
            }
            catch (Exception ex)
            {
                app.LogWarning("Search for updates failed!", ex);
                return UpdateResult.Error;
            }
        }

        private readonly ProgressTimer progressTimer;
        /// <summary>
        /// Stays null until the user chooses Yes; FormClosing uses null to mean that no download
        /// was started.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Set when the download content is created and read by OnUpdateProgress.
        /// </summary>
        private DownloadUpdateControl downloadControl;
        private string downloadDirectoryPath;
        /// <summary>
        /// Started with the download; estimated time is hidden until five seconds have passed on
        /// it.
        /// </summary>
        private Stopwatch downloadStopwatch;
        private LatestAppInstaller latestInstaller;
        private readonly UpdaterFormState state;
        private IUpdaterIntegration app;
        private readonly string appDataDirPath;
        private Changelog changelog;
        private Version currentAppVersion;
        /// <summary>
        /// Non-null only on the online installer path, where it drives the update info fetch.
        /// </summary>
        private OnlineInstallerInfo onlineInstallerInfo;
        internal bool showAsMainForm;

        private void UpdaterForm_Load(object sender, EventArgs e)
        {
            // BeginDownloadUpdateJson replaces this translated title with the executable's name on
            // the online path.
            Text = Translations.GetTranslation(app, "Updater", "Title");

            BringToFront();
            Focus();

            // allow future encrypted requests
            ZennorioUtils.TryApplyWin7TlsFix(out _);

            // Chooses between fetching update info first and showing the offer directly from the
            // fields set by ShowUpdateDownloader.
            if (onlineInstallerInfo != null)
                BeginDownloadUpdateJson(appDataDirPath);
            else
                OnUpdateJsonDownloaded();
        }

        /// <summary>
        /// Entry assembly location, e.g. a path ending in "Setup.exe" gives "Setup".
        /// </summary>
        private static string CurrentExeFileNameWithoutExt => Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);

        private void BeginDownloadUpdateJson(string appDataDirPath)
        {
            Text = CurrentExeFileNameWithoutExt;

            // The checking control replaces any current content until a result arrives.
            var checkingUpdateControl = ChangeFormContentTo<CheckingUpdatesControl>();
            checkingUpdateControl.Text = "Connecting to Zennorio server...";

            // The network work runs on the thread pool, and the result handler marshals itself
            // back to the UI thread.
            Task.Run(() =>
            {
                try
                {
                    LatestAppInstaller installer = onlineInstallerInfo.DownloadUpdateJson(app, appDataDirPath);
                    Changelog changelog = null;
                    // A changelog is only fetched when an installer was found and a URL is given;
                    // the boolean TryDownloadFrom returns is ignored and its out value is passed
                    // on as is.
                    if (installer != null && !string.IsNullOrEmpty(onlineInstallerInfo.ChangelogUrl))
                        Changelog.TryDownloadFrom(onlineInstallerInfo.ChangelogUrl, app, out changelog);
                    OnUpdateJsonDownloaded(installer, changelog);
                }
                catch (Exception ex)
                {
                    app.LogError("BeginDownloadUpdateJson failed!", ex);

                    // The error message and the close are posted to the form's thread because this
                    // catch runs on the pool thread.
                    this.TryBeginInvokeIfRequired(() =>
                    {
                        ShowOnlineInstallerFailedMessage(ex);
                        Close();
                    });
                }
            });
        }

        private void OnUpdateJsonDownloaded(LatestAppInstaller latestInstaller, Changelog changelog)
        {
            // Called from the background task, so all work is marshalled onto the UI thread.
            this.TryBeginInvokeIfRequired(() =>
            {
                try
                {
                    // With no installer the form stays open showing a failure text; closing it
                    // then ends up in FormClosing with no cancellation source, giving Cancel.
                    if (latestInstaller == null)
                    {
                        var checkingUpdateControl = FindCurrentFormContent<CheckingUpdatesControl>();
                        if (checkingUpdateControl != null)
                            checkingUpdateControl.Text = "Connection failure.";

                        BringToFront();
                        Focus();
                        return;
                    }

                    // When no current version is known, the latest is used, which makes the
                    // comparison in the parameterless overload pick the installing-version
                    // message.
                    if (currentAppVersion == null)
                        currentAppVersion = latestInstaller.Version;

                    app.LogWarning($"Succesful download of update.json file. Current version: {currentAppVersion}. Installing: {latestInstaller.Version}.", null);
                    this.changelog = changelog;
                    this.latestInstaller = latestInstaller;
                    // The fields are stored first because the parameterless overload reads them.
                    OnUpdateJsonDownloaded();
                }
                catch (Exception ex)
                {
                    app.LogError("OnUpdateJsonDownloaded failed!", ex);
                    ShowOnlineInstallerFailedMessage(ex);
                    Close();
                }
            });
        }

        /// <summary>
        /// Shows the exception's type name and message under a fixed line, captioned with the
        /// form's current title.
        /// </summary>
        private void ShowOnlineInstallerFailedMessage(Exception ex) => MessageBox.Show(this, "Installer download failed!" + Environment.NewLine + Environment.NewLine + ex.GetType().Name + ": " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);

        /// <summary>
        /// Needs latestInstaller and currentAppVersion to be set, which both Load paths ensure
        /// before calling it.
        /// </summary>
        private void OnUpdateJsonDownloaded()
        {
            // Version's == compares values, so an equal version selects the installing message and
            // a different one the new-version message.
            string message = currentAppVersion == latestInstaller.Version ?
                Translations.GetTranslation(app, "Updater", "InstallingVersion_Message") :
                Translations.GetTranslation(app, "Updater", "NewVersionDetected_Message");

            var updateFoundMessage = ChangeFormContentTo<UpdateFoundMessageControl>();
            // The message format gets the version as {0} and the release date, converted to local
            // time and shown as a short date, as {1}, formatted with the app's language.
            updateFoundMessage.Message = string.Format(app.CurrentLanguage, message, latestInstaller.Version, latestInstaller.ReleaseDate.ToLocalTime().ToShortDateString());

            if (changelog == null)
                updateFoundMessage.SetNoChangelog();
            else
                updateFoundMessage.SetChangelog(changelog.GetEntriesAfter(currentAppVersion, latestInstaller.Version), app.CurrentLanguage);

            updateFoundMessage.SetButtonTexts(Translations.GetTranslation(app, "Common", "Yes"), Translations.GetTranslation(app, "Common", "No"));
            // The form is closed only when the state accepts No as its result.
            updateFoundMessage.NoClick += (s, ee) =>
            {
                if (state.TrySetFormResult(DialogResult.No))
                    state.CloseForm();
            };
            updateFoundMessage.YesClick += (s, ee) =>
            {
                // From here on, closing the form goes through CancelDownloadInProgress and the
                // state's AllowFormClose check.
                cts = new CancellationTokenSource();

                var downloadControl = ChangeFormContentTo<DownloadUpdateControl>();
                // Kept in a field so the timer callback can update it.
                this.downloadControl = downloadControl;
                downloadControl.Padding = new Padding(5);
                downloadControl.Bytes = string.Empty;
                downloadControl.Speed = string.Empty;
                downloadControl.CancelText = Translations.GetTranslation(app, "Common", "Cancel");
                downloadControl.CancelClick += (ss, eee) =>
                {
                    CancelDownloadInProgress();
                };

                string downloadPath = Path.Combine(DownloadDirectoryPath, GetFileNameFromUrl(latestInstaller.Mirrors[0]));

                downloadControl.Title = Path.GetFileName(downloadPath);
                downloadControl.Message = Translations.GetTranslation(app, "Updater", "DownloadingLabel");
                downloadControl.Time = string.Empty;
                downloadControl.ProgressValue = 0;
                // Marquee until a progress report with a known total size arrives.
                downloadControl.ProgressStyle = ProgressBarStyle.Marquee;

                progressTimer.Start();
                downloadStopwatch = Stopwatch.StartNew();
                // Reports go to the timer rather than straight to the controls; the timer passes
                // them on to OnUpdateProgress.
                var progress = new Progress<DownloadProgress>(value => progressTimer.SetLastProgress(value));

                // The download runs in the background; each UI change from it is posted back.
                Task.Factory.StartNew(() =>
                {
                    bool downloadSuccess;
                    Exception downloadEx = null;
                    // All mirrors are given, together with the expected MD5, the cancellation
                    // token and up to 3 retries; a thrown exception is kept for the failure
                    // message.
                    try { downloadSuccess = FileDownloader.Download(latestInstaller.Mirrors, downloadPath, cts.Token, md5: latestInstaller.MD5, progress: progress, maxRetries: 3); }
                    catch (Exception ex)
                    {
                        downloadEx = ex;
                        app.LogError("Failed to download installer!", ex);
                        downloadSuccess = false;
                    }

                    // Stopped on both success and failure so no further progress updates happen.
                    progressTimer.Stop();

                    if (downloadSuccess)
                    {
                        // Only the label update is posted; starting the installer stays on this
                        // background thread.
                        this.TryBeginInvokeIfRequired(() =>
                        {
                            downloadControl.Message = Translations.GetTranslation(app, "Updater", "InstallingLabel");
                            downloadControl.Time = string.Empty;
                            downloadControl.Bytes = string.Empty;
                            downloadControl.Speed = string.Empty;
                        });

                        // The verb needs shell execute to take effect.
                        var info = new ProcessStartInfo() { FileName = downloadPath, UseShellExecute = true };
                        // Major version 6 and above (Vista and later) get the elevation verb.
                        if (Environment.OSVersion.Version.Major >= 6)
                            info.Verb = "runas"; //used to ask for admin rights on setup run

                        // Blocks this task until the installer shows a window or exits.
                        var installer = StartProcessAndWaitForMainWindow(info, app, out string installerNotStartedErrorMessage);
                        if (installer == null)
                        {
                            this.TryBeginInvokeIfRequired(() =>
                            {
                                string messageTitle = Translations.GetTranslation(app, "Common", "Error");
                                string messageText = Translations.GetTranslation(app, "Updater", "InstallerStartError") + ": " + installerNotStartedErrorMessage;

                                MessageBox.Show(this, messageText, messageTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                // Abort maps to UpdateResult.Error in the Show methods.
                                state.FormResult = DialogResult.Abort;
                                state.CloseForm();
                            });
                        }
                        else
                        {
                            // OK maps to SetupDownloadedAndStarted in the Show methods.
                            state.FormResult = DialogResult.OK;
                            state.CloseForm();
                        }
                    }
                    else
                    {
                        // A requested cancellation separates a user cancel, with no message, from
                        // a real failure.
                        if (!cts.IsCancellationRequested)
                        {
                            // The failure message adds the short exception description when the
                            // download threw instead of returning false.
                            state.TrySetFormResult(DialogResult.Abort);
                            string message = Translations.GetTranslation(app, "Updater", "DownloadFailed_Message");
                            if (downloadEx != null)
                                message += Environment.NewLine + Environment.NewLine + GetShortExceptionDescription(downloadEx);
                            this.TryBeginInvokeIfRequired(() =>
                            {
                                MessageBox.Show(this, message, Translations.GetTranslation(app, "Updater", "DownloadFailed_Title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            });
                        }
                        else
                            state.TrySetFormResult(DialogResult.Cancel);

                        // Runs for both failure and cancellation; the failure message was already
                        // posted before this close.
                        state.CloseForm();
                    }
                });
            };
        }

        /// <summary>
        /// Builds a "Type(status): message" line, then each inner exception's description on its
        /// own line, indented four more spaces per level.
        /// </summary>
        private static string GetShortExceptionDescription(Exception ex, string indentation = "")
        {
            if (ex == null)
                return null;

            Exception[] innerExceptions = Array.Empty<Exception>();
            // An AggregateException contributes all of its inner exceptions; any other exception
            // contributes at most its single InnerException.
            if (ex is AggregateException aggregateException && aggregateException.InnerExceptions.Count > 0)
                innerExceptions = aggregateException.InnerExceptions.ToArray();
            else if (ex.InnerException != null)
                innerExceptions = new[] { ex.InnerException };

            string netExInfo = string.Empty;
            if (ex is WebException netEx)
            {
                // A WebException adds its status, e.g. "WebException(Timeout): ...".
                netExInfo = $"({netEx.Status})";
            }

            string description = indentation + ex.GetType().Name + netExInfo + ": " + ex.Message;
            if (innerExceptions.Length == 0)
                return description;

            // Duplicate descriptions are merged case-insensitively and kept in order of first
            // appearance, e.g. A, a, B gives the lines A and B.
            var innerExceptionMessages = (from t in innerExceptions
                                          .Select((ie, idx) => Tuple.Create(idx, GetShortExceptionDescription(ie, indentation + "    ")))
                                          .GroupBy(t => t.Item2, StringComparer.OrdinalIgnoreCase)
                                          .OrderBy(g => g.Min(t => t.Item1))
                                              select t.Key).ToArray();

            return description + Environment.NewLine + string.Join(Environment.NewLine, innerExceptionMessages);
        }

        /// <summary>
        /// Before Yes, closing is always allowed and Cancel is offered as the result; after Yes,
        /// closing cancels the download and proceeds only when the state allows it.
        /// </summary>
        private void UpdaterForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (cts == null)
            {
                state.TrySetFormResult(DialogResult.Cancel);
                e.Cancel = false;
                return;
            }

            CancelDownloadInProgress();

            e.Cancel = !state.AllowFormClose;
        }

        /// <summary>
        /// The cancellation source is null until Yes, hence the null-conditional call.
        /// </summary>
        private void CancelDownloadInProgress()
        {
            cts?.Cancel();
            progressTimer?.Stop();
        }

        /// <summary>
        /// Skipped when the form has no handle or has been disposed.
        /// </summary>
        private void OnUpdateProgress(DownloadProgress progress)
        {
            if (!IsHandleCreated || IsDisposed)
                return;

            // A total size of zero or less means it is unknown, so only the marquee is shown and
            // the text fields are cleared.
            if (progress.TotalSize > 0)
            {
                downloadControl.ProgressStyle = ProgressBarStyle.Continuous;
                // Percent is rounded and clamped to 0..100, e.g. 3,000,000 of 12,000,000 bytes
                // gives 25.
                downloadControl.ProgressValue = Math.Max(0, Math.Min(100, (int)Math.Round(progress.BytesDownloaded * 100.0 / progress.TotalSize)));
                downloadControl.Bytes = DownloadProgress.ToHumanReadableSize(progress.BytesDownloaded, CultureInfo.CurrentCulture) + " / " + DownloadProgress.ToHumanReadableSize(progress.TotalSize, CultureInfo.CurrentCulture);
                // A speed that is NaN, infinite or not positive leaves the speed text empty.
                if (double.IsNaN(progress.DownloadSpeed) || double.IsInfinity(progress.DownloadSpeed) || progress.DownloadSpeed <= 0)
                    downloadControl.Speed = string.Empty;
                else
                    downloadControl.Speed = DownloadProgress.ToHumanReadableSize(progress.DownloadSpeed, CultureInfo.CurrentCulture) + "/sec";

                // No estimate is shown when it is zero or less, or during the first five seconds
                // of the download.
                if (progress.EstimatedTimeRemaining <= TimeSpan.Zero || downloadStopwatch.Elapsed <= TimeSpan.FromSeconds(5))
                    downloadControl.Time = string.Empty;
                else
                {
                    // One second is added before truncating, e.g. 59.6 s becomes 60.6 s and shows
                    // 1 minute 0 seconds.
                    TimeSpan timeRemainingEst = progress.EstimatedTimeRemaining + TimeSpan.FromSeconds(1);
                    // From one hour on, hours and minutes are shown, e.g. 2 h 5 m 30 s gives 2 and
                    // 5; below that, minutes and seconds.
                    if (timeRemainingEst.TotalMinutes >= 60)
                        downloadControl.Time = string.Format(CultureInfo.CurrentCulture, Translations.GetTranslation(app, "Updater", "TimeRemaining_HourMinute"), (int)timeRemainingEst.TotalHours, timeRemainingEst.Minutes);
                    else
                        downloadControl.Time = string.Format(CultureInfo.CurrentCulture, Translations.GetTranslation(app, "Updater", "TimeRemaining_MinuteSecond"), timeRemainingEst.Minutes, timeRemainingEst.Seconds);
                }
            }
            else
            {
                downloadControl.ProgressStyle = ProgressBarStyle.Marquee;
                downloadControl.Time = string.Empty;
                downloadControl.Bytes = string.Empty;
                downloadControl.Speed = string.Empty;
            }
        }

        /// <summary>
        /// Returns the first child control of that type, or null when there is none.
        /// </summary>
        private TControl FindCurrentFormContent<TControl>() where TControl : UserControl, new() => Controls.OfType<TControl>().FirstOrDefault();

        /// <summary>
        /// Disposes every current child, adds one new control docked to fill the form, and resumes
        /// layout in finally even when something throws.
        /// </summary>
        private TControl ChangeFormContentTo<TControl>() where TControl : UserControl, new()
        {
            try
            {
                SuspendLayout();
                // Always removes index 0 so the collection is not enumerated while it changes.
                while (Controls.Count != 0)
                {
                    var control = Controls[0];
                    Controls.RemoveAt(0);
                    control.Dispose();
                }
                TControl content = new TControl();

                content.Dock = DockStyle.Fill;

                if (IsDpiAware)
                    content.AutoScaleMode = AutoScaleMode.Dpi;

                Controls.Add(content);
                return content;
            }
            finally
            {
                ResumeLayout();
            }
        }

        /// <summary>
        /// Uri requires an absolute URL; LocalPath leaves out the query, so only the path's last
        /// segment is returned.
        /// </summary>
        private static string GetFileNameFromUrl(string url)
        {
            var uri = new Uri(url);
            return Path.GetFileName(uri.LocalPath);
        }

        private static Process StartProcessAndWaitForMainWindow(ProcessStartInfo startInfo, IUpdaterIntegration app, out string errorMessage)
        {
            errorMessage = null;
            Process process;
            try
            {
                process = Process.Start(startInfo);
            }
            catch (Win32Exception ex)
            {
                // A Win32Exception, such as the one raised when the user refuses elevation, is
                // reported through errorMessage and a null return.
                app.LogError("Failed to start installer process!", ex);
                errorMessage = ex.Message;
                return null;
            }

            // An installer that exits before it shows a window ends the wait too.
            while (!process.HasExited)
            {
                // Polled once per second until a window of the process is found.
                var processWindows = GetProcessWindows(process);
                if (processWindows != null && processWindows.Count > 0)
                    break;
                Thread.Sleep(1000);
            }

            // The process is returned even when it exited without showing a window.
            return process;
        }

        /// <summary>
        /// Walks all top-level windows and keeps those whose creator's id equals the process id.
        /// </summary>
        private static List<IntPtr> GetProcessWindows(Process process)
        {
            var windowHandles = new List<IntPtr>();

            IntPtr instance = IntPtr.Zero;
            do
            {
                // Each call continues from the previous handle; the loop ends when zero comes
                // back.
                instance = FindWindowEx(IntPtr.Zero, instance, null, null);
                GetWindowThreadProcessId(instance, out int processId);

                if (processId == process.Id)
                    windowHandles.Add(instance);
            }
            while (instance != IntPtr.Zero);

            return windowHandles;
        }

        /// <summary>
        /// Gets whether form is in design-mode.
        /// </summary>
        internal static bool IsInDesigner => false;

        /// <summary>
        /// Takes the default language for the current system from the translation set.
        /// </summary>
        public static CultureInfo GetDefaultLanguage() => Translations.AllTranslations.GetDefaultLanguageForCurrentSystem();
    }
}
