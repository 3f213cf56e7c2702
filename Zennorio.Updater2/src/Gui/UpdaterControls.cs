/*
 * Defines three WinForms user controls for the updater's screens: a checking message, a download
 * progress view, and an update prompt with a changelog. Each builds its child controls in code
 * with docking and exposes their texts through properties. Each also forwards its buttons' clicks
 * as its own events, so the form never reaches into the inner controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Zennorio.Updater2.Gui
{
    /// <summary>Shown while update.json is fetched: one line of text.</summary>
    internal class CheckingUpdatesControl : UserControl
    {
        private readonly Label label = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };

        public CheckingUpdatesControl() => Controls.Add(label);

        /// <summary>
        /// Text is overridden so that setting the user control's own Text fills the centred label.
        /// </summary>
        public override string Text
        {
            get => label.Text;
            set => label.Text = value;
        }
    }

    /// <summary>Shown while the installer downloads: title, message, progress bar, sizes, speed, time left, Cancel.</summary>
    internal class DownloadUpdateControl : UserControl
    {
        private readonly Label title = NewLabel(), message = NewLabel(), bytes = NewLabel(), speed = NewLabel(), time = NewLabel();
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Top, Height = 24 };
        private readonly Button cancel = new Button { Name = "Cancel_Button", Dock = DockStyle.Bottom, Height = 30 };

        public DownloadUpdateControl()
        {
            Controls.Add(cancel);
            // WinForms lays out the last-added docked control first, so adding the top-docked
            // controls in reverse (time first, title last) stacks them from the top as title,
            // message, progress bar, bytes, speed, time.
            foreach (Control control in new Control[] { time, speed, bytes, progressBar, message, title })
                Controls.Add(control);
            // Forwarding with this as sender keeps the inner Button hidden from subscribers.
            cancel.Click += (s, e) => CancelClick?.Invoke(this, e);
        }

        public event EventHandler CancelClick;

        public string Title { get => title.Text; set => title.Text = value; }
        public string Message { get => message.Text; set => message.Text = value; }
        public string Bytes { get => bytes.Text; set => bytes.Text = value; }
        public string Speed { get => speed.Text; set => speed.Text = value; }
        public string Time { get => time.Text; set => time.Text = value; }
        public string CancelText { get => cancel.Text; set => cancel.Text = value; }
        /// <summary>
        /// A value outside the bar's Minimum..Maximum range (0..100 by default) makes the
        /// ProgressBar throw ArgumentOutOfRangeException.
        /// </summary>
        public int ProgressValue { get => progressBar.Value; set => progressBar.Value = value; }
        public ProgressBarStyle ProgressStyle { get => progressBar.Style; set => progressBar.Style = value; }

        /// <summary>
        /// This method is static so the field initializers above can call it, and each call returns
        /// a new label.
        /// </summary>
        internal static Label NewLabel() => new Label { Dock = DockStyle.Top, AutoSize = false, Height = 22 };
    }

    /// <summary>Tells of the new version, with its changelog, and asks Yes or No.</summary>
    internal class UpdateFoundMessageControl : UserControl
    {
        private readonly Label message = new Label { Name = "Message_Label", Dock = DockStyle.Top, Height = 60 };
        private readonly TextBox changelog = new TextBox { Name = "Changelog_TextBox", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly Button yes = new Button { Name = "Yes_Button", Dock = DockStyle.Right };
        private readonly Button no = new Button { Name = "No_Button", Dock = DockStyle.Right };

        public UpdateFoundMessageControl()
        {
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
            buttons.Controls.Add(yes);
            // Both buttons dock right; No is added last, so it is laid out first and sits at the
            // far right, with Yes to its left.
            buttons.Controls.Add(no);
            // The Fill-docked changelog is added first, so it is laid out last and takes only the
            // space left between the top message and the bottom button panel.
            Controls.Add(changelog);
            Controls.Add(buttons);
            Controls.Add(message);
            yes.Click += (s, e) => YesClick?.Invoke(this, e);
            no.Click += (s, e) => NoClick?.Invoke(this, e);
        }

        public event EventHandler YesClick;
        public event EventHandler NoClick;

        public string Message { get => message.Text; set => message.Text = value; }

        public void SetNoChangelog()
        {
            changelog.Text = string.Empty;
            changelog.Visible = false;
        }

        public void SetChangelog(IEnumerable<Changelog.Entry> entries, CultureInfo language)
        {
            // Entries are separated by a blank line. Each entry starts with a header line of its
            // version and its date in the language's short date format, followed by the text
            // GetText picks; a null text shows as empty.
            changelog.Text = string.Join(Environment.NewLine + Environment.NewLine,
                entries.Select(e => $"{e.Version} ({e.Date.ToString("d", language)}){Environment.NewLine}{e.GetText(language)}"));
            changelog.Visible = true;
        }

        public void SetButtonTexts(string yesText, string noText)
        {
            yes.Text = yesText;
            no.Text = noText;
        }
    }
}
