/*
 * A resizable read-only text dialog that gathers report lines through AddLine and AddLines. Its
 * box is anchored to every edge, so it grows with the form, and it scrolls both ways without
 * wrapping.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DrasaVioManagementUI
{
    /// <summary>
    /// Lists the lines an operation reported (errors, counts, its summary), one per line.
    /// </summary>
    public class OperationReportDialog : Form
    {
        private TextBox reportTextBox;
        private Button okButton;

        public OperationReportDialog()
        {
            InitializeComponent();
        }

        public void AddLine(string line)
        {
            // Each line ends in CRLF, the line break a multiline Windows text box splits on.
            reportTextBox.AppendText(line + "\r\n");
        }

        public void AddLines(IEnumerable<string> lines)
        {
            foreach (string line in lines)
                AddLine(line);
        }

        private void InitializeComponent()
        {
            this.reportTextBox = new TextBox();
            this.okButton = new Button();
            this.SuspendLayout();
            // 
            // reportTextBox
            // 
            this.reportTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.reportTextBox.Location = new Point(12, 12);
            this.reportTextBox.Multiline = true;
            this.reportTextBox.Name = "reportTextBox";
            this.reportTextBox.ReadOnly = true;
            this.reportTextBox.ScrollBars = ScrollBars.Both;
            this.reportTextBox.Size = new Size(460, 206);
            this.reportTextBox.WordWrap = false;
            // 
            // okButton
            // 
            this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(397, 226);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.Text = "&OK";
            // 
            // OperationReportDialog
            // 
            this.AcceptButton = this.okButton;
            this.ClientSize = new Size(484, 261);
            this.Controls.Add(this.reportTextBox);
            this.Controls.Add(this.okButton);
            this.MinimizeBox = false;
            this.Name = "OperationReportDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Operation Report";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
