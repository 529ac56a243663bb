/*
 * A fixed-size dialog that shows the product name and version; its OK button, which Enter also
 * presses, closes it with DialogResult.OK.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace DrasaVioManagementUI
{
    /// <summary>
    /// The program's name and version.
    /// </summary>
    public class AboutDialog : Form
    {
        private Label productLabel;
        private Button okButton;

        public AboutDialog()
        {
            InitializeComponent();
            // The version is the running assembly's, printed in four parts such as 1.2.0.0.
            productLabel.Text = string.Format("DrasaVio Token Manager\r\nVersion {0}", Assembly.GetExecutingAssembly().GetName().Version);
        }

        private void InitializeComponent()
        {
            this.productLabel = new Label();
            this.okButton = new Button();
            this.SuspendLayout();
            // 
            // productLabel
            // 
            this.productLabel.Location = new Point(12, 12);
            this.productLabel.Name = "productLabel";
            this.productLabel.Size = new Size(270, 40);
            // 
            // okButton
            // 
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(207, 60);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.Text = "&OK";
            // 
            // AboutDialog
            // 
            this.AcceptButton = this.okButton;
            this.ClientSize = new Size(294, 95);
            this.Controls.Add(this.productLabel);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "About DrasaVio Token Manager";
            this.ResumeLayout(false);
        }
    }
}
