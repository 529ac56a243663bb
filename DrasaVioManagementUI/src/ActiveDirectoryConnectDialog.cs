/*
 * Collects connection settings and turns them into an ActiveDirectoryDataStoreConfiguration when
 * Config is read. Empty text fields leave the configuration's own defaults in place, while both
 * check boxes are always copied. Each text row is built in code by AddField, which places a label
 * and its text box on one line.
 */
using System.Drawing;
using System.Windows.Forms;
using Melvator.DrasaVio.DataStore.ActiveDirectory.Configuration;

namespace DrasaVioManagementUI
{
    /// <summary>
    /// Asks for the domain controller, the DrasaVio partition and the account to connect with. A
    /// field left empty keeps the configuration's default (discovered from this machine's domain).
    /// </summary>
    public class ActiveDirectoryConnectDialog : Form
    {
        private TextBox domainControllerTextBox;
        private TextBox partitionTextBox;
        private TextBox usernameTextBox;
        private TextBox passwordTextBox;
        private CheckBox sealingCheckBox;
        private CheckBox sslCheckBox;
        private Button okButton;
        private Button cancelButton;

        public ActiveDirectoryConnectDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each read builds a new object from the fields as they are at that moment. The password
        /// is taken only when a username is given, so a password typed with an empty username is
        /// dropped and the default credentials stay.
        /// </summary>
        public ActiveDirectoryDataStoreConfiguration Config
        {
            get
            {
                ActiveDirectoryDataStoreConfiguration config = new ActiveDirectoryDataStoreConfiguration();
                if (domainControllerTextBox.Text.Length > 0)
                    config.DomainControllerName = domainControllerTextBox.Text;
                if (partitionTextBox.Text.Length > 0)
                    config.PartitionName = partitionTextBox.Text;
                if (usernameTextBox.Text.Length > 0)
                {
                    config.DomainControllerUsername = usernameTextBox.Text;
                    config.DomainControllerPassword = passwordTextBox.Text;
                }
                config.Sealing = sealingCheckBox.Checked;
                config.SSL = sslCheckBox.Checked;
                return config;
            }
        }

        /// <summary>
        /// Places the label at x=12 and a 260-pixel-wide text box at x=128 on the row starting at
        /// top. The label sits 3 pixels lower so that it lines up with the box's text.
        /// </summary>
        private TextBox AddField(string label, int top)
        {
            this.Controls.Add(new Label { Text = label, Location = new Point(12, top + 3), AutoSize = true });
            TextBox box = new TextBox { Location = new Point(128, top), Size = new Size(260, 20) };
            this.Controls.Add(box);
            return box;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.domainControllerTextBox = AddField("&Domain controller:", 12);
            this.domainControllerTextBox.Name = "domainControllerTextBox";
            this.partitionTextBox = AddField("&Partition:", 38);
            this.partitionTextBox.Name = "partitionTextBox";
            this.usernameTextBox = AddField("&Username:", 64);
            this.usernameTextBox.Name = "usernameTextBox";
            this.passwordTextBox = AddField("Pass&word:", 90);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.UseSystemPasswordChar = true;
            this.sealingCheckBox = new CheckBox { Name = "sealingCheckBox", Text = "&Encrypt (sealing)", Checked = true, Location = new Point(128, 116), Size = new Size(130, 17) };
            this.sslCheckBox = new CheckBox { Name = "sslCheckBox", Text = "&SSL", Location = new Point(264, 116), Size = new Size(124, 17) };
            this.okButton = new Button { Name = "okButton", Text = "&Connect", DialogResult = DialogResult.OK, Location = new Point(232, 144), Size = new Size(75, 23) };
            this.cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(313, 144), Size = new Size(75, 23) };
            this.Controls.AddRange(new Control[] { this.sealingCheckBox, this.sslCheckBox, this.okButton, this.cancelButton });
            // 
            // ActiveDirectoryConnectDialog
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(400, 179);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ActiveDirectoryConnectDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Connect to Active Directory Partition";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
