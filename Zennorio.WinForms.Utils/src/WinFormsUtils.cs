using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Zennorio.Translation3;
using Zennorio.Utils;
using Microsoft.Win32;

namespace Zennorio.WinForms.Utils
{
    /// <summary>
    /// Provides exception handling and translation for applications that need it.
    /// </summary>
    public static class WinFormsUtils
    {
        #region Constructor
        static WinFormsUtils()
        {
            // The static constructor runs once on first use of this class, so the translations are
            // loaded before any member is touched.
            Translations = AssemblyTranslations.FromEmbeddedTranslations(typeof(WinFormsUtils).Assembly,
                "Zennorio.WinForms.Utils.translations.csv",
                OnLanguageChanged);
            // The starting language follows the current culture; later changes arrive through
            // OnLanguageChanged.
            Translations.SetAppLanguage(CultureInfo.CurrentCulture);
        }
        #endregion

        #region Translation
        /// <summary>
        /// The Translations instance.
        /// </summary>
        public static AssemblyTranslations Translations { get; }

        /// <summary>
        /// Gets the current translation language.
        /// </summary>
        internal static CultureInfo CurrentLanguage => Translations.CurrentAssemblyLanguage;

        // Called by AssemblyTranslations.
        private static void OnLanguageChanged(TranslationDictionary translations)
        {
            try
            {
                // Strong subscribers are notified before the weak handlers; if one throws, the
                // weak handlers are skipped and the error is passed to RaiseUnhandledException.
                LanguageChanged?.Invoke();
                InvokeWeakLanguageChangedHandlers();
            }
            catch (Exception ex)
            {
                RaiseUnhandledException(ex);
            }
        }

        /// <summary>
        /// Gets the culture for number formatting.
        /// </summary>
        public static CultureInfo NumberCulture => CultureInfo.CurrentCulture;
        #endregion

        #region Events
        /// <summary>
        /// Event to notify when the application language has changed.
        /// </summary>
        public static event Action LanguageChanged;
        #endregion

        #region Weak language handlers
        /// <summary>
        /// Weak references keep registered handlers from being held alive by this static list; dead
        /// entries are removed on the next language change. The list object itself also serves as
        /// the lock.
        /// </summary>
        private static readonly List<WeakReference<IWeakLanguageChangedHandler>> weakLanguageChangedHandlers =
            new List<WeakReference<IWeakLanguageChangedHandler>>();

        /// <summary>
        /// Register for weak language changed notifications.
        /// </summary>
        public static void Register(IWeakLanguageChangedHandler handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            lock (weakLanguageChangedHandlers)
            {
                weakLanguageChangedHandlers.Add(new WeakReference<IWeakLanguageChangedHandler>(handler));
            }
        }

        private static void InvokeWeakLanguageChangedHandlers()
        {
            lock (weakLanguageChangedHandlers)
            {
                // The index only advances on a live entry, so the removal of a dead one doesn't
                // skip the entry that moves into its slot.
                for (var i = 0; i < weakLanguageChangedHandlers.Count;)
                {
                    var weakRef = weakLanguageChangedHandlers[i];
                    if (!weakRef.TryGetTarget(out var target))
                    {
                        weakLanguageChangedHandlers.RemoveAt(i);
                        continue;
                    }

                    // Handlers run while the lock is held, so a handler that calls Register on
                    // another thread's behalf could block; calling Register on the same thread
                    // re-enters the lock and lets the list grow during this loop.
                    target.OnLanguageChanged();
                    i++;
                }
            }
        }

        /// <summary>
        /// Interface for types that want to get granular language-change events through WeakLanguageChangedEvent.
        /// </summary>
        public interface IWeakLanguageChangedHandler
        {
            /// <summary>
            /// Called when the application language has changed.
            /// </summary>
            void OnLanguageChanged();
        }
        #endregion

