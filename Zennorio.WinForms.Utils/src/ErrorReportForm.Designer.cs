namespace Zennorio.WinForms.Utils
{
    using System.Drawing;
    using System.Windows.Forms;

    partial class ErrorReportForm
    {
        private System.ComponentModel.IContainer components = null;
        private Label Explanation_Label;
        private Label FatalError_Label;
        private TableLayoutPanel Main_TableLayoutPanel;
        private Label Email_Label;
        private TextBox Email_TextBox;
        private Label PleaseEnterEmail_Label;
        private Panel buttonsPanel;
        private Button ShowDetails_Button;
        private Button Send_Button;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            Explanation_Label = new System.Windows.Forms.Label();
            FatalError_Label = new System.Windows.Forms.Label();
            Main_TableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            Email_Label = new System.Windows.Forms.Label();
            Email_TextBox = new System.Windows.Forms.TextBox();
            PleaseEnterEmail_Label = new System.Windows.Forms.Label();
            buttonsPanel = new System.Windows.Forms.Panel();
            ShowDetails_Button = new System.Windows.Forms.Button();
            Send_Button = new System.Windows.Forms.Button();
            Main_TableLayoutPanel.SuspendLayout();
            buttonsPanel.SuspendLayout();
            SuspendLayout();
            // 
            // Explanation_Label
            // 
            Explanation_Label.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            Explanation_Label.AutoSize = true;
            Main_TableLayoutPanel.SetColumnSpan(Explanation_Label, 2);
            Explanation_Label.Location = new System.Drawing.Point(0, 0);
            Explanation_Label.Margin = new System.Windows.Forms.Padding(0, 0, 0, 3);
            Explanation_Label.Name = "Explanation_Label";
            Explanation_Label.Size = new System.Drawing.Size(564, 13);
            Explanation_Label.TabIndex = 0;
            Explanation_Label.Text = "Application error detected. Please send an error report to help us fix the issue.";
            // 
            // FatalError_Label
            // 
            FatalError_Label.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            FatalError_Label.AutoSize = true;
            Main_TableLayoutPanel.SetColumnSpan(FatalError_Label, 2);
            FatalError_Label.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            FatalError_Label.Location = new System.Drawing.Point(0, 22);
            FatalError_Label.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
            FatalError_Label.Name = "FatalError_Label";
            FatalError_Label.Size = new System.Drawing.Size(564, 14);
            FatalError_Label.TabIndex = 1;
            FatalError_Label.Text = "This error is irrecoverable. The application will exit.";
            FatalError_Label.Visible = false;
            // 
            // Main_TableLayoutPanel
            // 
            Main_TableLayoutPanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            Main_TableLayoutPanel.AutoSize = true;
            Main_TableLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            Main_TableLayoutPanel.BackColor = SystemColors.Control;
            Main_TableLayoutPanel.ColumnCount = 2;
            Main_TableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            Main_TableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            Main_TableLayoutPanel.Controls.Add(Explanation_Label, 0, 0);
            Main_TableLayoutPanel.Controls.Add(FatalError_Label, 0, 2);
            Main_TableLayoutPanel.Controls.Add(Email_Label, 0, 4);
            Main_TableLayoutPanel.Controls.Add(Email_TextBox, 1, 4);
            Main_TableLayoutPanel.Controls.Add(PleaseEnterEmail_Label, 0, 3);
            Main_TableLayoutPanel.Controls.Add(buttonsPanel, 0, 5);
            Main_TableLayoutPanel.Location = new System.Drawing.Point(10, 10);
            Main_TableLayoutPanel.Name = "Main_TableLayoutPanel";
            Main_TableLayoutPanel.RowCount = 6;
            Main_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            Main_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            Main_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            Main_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            Main_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            Main_TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            Main_TableLayoutPanel.Size = new System.Drawing.Size(564, 138);
            Main_TableLayoutPanel.TabIndex = 1;
            // 
            // Email_Label
            // 
            Email_Label.Anchor = System.Windows.Forms.AnchorStyles.Left;
            Email_Label.AutoSize = true;
            Email_Label.Location = new System.Drawing.Point(3, 77);
            Email_Label.Name = "Email_Label";
            Email_Label.Size = new System.Drawing.Size(35, 13);
            Email_Label.TabIndex = 3;
            Email_Label.Text = "Email:";
            // 
            // Email_TextBox
            // 
            Email_TextBox.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            Email_TextBox.Location = new System.Drawing.Point(44, 73);
            Email_TextBox.Name = "Email_TextBox";
            Email_TextBox.Size = new System.Drawing.Size(517, 21);
            Email_TextBox.TabIndex = 7;
            // 
            // PleaseEnterEmail_Label
            // 
            PleaseEnterEmail_Label.AutoSize = true;
            Main_TableLayoutPanel.SetColumnSpan(PleaseEnterEmail_Label, 2);
            PleaseEnterEmail_Label.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            PleaseEnterEmail_Label.ForeColor = System.Drawing.Color.Red;
            PleaseEnterEmail_Label.Location = new System.Drawing.Point(0, 46);
            PleaseEnterEmail_Label.Margin = new System.Windows.Forms.Padding(0, 10, 0, 10);
            PleaseEnterEmail_Label.Name = "PleaseEnterEmail_Label";
            PleaseEnterEmail_Label.Size = new System.Drawing.Size(424, 14);
            PleaseEnterEmail_Label.TabIndex = 12;
            PleaseEnterEmail_Label.Text = "Please enter your email, so we can contact you regarding this issue.";
            // 
            // buttonsPanel
            // 
            buttonsPanel.AutoSize = true;
            buttonsPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            Main_TableLayoutPanel.SetColumnSpan(buttonsPanel, 2);
            buttonsPanel.Controls.Add(ShowDetails_Button);
            buttonsPanel.Controls.Add(Send_Button);
            buttonsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            buttonsPanel.Location = new System.Drawing.Point(0, 97);
            buttonsPanel.Margin = new System.Windows.Forms.Padding(0);
            buttonsPanel.Name = "buttonsPanel";
            buttonsPanel.Size = new System.Drawing.Size(564, 41);
            buttonsPanel.TabIndex = 13;
            // 
            // ShowDetails_Button
            // 
            ShowDetails_Button.AutoSize = true;
            ShowDetails_Button.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            ShowDetails_Button.Location = new System.Drawing.Point(3, 10);
            ShowDetails_Button.Margin = new System.Windows.Forms.Padding(3, 10, 3, 0);
            ShowDetails_Button.Name = "ShowDetails_Button";
            ShowDetails_Button.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            ShowDetails_Button.Size = new System.Drawing.Size(93, 31);
            ShowDetails_Button.TabIndex = 8;
            ShowDetails_Button.Text = "Show details";
            ShowDetails_Button.UseVisualStyleBackColor = true;
            ShowDetails_Button.Click += new System.EventHandler(ShowDetails_Button_Click);
            // 
            // Send_Button
            // 
            Send_Button.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            Send_Button.AutoSize = true;
            Send_Button.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            Send_Button.Location = new System.Drawing.Point(444, 10);
            Send_Button.Margin = new System.Windows.Forms.Padding(3, 10, 3, 0);
            Send_Button.Name = "Send_Button";
            Send_Button.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            Send_Button.Size = new System.Drawing.Size(117, 31);
            Send_Button.TabIndex = 7;
            Send_Button.Text = "Send error report";
            Send_Button.UseVisualStyleBackColor = true;
            Send_Button.Click += new System.EventHandler(Send_Button_Click);
            // 
            // ErrorReportForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            ClientSize = new System.Drawing.Size(584, 156);
            Controls.Add(Main_TableLayoutPanel);
            Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ErrorReportForm";
            Padding = new System.Windows.Forms.Padding(10);
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Application Error";
            Load += new System.EventHandler(ErrorReportForm_Load);
            Main_TableLayoutPanel.ResumeLayout(false);
            Main_TableLayoutPanel.PerformLayout();
            buttonsPanel.ResumeLayout(false);
            buttonsPanel.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
