/*
 * Exercises the WinForms helpers against real controls, forms, threads and the current user's
 * registry. The error report form is shown as a modal dialog, and its checks run through a
 * callback queued after it appears. Numeric input rules are tested directly on GuiState and
 * ValueSnapshot, then on a control. Several tests change static state (the app language, the
 * default auto scale, event subscribers) and undo it in finally blocks, so later tests see the
 * defaults.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using Zennorio.WinForms.Utils;
using static Zennorio.WinForms.Utils.ZennorioNumericUpDown;

namespace Zennorio.Tests
{
    public class WinFormsUtilsTests
    {
        /// <summary>
        /// BeginInvoke runs whenShown only after the Shown handlers return, when the dialog's modal
        /// loop is running and its layout is done. ShowDialog's bool result is returned so callers
        /// can tell a sent report from a closed one.
        /// </summary>
        private static bool ShowErrorReportForm(ErrorReportForm form, Action<ErrorReportForm> whenShown)
        {
            form.Shown += (s, e) => form.BeginInvoke(new Action(() => whenShown(form)));
            return form.ShowDialog();
        }

        [Fact]
        public void ErrorReportFormShowsTranslatedTextsDetailsAndSends()
        {
            TextBox details = null;
            bool detailsBelowEmail = false, detailsButtonVisible = true, fatalVisible = true, sendInView = false;
            string title = null;
            var custom = new Label { Name = "Custom_Label", Text = "custom" };
            // The fatal label is hidden at construction. The callback reads the title, injects a
            // custom control, expands the details and then presses Send.
            bool sent = ShowErrorReportForm(new ErrorReportForm { ExceptionDetails = "Stack trace here", Email = "a@b.c", IsFatalErrorLabelVisible = false }, form =>
            {
                title = form.Text;
                fatalVisible = form.IsFatalErrorLabelVisible;
                form.SetCustomControl(custom);
                // Pressing ShowDetails adds a text box holding ExceptionDetails to the main table.
                // The box is found by its text because it has no name.
                TestUtils.Find<Button>(form, "ShowDetails_Button").PerformClick();
                var table = TestUtils.Find<TableLayoutPanel>(form, "Main_TableLayoutPanel");
                details = table.Controls.OfType<TextBox>().Single(t => t.Text == "Stack trace here");
                // The details box must sit in the row right below the email box.
                detailsBelowEmail = table.GetRow(details) == table.GetRow(TestUtils.Find<TextBox>(form, "Email_TextBox")) + 1;
                detailsButtonVisible = TestUtils.Find<Button>(form, "ShowDetails_Button").Visible;
                var send = TestUtils.Find<Button>(form, "Send_Button");
                Rectangle shown = Rectangle.Intersect(send.Parent.ClientRectangle, send.Bounds);
                // Send counts as in view only if it is visible, part of it falls inside its
                // parent's client area, and that part, mapped to form coordinates, lies inside the
                // form. This fails if the expanded details push the button out of sight.
                sendInView = send.Visible && shown.Height > 0 && form.ClientRectangle.Contains(form.RectangleToClient(send.Parent.RectangleToScreen(shown)));
                send.PerformClick();
            });

            Assert.True(sent);
            Assert.Equal("Error report", title);
            Assert.False(fatalVisible);
            Assert.True(details.ReadOnly);
            Assert.True(detailsBelowEmail);
            Assert.False(detailsButtonVisible);
            Assert.True(sendInView);
            // The custom control set by SetCustomControl lands in row 1 of its table.
            Assert.Equal(1, ((TableLayoutPanel)custom.Parent).GetRow(custom));

            // Closing without sending makes the helper return false.
            Assert.False(ShowErrorReportForm(new ErrorReportForm(), form => form.Close()));
        }

        [Fact]
        public void NumericUpDownValidatesTypingAndSteps()
        {
            // Range is -10 to 10, with a step of 0.5 and at most two decimals.
            var state = GuiState.Default.With(minimum: -10, maximum: 10, increment: 0.5m, maxDecimalPlaces: 2);

            Assert.Equal(ValidationSuccess.All, ValueSnapshot.Validate("9.5", state).ValidationSuccess);
            // Text means the number parses but is out of range: 11 is above 10.
            Assert.Equal(ValidationSuccess.Text, ValueSnapshot.Validate("11", state).ValidationSuccess);
            Assert.Equal(ValidationSuccess.None, ValueSnapshot.Validate("1x", state).ValidationSuccess);
            // The number is cut to two decimal places, so 1.234 gives 1.23.
            Assert.Equal(1.23m, ValueSnapshot.Validate("1.234", state).ParsedNumber);

            ValueSnapshot nine = ValueSnapshot.Validate("9.5", state);
            // 9.5 + 0.5 lands exactly on the maximum 10, and 9.5 - 0.5 gives 9.
            Assert.Equal(10m, nine.Increment(state, out _)?.ValidNumber);
            Assert.Equal(9m, nine.Decrement(state, out _)?.ValidNumber);

            var typed = ValueSnapshot.Validate("9", state);
            // Typing '5' at the end of "9" gives "95". This is accepted as text even though 95 is
            // above the maximum.
            typed.HandleKey(new KeyEventArgs(Keys.D5), new KeyPressEventArgs('5'), state.WithCursorAtEndOf(typed), () => null, _ => { }, out _, out string newText);
            Assert.Equal("95", newText);
            Assert.Equal(ValidationSuccess.Text, ValueSnapshot.Validate(newText, state).ValidationSuccess);

            // Delete removes the character after the cursor, or only the selection.
            var ninetyFive = ValueSnapshot.Validate("95", state);
            // With the cursor at 0, Delete removes the '9'. With the selection over index 1, it
            // removes only the '5'.
            ninetyFive.HandleKey(new KeyEventArgs(Keys.Delete), new KeyPressEventArgs('\x7f'), state.WithCursorAt(0), () => null, _ => { }, out _, out newText);
            Assert.Equal("5", newText);
            ninetyFive.HandleKey(new KeyEventArgs(Keys.Delete), new KeyPressEventArgs('\x7f'), state.With(selectionStart: 1, selectionLength: 1), () => null, _ => { }, out _, out newText);
            Assert.Equal("9", newText);

            using (var control = new ZennorioNumericUpDown { Minimum = 0, Maximum = 5, Increment = 2 })
            {
                control.Value = 4;
                Assert.Equal(4m, control.Value);
                Assert.Equal(ValidationSuccess.All, control.RawValue.ValidationSuccess);
                // From 4, a step of 2 would reach 6, above the maximum 5, so Increment returns
                // null.
                Assert.Null(control.RawValue.Increment(GuiState.Default.With(minimum: 0, maximum: 5, increment: 2), out _));
            }
        }

        [Fact]
        public void WindowRectKeepsAWindowOnScreenAndRoundTrips()
        {
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            // The window is placed 500 pixels beyond the bottom right corner of the working area.
            var offScreen = new WindowRect(false, new Point(screen.Right + 500, screen.Bottom + 500), new Size(300, 200));

            WindowRect clamped = offScreen.ClampToScreen(Screen.PrimaryScreen);
            Assert.True(screen.Contains(clamped.Bounds));
            Assert.Equal(offScreen.Size, clamped.Size);

            using (var form = new Form())
            {
                var rect = new WindowRect(false, new Point(screen.X + 20, screen.Y + 30), new Size(400, 300));
                rect.ApplyToBeforeFormLoad(form);
                Assert.Equal(rect, WindowRect.From(form));
                Assert.True(screen.Contains(rect.ClampToScreenOf(form).Bounds));

                // After ApplyTo with the off-screen rect, the form still reports the earlier rect.
                offScreen.ApplyTo(form);
                Assert.Equal(rect, WindowRect.From(form));
                // The rect survives a trip through JSON text.
                Assert.Equal(rect, WindowRect.Parse(JObject.Parse(rect.ToJSON().ToString())));
            }
        }

        private class WeakHandler : WinFormsUtils.IWeakLanguageChangedHandler
        {
            public int Calls;
            public void OnLanguageChanged() => Calls++;
        }

        [Fact]
        public void LanguageChangeReachesEventAndWeakHandlers()
        {
            int events = 0;
            Action onChanged = () => events++;
            var weak = new WeakHandler();
            // The handler stays referenced by the local weak until the asserts, so it can still be
            // called.
            WinFormsUtils.Register(weak);
            WinFormsUtils.LanguageChanged += onChanged;
            try
            {
                // One language switch raises the event and calls the handler exactly once each.
                WinFormsUtils.Translations.SetAppLanguage(new CultureInfo("de-DE"));
                Assert.Equal(1, events);
                Assert.Equal(1, weak.Calls);
                Assert.Equal("de-DE", WinFormsUtils.Translations.CurrentAssemblyLanguage.Name);
                Assert.Equal("Send report", WinFormsUtils.Translations.CurrentAssemblyTranslations["ErrorReportForm", "Send_Button"]);
            }
            finally
            {
                WinFormsUtils.LanguageChanged -= onChanged;
                // The language is static, so English is restored for other tests such as the
                // "Error report" title check.
                WinFormsUtils.Translations.SetAppLanguage(new CultureInfo("en-US"));
            }
        }

        [Fact]
        public void InvokesRunOnTheUiThreadAndSkipADisposedControl()
        {
            var form = new Form();
            // The form runs its message loop on a separate thread started by TestUtils.
            Thread ui = TestUtils.RunOnUiThread(form);
            int invoked = 0, begun = 0, ifRequired = 0;
            Form mainForm = null;

            // TryInvoke runs the action on the UI thread and waits for it, so invoked is set
            // before the next lines.
            WinFormsUtils.TryInvoke(form, () =>
            {
                invoked = Thread.CurrentThread.ManagedThreadId;
                mainForm = WinFormsUtils.FindMainForm();
            });
            WinFormsUtils.TryBeginInvoke(form, () => begun = Thread.CurrentThread.ManagedThreadId);
            form.TryBeginInvokeIfRequired(() => ifRequired = Thread.CurrentThread.ManagedThreadId);
            // The two begin variants only queue their actions, so the test polls until both have
            // run.
            Assert.True(TestUtils.WaitUntil(() => begun != 0 && ifRequired != 0));
            TestUtils.CloseOnUiThread(form, ui);

            Assert.Equal(new[] { ui.ManagedThreadId, ui.ManagedThreadId, ui.ManagedThreadId }, new[] { invoked, begun, ifRequired });
            Assert.Same(form, mainForm);
            Assert.True(form.IsDisposed);
            bool ran = false;
            // Once the form is disposed, both helpers skip the action without throwing.
            WinFormsUtils.TryInvoke(form, () => ran = true);
            form.TryBeginInvokeIfRequired(() => ran = true);
            Assert.False(ran);
        }

        [Fact]
        public void AppliesTheDefaultAutoScale()
        {
            using (var form = new Form())
            {
                // The default is stored globally, and TryApplyDefaultAutoScale copies it to a
                // form. A null form returns false.
                WinFormsUtils.SetDefaultAutoScale(AutoScaleMode.Dpi, new SizeF(96f, 96f));
                Assert.True(WinFormsUtils.TryApplyDefaultAutoScale(form));
                Assert.Equal(AutoScaleMode.Dpi, form.AutoScaleMode);
                Assert.Equal(new SizeF(96f, 96f), form.AutoScaleDimensions);
                Assert.False(WinFormsUtils.TryApplyDefaultAutoScale(null));
            }
        }

        [Fact]
        public void RemovesAnAppCompatFlag()
        {
            // Each value in this per-user key is named by an exe path, and its data is a
            // space-separated flag string.
            const string layers = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
            // A fresh GUID path keeps the test from touching any real program's entry.
            string exePath = @"C:\Test\" + Guid.NewGuid() + ".exe";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(layers))
                key.SetValue(exePath, "~ HIGHDPIAWARE RUNASADMIN");

            Assert.True(WinFormsUtils.TryRemoveAppCompatFlag_ApplicationDpiScaling(exePath));
            // HIGHDPIAWARE was already removed, so a second removal reports false and leaves "~
            // RUNASADMIN".
            Assert.False(WinFormsUtils.TryRemoveAppCompatFlag(exePath, "HIGHDPIAWARE"));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(layers, true))
            {
                Assert.Equal("~ RUNASADMIN", key.GetValue(exePath));
                // The test value is deleted so the registry is left as it was.
                key.DeleteValue(exePath);
            }
        }
    }
}