        #region Unhandled exception handler
        /// <summary>
        /// Event to allow defining call site and current bounds as arguments, for easier debugging.<br />
        /// <b>NOTE:</b> Won't be called if any application-level unhandled exception handlers exist!
        /// </summary>
        public static event Action<(Exception Exception, string File, string Member, int Line)> UnhandledException;

        internal static void RaiseUnhandledException(Exception exception,
            [CallerFilePath]string file = "",
            [CallerMemberName]string member = "",
            [CallerLineNumber]int line = 0)
        {
            if (exception == null)
            {
                // A null exception is ignored, so the event never receives a null Exception.
                return;
            }

            try
            {
                // The caller info is filled in by the compiler at the call site, so callers should
                // not pass these arguments themselves.
                UnhandledException?.Invoke((exception, file, member, line));
            }
            catch (Exception exInner)
            {
                // A throwing subscriber must not escape from the error path, so it is logged
                // silently and, while debugging, breaks into the debugger.
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
                ZennorioUtils.RaiseSilentErrorLog("Failed to raise UnhandledException event!", exInner);
            }
        }
        #endregion

        #region FindMainForm
        // NOTE: The Application.OpenForms list does not necessarily return the main form first.
        // The main form is the first top-level (non-owned) form that is not disposed.
        // Assumes this method is executed on the UI thread (Desired).
        /// <summary>
        /// Attempts to get the main form.
        /// </summary>
        public static Form FindMainForm()
        {
            try
            {
                // Owned forms, forms with no handle yet and disposed forms are skipped; null is
                // returned when none is left.
                return Application.OpenForms
                    .OfType<Form>()
                    .Where(f => f.Owner == null && f.IsHandleCreated && !f.IsDisposed)
                    .FirstOrDefault();
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to find main form!", ex);
                return null;
            }
        }
        #endregion

        #region Kill Application
        /// <summary>
        /// Provider a clean application killing method that doesn't execute code like finally blocks, and thus doesn't abort due to throwing exceptions.
        /// </summary>
        public static void KillCurrentApplication(int exitCode = 1)
        {
            try
            {
                // Environment.Exit ends the process without running the caller's pending finally
                // blocks.
                Environment.Exit(exitCode);
            }
            catch (Exception ex)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to kill application!", ex);
            }
        }
        #endregion

        #region Invoke extensions
        // NOTE: Between the .InvokeRequired check and the actual call, the control can be disposed (deliberately or not).
        //       Control.Invoke()/BeginInvoke() then raise an ObjectDisposedException or InvalidOperationException,
        //       which are silently caught, so the delegate is either skipped or executed on the UI thread while the control exists.
        //       If the control isn't disposed, but just doesn't have a handle yet - delayUntilHandleCreated should be set to true.
        private const bool DefaultDelayUntilHandleCreated = false;

        /// <summary>
        /// Runs the delegate asynchronously on the UI thread, if the control is not disposed and has a handle.
        /// </summary>
        public static void TryBeginInvoke(Control control, Action guiAction, bool delayUntilHandleCreated = DefaultDelayUntilHandleCreated)
        {
            if (guiAction == null)
            {
                return;
            }
            // The outer call checks the control from the calling thread; the queued inner call
            // checks again on the UI thread, as the control may be disposed in between.
            TryInvokeDelegate_CallFromUI(control, () => control.BeginInvoke(new Action(() => TryInvokeDelegate_CallFromUI(control, guiAction, delayUntilHandleCreated))), delayUntilHandleCreated);
        }

        /// <summary>
        /// Runs the delegate on the UI thread, invoking when required, if the control is not disposed and has a handle.
        /// </summary>
        public static void TryInvoke(Control control, Action guiAction, bool delayUntilHandleCreated = DefaultDelayUntilHandleCreated)
        {
            if (guiAction == null)
            {
                return;
            }
            TryInvokeDelegate_CallFromUI(control, () =>
            {
                // On the UI thread the action runs at once, which avoids the message round trip
                // and a deadlock with Invoke.
                if (!control.InvokeRequired)
                {
                    guiAction();
                }
                else
                {
                    // Invoke blocks until the UI thread has run the action, which then re-checks
                    // disposal and handle there.
                    control.Invoke(new Action(() => TryInvokeDelegate_CallFromUI(control, guiAction, delayUntilHandleCreated)));
                }
            }, delayUntilHandleCreated);
        }

