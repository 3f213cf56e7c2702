/*
 * Error-report dialog that asks for an email and can reveal exception details. On load its texts
 * are replaced by translations and its size is locked to the resulting layout. ShowDialog picks an
 * owner, runs the modal loop on the owner's thread when needed, and reports true only when the
 * Send button closed it with OK. Clicking Show details inserts a read-only text row under the
 * email row, shifts lower rows down, and turns the fixed dialog into a resizable one.
 */
namespace Zennorio.WinForms.Utils
{
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    public partial class ErrorReportForm : Form
    {
        private string _exceptionDetails;

        public ErrorReportForm()
        {
            InitializeComponent();
        }

        private void ErrorReportForm_Load(object sender, EventArgs e)
        {
            try
            {
                LoadTranslations();
                // Locks the size only after the translated texts have resized the auto-sized
                // layout, so the window fits the final texts.
                MaximumSize = Size;
                MinimumSize = Size;
            }
            catch (Exception ex)
            {
                WinFormsUtils.RaiseUnhandledException(ex);
            }
        }

        private void LoadTranslations()
        {
            try
            {
                // Each text is looked up under the "ErrorReportForm" section by control name; if
                // any lookup throws, the error is only logged and the remaining controls keep
                // their designer texts.
                var trs = WinFormsUtils.Translations.CurrentAssemblyTranslations;
                Text = trs["ErrorReportForm", "FormTitle", showMissing: true];
                Explanation_Label.Text = trs["ErrorReportForm", nameof(Explanation_Label), showMissing: true];
                FatalError_Label.Text = trs["ErrorReportForm", nameof(FatalError_Label), showMissing: true];
                PleaseEnterEmail_Label.Text = trs["ErrorReportForm", nameof(PleaseEnterEmail_Label), showMissing: true];
                Send_Button.Text = trs["ErrorReportForm", nameof(Send_Button), showMissing: true];
                ShowDetails_Button.Text = trs["ErrorReportForm", nameof(ShowDetails_Button), showMissing: true];
            }
            catch (Exception ex)
            {
                Zennorio.Utils.ZennorioUtils.RaiseSilentErrorLog("Failed to load translations!", ex);
            }
        }

        public string ExceptionDetails
        {
            get => _exceptionDetails;
            set
            {
                _exceptionDetails = value;
                // The Show details button is shown only for non-blank details, so callers should
                // set this after construction and before showing.
                ShowDetails_Button.Visible = !string.IsNullOrWhiteSpace(value);
            }
        }

        public bool IsFatalErrorLabelVisible
        {
            get => FatalError_Label.Visible;
            set => FatalError_Label.Visible = value;
        }

        public string Email
        {
            get => Email_TextBox.Text;
            set => Email_TextBox.Text = value;
        }

        public void SetCustomControl(Control control)
        {
            if (control == null)
            {
                throw new ArgumentNullException(nameof(control));
            }

            // Row 1 is left empty by the designer layout, so the control lands between the
            // explanation and the fatal-error rows, across both columns.
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            Main_TableLayoutPanel.Controls.Add(control, column: 0, row: 1);
            Main_TableLayoutPanel.SetColumnSpan(control, 2);
        }

        public bool ShowDialog(Form parentForm = null)
        {
            DialogResult result;

            if (parentForm == null)
            {
                parentForm = WinFormsUtils.FindMainForm();
            }

            Owner = parentForm;
            // With no owner found, or when already on the owner's thread, the dialog is shown
            // directly; otherwise it is run on the owner's thread.
            if (parentForm == null || !parentForm.InvokeRequired)
            {
                result = base.ShowDialog(parentForm);
            }
            else
            {
                // Stays Cancel, so the method returns false, if the invoke never runs the dialog.
                result = DialogResult.Cancel;
                WinFormsUtils.TryInvoke(parentForm, () => result = base.ShowDialog(parentForm));
            }

            return result == DialogResult.OK;
        }

        private void Send_Button_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        private void ShowDetails_Button_Click(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ExceptionDetails)) return;

                // With the designer layout the email row is 4, so details go in row 5 and the
                // buttons panel moves from 5 to 6.
                int newRowIndex = Main_TableLayoutPanel.GetRow(Email_TextBox) + 1;

                // Rows are captured before any move so each control is shifted from its original
                // row and none is moved twice.
                var controlsToMove = Main_TableLayoutPanel.Controls
                    .OfType<Control>()
                    .Select(ctrl => (ctrl, row: Main_TableLayoutPanel.GetRow(ctrl)))
                    .Where(t => t.row >= newRowIndex)
                    .ToList();

                // Starts as AutoSize and is switched to 100 percent further down once the form is
                // resizable, so the details box takes the spare height.
                Main_TableLayoutPanel.RowStyles.Insert(newRowIndex, new RowStyle(SizeType.AutoSize));
                controlsToMove.ForEach(t => Main_TableLayoutPanel.SetRow(t.ctrl, t.row + 1));

                // Lifts the size lock set in Load; a zero maximum means no maximum.
                MaximumSize = new Size(0, 0);
                MinimumSize = new Size(Width, Height + 80);

                var tbx = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Text = ExceptionDetails,
                    ReadOnly = true,
                    Multiline = true,
                    ScrollBars = ScrollBars.Vertical,
                    Height = 140,
                };

                tbx.Select(0, 0); // <- Forces the textbox to scroll to its top! :) 
                tbx.Font = new Font(FontFamily.GenericMonospace, emSize: 8f);

                Main_TableLayoutPanel.Controls.Add(tbx, column: 0, row: newRowIndex);
                Main_TableLayoutPanel.SetColumnSpan(tbx, 2);

                var prevSize = Size;
                AutoSize = false;
                FormBorderStyle = FormBorderStyle.Sizable;
                SizeGripStyle = SizeGripStyle.Show;
                Main_TableLayoutPanel.Dock = DockStyle.Fill;
                Main_TableLayoutPanel.RowStyles[newRowIndex] = new RowStyle(SizeType.Percent, 100f);
                // Grows the window to at least 700 by 620 to make room for the details box.
                Size = new Size(Math.Max(700, prevSize.Width), Math.Max(620, prevSize.Height));
                WindowRect.From(this).ApplyTo(this);
            }
            catch (Exception ex)
            {
                Zennorio.Utils.ZennorioUtils.RaiseSilentErrorLog("Show details button handler failed!", ex);
            }
            finally
            {
                // Also runs after the early return for blank details and after a failure, so each
                // click hides the button.
                try
                {
                    // Keeps the buttons row's height: the auto-sized panel, left with the
                    // right-anchored Send button alone, would otherwise shrink to nothing under Mono.
                    buttonsPanel.MinimumSize = new Size(0, buttonsPanel.Height);
                    ShowDetails_Button.Visible = false;
                }
                catch (Exception ex)
                {
                    Zennorio.Utils.ZennorioUtils.RaiseSilentErrorLog("Failed to hide Show details button!", ex);
                }
            }
        }
    }
}