        /// <summary>
        /// Runs the delegate on the UI thread, asynchronously when required, if the control is not disposed and has a handle.
        /// </summary>
        public static void TryBeginInvokeIfRequired(this Control control, Action guiAction, bool delayUntilHandleCreated = DefaultDelayUntilHandleCreated)
        {
            if (guiAction == null)
            {
                return;
            }
            TryInvokeDelegate_CallFromUI(control, () =>
            {
                if (control.InvokeRequired)
                {
                    // BeginInvoke only queues the action, so the caller doesn't wait; the queued
                    // call checks the control again before running.
                    control.BeginInvoke(new Action(() => TryInvokeDelegate_CallFromUI(control, guiAction, delayUntilHandleCreated)));
                }
                else
                {
                    guiAction();
                }
            }, delayUntilHandleCreated);
        }

        private static void TryInvokeDelegate_CallFromUI(Control control, Action guiAction, bool delayUntilHandleCreated)
        {
            try
            {
                if (control == null || guiAction == null || control.IsDisposed)
                {
                    return;
                }
                // Without a handle there is no UI thread to marshal to, so the action is dropped
                // unless the caller asked to wait for the handle.
                if (!control.IsHandleCreated && !delayUntilHandleCreated)
                {
                    return;
                }
                if (!control.IsHandleCreated && delayUntilHandleCreated)
                {
                    // The subscription is never removed; clearing guiAction makes a later
                    // HandleCreated call (after a handle is recreated) find null and return, so
                    // the action runs at most once.
                    control.HandleCreated += (s, e) =>
                    {
                        // The handle exists by now, so false is passed and the action is not
                        // deferred a second time.
                        TryInvokeDelegate_CallFromUI(control, guiAction, false);
                        guiAction = null;
                    };
                    return;
                }
                guiAction();
            }
            // Silently handles race condition: Between .InvokeRequired/.BeginInvoked/.Invoked and method execution, the control can be disposed (deliberately or not).
            // An InvalidOperationException of the action itself, on a live control, is passed on.
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) when (control.IsDisposed || !control.IsHandleCreated) { }
        }
        #endregion

        #region Pixel scaling
        internal class DpiPInvoke
        {
            [DllImport("shcore.dll", CharSet = CharSet.Auto)]
            internal static extern int SetProcessDpiAwareness(int PROCESS_DPI_AWARENESS);
        }

        /// <summary>
        /// Tries to request system pixel scaling, and writes the exception to the debug output, if/when raised.
        /// </summary>
        public static void TryRequestPixelScaling()
        {
            try
            {
                // PrelinkAll binds the imports now, so a missing shcore.dll on older Windows
                // throws here inside the try and is logged.
                Marshal.PrelinkAll(typeof(DpiPInvoke));
                // The returned HRESULT is ignored, so a refused call, such as when DPI awareness
                // is already set, passes without any report.
                DpiPInvoke.SetProcessDpiAwareness(0); // 0 = DPI unaware, the system scales the pixels.
            }
            catch (Exception e)
            {
                ZennorioUtils.RaiseSilentErrorLog("Failed to set pixel scaling!", e);
            }
        }
        #endregion

        #region DefaultAutoScale
        private static Tuple<AutoScaleMode, SizeF> DefaultAutoScale
        {
            // CompareExchange with null, null is an atomic read, so every thread sees the latest
            // tuple set by SetDefaultAutoScale.
            get => Interlocked.CompareExchange(ref _defaultAutoScale, null, null);
            set => Interlocked.Exchange(ref _defaultAutoScale, value);
        }
        private static Tuple<AutoScaleMode, SizeF> _defaultAutoScale = null;

        /// <summary>
        /// Sets a specific auto scale mode and dimensions which will be applied when calling TryApplyDefaultAutoScale(ContainerControl).<br />
        /// </summary>
        public static void SetDefaultAutoScale(AutoScaleMode mode, SizeF dimensions)
        {
            // The mode and the dimensions are stored as one tuple, so a reader never sees a new
            // mode with old dimensions.
            DefaultAutoScale = Tuple.Create(mode, dimensions);
        }

        // WARNING: Do not use this on dialogs that use a table layout panel setup - the height will be wrong if a control is resized.
        // See: https://learn.microsoft.com/en-us/dotnet/desktop/winforms/high-dpi-support-in-windows-forms
        /// <summary>
        /// Applies the auto scale mode and dimensions set by SetDefaultAutoScale, and returns whether they were applied.<br />
        /// See https://learn.microsoft.com/en-us/dotnet/desktop/winforms/high-dpi-support-in-windows-forms\<br />
        /// <b>WARNING:</b> Do not use this on dialogs that use a table layout panel setup - the height will be wrong if a control is resized.
        /// </summary>
        public static bool TryApplyDefaultAutoScale(ContainerControl control)
        {
            if (control == null)
            {
                return false;
            }
            var scale = DefaultAutoScale;
            if (scale == null)
            {
                return false;
            }
            // The mode is set before the dimensions, which are the reference sizes the chosen mode
            // scales from.
            control.AutoScaleMode = scale.Item1;
            control.AutoScaleDimensions = scale.Item2;
            return true;
        }
        #endregion

        #region AppCompatFlags
        /// <summary>
        /// Removes the app-compat flag for High DPI Awareness (HIGHDPIAWARE).
        /// </summary>
        public static bool TryRemoveAppCompatFlag_ApplicationDpiScaling(string exePath) =>
            TryRemoveAppCompatFlag(exePath, "HIGHDPIAWARE");

        /// <summary>
        /// Removes an app compat flag string from the registry by key = exePath and flag = flag,
        /// and returns true if the flag was removed and false otherwise.<br />
        /// These flags can be used to turn off specific App Compatibility flags such as the built-in DPI Scaling system.<br />
        /// Known Flags:<br />
        /// HIGHDPIAWARE - DPI Scaling awareness by default.
        /// </summary>
        public static bool TryRemoveAppCompatFlag(string exePath, string flag)
        {
            string RemoveFromStringArray(string rawArray, string remove)
            {
                // An empty or blank value comes back unchanged, so the comparison below reports
                // nothing removed.
                if (string.IsNullOrWhiteSpace(rawArray))
                {
                    return rawArray;
                }

                var items = rawArray.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Matching is ordinal and case-sensitive, and every copy of the flag is removed;
                // the spaces are normalized to single ones, so a value changed only in spacing is
                // also rewritten.
                return string.Join(" ", items.Where(item => !string.Equals(item, remove, StringComparison.Ordinal)));
            }

            // Only the current user's compatibility layers are read; a missing key returns false
            // and does not create it.
            var layersKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (layersKey == null)
            {
                return false;
            }
            using (layersKey)
            {
                var existingValue = layersKey.GetValue(exePath);
                if (existingValue == null)
                {
                    return false;
                }
                if (!(existingValue is string existingValueStr))
                {
                    // A value of another registry type is not guessed at; it is reported to the
                    // caller as an exception.
                    throw new FormatException("Unexpected value type! (" + existingValue.GetType().FullName + ")");
                }
                var newValue = RemoveFromStringArray(existingValueStr, flag);
                // Writing happens only when the value changed, so the return value reports whether
                // the registry was modified.
                if (existingValueStr == newValue)
                {
                    return false;
                }
                layersKey.SetValue(exePath, newValue, RegistryValueKind.String);
                return true;
            }
        }
        #endregion
    }
}
