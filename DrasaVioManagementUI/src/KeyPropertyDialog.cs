/*
 * Shows one key's stored attributes in a fixed-size dialog and offers two actions on that key. The
 * constructor stores the list item and two images. The Load event copies the item into read-only
 * text boxes, picks the picture from IsIntegrated, and shows the current-code link only for
 * recovery OATH tokens. Reassigning hands the key's public id to the owner form's wizard. Fetching
 * the code wraps a get-OTP request in an infrastructure request, sends it through a Client and
 * reports each outcome in a message box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.CSALnetClient;
using Melvator.YubiAuth;

namespace DrasaVioManagementUI
{
    /// <summary>
    /// Read-only properties view of one key. The owner must be an DrasaVioManagementForm, because
    /// reassignment goes through it.
    /// </summary>
    public class KeyPropertyDialog : Form
    {

        /// <summary>
        /// The list item for the key shown. It is read at Load and by both link handlers. Assigning
        /// it after Load does not refresh the text boxes, because LoadDataFromItem runs only from
        /// Load.
        /// </summary>
        private DrasaVioKeyListViewItem data;
        /// <summary>
        /// Either image may be null. If the chosen one is null, the picture box shows nothing
        /// instead of the designer's resource image.
        /// </summary>
        private Image splitKeyImage;
        private Image integratedKeyImage;

        public DrasaVioKeyListViewItem Data
        {
            get { return data; }
            set { data = value; }
        }

        private IContainer components;
        private TabControl tabControl;
        private TabPage keyTabPage;
        private Button okButton;
        private PictureBox keyPictureBox;
        private TextBox publicIdTextBox;
        private TextBox domainTextBox;
        private Label label2;
        private TextBox usernameTextBox;
        private Label label1;
        private TextBox modeTextBox;
        private Label label4;
        private TextBox sessionCounterTextBox;
        private Label label5;
        private TextBox lastModifiedTextBox;
        private Label label6;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private LinkLabel changeAssignmentLinkLabel;
        private TextBox useCounterTextBox;
        private Label label3;
        private LinkLabel recoveryOathShowCurrentCodeLabel;

        /// <summary>
        /// The data argument may be null. The fields then keep their designer placeholder text.
        /// </summary>
        public KeyPropertyDialog(DrasaVioKeyListViewItem data, Image splitKeyImage, Image integratedKeyImage)
        {
            // The controls are built before the fields are stored. Nothing is copied into them
            // until Load, so setting Data after construction but before showing still takes
            // effect.
            InitializeComponent();
            this.data = data;
            this.splitKeyImage = splitKeyImage;
            this.integratedKeyImage = integratedKeyImage;
        }


        private void KeyPropertyDialog_Load(object sender, EventArgs e)
        {
            LoadDataFromItem();
        }

        private void LoadDataFromItem()
        {
            if (data != null)
            {
                // KeyID and KeyType come from the list item itself. The remaining fields come from
                // its stored record, Data.
                publicIdTextBox.Text = data.KeyID;
                modeTextBox.Text = data.KeyType;
                // ToLocalTime treats a DateTime of Unspecified kind as UTC, so the stored value is
                // expected to be UTC.
                lastModifiedTextBox.Text = data.Data.LastModified.ToLocalTime().ToString();
                usernameTextBox.Text = data.Data.Username;
                domainTextBox.Text = data.Data.Domain;
                // The use counter is the low byte of OtpCounter. For example, 0x00050312 shows
                // 0x12 = 18.
                useCounterTextBox.Text = Convert.ToString(data.Data.OtpCounter & 0xFF);
                // The session counter is the 16 bits above the use counter, as the validation
                // handler stores them. For 0x00050312 that is 0x0503 = 1283.
                sessionCounterTextBox.Text = Convert.ToString((data.Data.OtpCounter >> 8) & 0xFFFF);
                // This replaces the image that InitializeComponent loaded from resources.
                keyPictureBox.Image = data.IsIntegrated ? integratedKeyImage : splitKeyImage;
                // The current code can only be fetched for recovery OATH tokens, so the link stays
                // hidden for other types.
                recoveryOathShowCurrentCodeLabel.Visible = data.Data.TokenType == DrasaVioKey.TokenTypes.RecoveryOath;
            }
        }

        private void changeAssignmentLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // This throws if Owner is null or is not the management form. The dialog closes only
            // when the wizard reports OK. With no key data there is no key to reassign.
            if(data != null && ((DrasaVioManagementForm)Owner).ShowReassignmentWizard(new string[]{data.Data.PublicId}) == DialogResult.OK) {
                // The caller that opened the dialog reads OK here as a sign that the wizard
                // completed.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        /// <summary>
        /// The dialog skips the null check on data here because the link is only made visible
        /// inside the data != null branch of LoadDataFromItem.
        /// </summary>
        private void recoveryOathShowCurrentCodeLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The client is disposed when the block ends, including after an exception has been
            // shown by the catch.
            using (Client client = new Client())
            {
                DrasaVioGetOtpRequest getOtpReq = new DrasaVioGetOtpRequest();
                getOtpReq.Domain = data.Data.Domain;
                getOtpReq.Username = data.Data.Username;
                // PublicId must be a valid hex string, or Decode fails before the request is sent.
                getOtpReq.PublicIdHash = Hex.Decode(data.Data.PublicId);
                DrasaVioInfrastructureRequest req = new DrasaVioInfrastructureRequest();
                req.GetOtpRequest = getOtpReq;
                // The domain is set on both the inner and the outer request.
                req.Domain = data.Data.Domain;

                try
                {
                    // A response may carry neither an OTP response nor an error message. In that
                    // case no message box appears at all.
                    DrasaVioInfrastructureResponse resp = client.ProcessRequest(req);
                    DrasaVioGetOtpResponse getOtpResp = resp.GetOtpResponse;
                    if (getOtpResp != null)
                    {
                        if (getOtpResp.Status == DrasaVioGetOtpStatus.Success)
                        {
                            // The code is shown as username-OTP.
                            MessageBox.Show(String.Format("The current OTP for {0} is:\r\n\r\n{1}-{2}", data.KeyID, data.Data.Username, getOtpResp.Otp));
                        }
                        else
                        {
                            // Any status other than Success ends up here and is shown by its
                            // string form.
                            MessageBox.Show(String.Format("Could not get the OTP\r\nStatus: {0}", getOtpResp.Status));
                        }
                    }

                    // This is checked separately from the OTP response, so both messages can
                    // appear.
                    DrasaVioErrorMessage errMsg = resp.ErrorMessage;
                    if(errMsg != null) {
                        MessageBox.Show(String.Format("Could not get the OTP\r\nError returned: {0} {1}", errMsg.Code, errMsg.Message));
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is shown in full and leaves the dialog open.
                    MessageBox.Show(ex.ToString());
                }
            }
        }

        /// <summary>
        /// The components field is never assigned in InitializeComponent, so the null guard is what
        /// keeps this from throwing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds one tab page holding the public id, the picture and two group boxes, plus the OK
        /// button. Layout is suspended until every child is added. The text values are
        /// placeholders, overwritten at Load when data is present. With DialogResult OK on okButton
        /// and AcceptButton set, clicking OK or pressing Enter ends the modal dialog with OK.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(KeyPropertyDialog));
            this.tabControl = new TabControl();
            this.keyTabPage = new TabPage();
            this.groupBox2 = new GroupBox();
            this.recoveryOathShowCurrentCodeLabel = new LinkLabel();
            this.useCounterTextBox = new TextBox();
            this.label3 = new Label();
            this.label6 = new Label();
            this.lastModifiedTextBox = new TextBox();
            this.label4 = new Label();
            this.modeTextBox = new TextBox();
            this.label5 = new Label();
            this.sessionCounterTextBox = new TextBox();
            this.groupBox1 = new GroupBox();
            this.changeAssignmentLinkLabel = new LinkLabel();
            this.label1 = new Label();
            this.usernameTextBox = new TextBox();
            this.label2 = new Label();
            this.domainTextBox = new TextBox();
            this.publicIdTextBox = new TextBox();
            this.keyPictureBox = new PictureBox();
            this.okButton = new Button();
            this.tabControl.SuspendLayout();
            this.keyTabPage.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((ISupportInitialize)(this.keyPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tabControl.Controls.Add(this.keyTabPage);
            this.tabControl.Location = new Point(12, 12);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new Size(384, 263);
            this.tabControl.TabIndex = 2;
            // 
            // keyTabPage
            // 
            this.keyTabPage.BackgroundImageLayout = ImageLayout.None;
            this.keyTabPage.Controls.Add(this.groupBox2);
            this.keyTabPage.Controls.Add(this.groupBox1);
            this.keyTabPage.Controls.Add(this.publicIdTextBox);
            this.keyTabPage.Controls.Add(this.keyPictureBox);
            this.keyTabPage.Location = new Point(4, 22);
            this.keyTabPage.Name = "keyTabPage";
            this.keyTabPage.Padding = new Padding(3);
            this.keyTabPage.Size = new Size(376, 237);
            this.keyTabPage.TabIndex = 1;
            this.keyTabPage.Text = "Key";
            this.keyTabPage.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox2.Controls.Add(this.recoveryOathShowCurrentCodeLabel);
            this.groupBox2.Controls.Add(this.useCounterTextBox);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Controls.Add(this.lastModifiedTextBox);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.modeTextBox);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.sessionCounterTextBox);
            this.groupBox2.Location = new Point(6, 120);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(364, 103);
            this.groupBox2.TabIndex = 13;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Attributes";
            // 
            // recoveryOathShowCurrentCodeLabel
            // 
            this.recoveryOathShowCurrentCodeLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.recoveryOathShowCurrentCodeLabel.AutoSize = true;
            this.recoveryOathShowCurrentCodeLabel.Location = new Point(259, 19);
            this.recoveryOathShowCurrentCodeLabel.Name = "recoveryOathShowCurrentCodeLabel";
            this.recoveryOathShowCurrentCodeLabel.Size = new Size(99, 13);
            this.recoveryOathShowCurrentCodeLabel.TabIndex = 4;
            this.recoveryOathShowCurrentCodeLabel.TabStop = true;
            this.recoveryOathShowCurrentCodeLabel.Text = "Show Current Code";
            this.recoveryOathShowCurrentCodeLabel.Visible = false;
            this.recoveryOathShowCurrentCodeLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.recoveryOathShowCurrentCodeLabel_LinkClicked);
            // 
            // useCounterTextBox
            // 
            this.useCounterTextBox.BorderStyle = BorderStyle.None;
            this.useCounterTextBox.Location = new Point(98, 57);
            this.useCounterTextBox.Name = "useCounterTextBox";
            this.useCounterTextBox.ReadOnly = true;
            this.useCounterTextBox.Size = new Size(91, 13);
            this.useCounterTextBox.TabIndex = 11;
            this.useCounterTextBox.Text = "1";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(6, 57);
            this.label3.Name = "label3";
            this.label3.Size = new Size(68, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "Use counter:";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new Point(6, 76);
            this.label6.Name = "label6";
            this.label6.Size = new Size(73, 13);
            this.label6.TabIndex = 10;
            this.label6.Text = "Last Modified:";
            // 
            // lastModifiedTextBox
            // 
            this.lastModifiedTextBox.BorderStyle = BorderStyle.None;
            this.lastModifiedTextBox.Location = new Point(98, 76);
            this.lastModifiedTextBox.Name = "lastModifiedTextBox";
            this.lastModifiedTextBox.ReadOnly = true;
            this.lastModifiedTextBox.Size = new Size(167, 13);
            this.lastModifiedTextBox.TabIndex = 11;
            this.lastModifiedTextBox.Text = "2009-08-23 12:23 PM";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(6, 19);
            this.label4.Name = "label4";
            this.label4.Size = new Size(51, 13);
            this.label4.TabIndex = 6;
            this.label4.Text = "Key type:";
            // 
            // modeTextBox
            // 
            this.modeTextBox.BorderStyle = BorderStyle.None;
            this.modeTextBox.Location = new Point(98, 19);
            this.modeTextBox.Name = "modeTextBox";
            this.modeTextBox.ReadOnly = true;
            this.modeTextBox.Size = new Size(91, 13);
            this.modeTextBox.TabIndex = 7;
            this.modeTextBox.Text = "Integrated";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(6, 38);
            this.label5.Name = "label5";
            this.label5.Size = new Size(86, 13);
            this.label5.TabIndex = 8;
            this.label5.Text = "Session counter:";
            // 
            // sessionCounterTextBox
            // 
            this.sessionCounterTextBox.BorderStyle = BorderStyle.None;
            this.sessionCounterTextBox.Location = new Point(98, 38);
            this.sessionCounterTextBox.Name = "sessionCounterTextBox";
            this.sessionCounterTextBox.ReadOnly = true;
            this.sessionCounterTextBox.Size = new Size(91, 13);
            this.sessionCounterTextBox.TabIndex = 9;
            this.sessionCounterTextBox.Text = "205";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.groupBox1.Controls.Add(this.changeAssignmentLinkLabel);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.usernameTextBox);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.domainTextBox);
            this.groupBox1.Location = new Point(6, 44);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(364, 70);
            this.groupBox1.TabIndex = 12;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Assignment";
            // 
            // changeAssignmentLinkLabel
            // 
            this.changeAssignmentLinkLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.changeAssignmentLinkLabel.AutoSize = true;
            this.changeAssignmentLinkLabel.Location = new Point(286, 45);
            this.changeAssignmentLinkLabel.Name = "changeAssignmentLinkLabel";
            this.changeAssignmentLinkLabel.Size = new Size(72, 13);
            this.changeAssignmentLinkLabel.TabIndex = 4;
            this.changeAssignmentLinkLabel.TabStop = true;
            this.changeAssignmentLinkLabel.Text = "Reassign Key";
            this.changeAssignmentLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.changeAssignmentLinkLabel_LinkClicked);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(6, 26);
            this.label1.Name = "label1";
            this.label1.Size = new Size(58, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Username:";
            // 
            // usernameTextBox
            // 
            this.usernameTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.usernameTextBox.BorderStyle = BorderStyle.None;
            this.usernameTextBox.Location = new Point(70, 26);
            this.usernameTextBox.Name = "usernameTextBox";
            this.usernameTextBox.ReadOnly = true;
            this.usernameTextBox.Size = new Size(181, 13);
            this.usernameTextBox.TabIndex = 1;
            this.usernameTextBox.Text = "user";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(6, 45);
            this.label2.Name = "label2";
            this.label2.Size = new Size(46, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Domain:";
            // 
            // domainTextBox
            // 
            this.domainTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.domainTextBox.BorderStyle = BorderStyle.None;
            this.domainTextBox.Location = new Point(70, 45);
            this.domainTextBox.Name = "domainTextBox";
            this.domainTextBox.ReadOnly = true;
            this.domainTextBox.Size = new Size(181, 13);
            this.domainTextBox.TabIndex = 3;
            this.domainTextBox.Text = "domain";
            // 
            // publicIdTextBox
            // 
            this.publicIdTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.publicIdTextBox.BorderStyle = BorderStyle.None;
            this.publicIdTextBox.Location = new Point(45, 15);
            this.publicIdTextBox.Name = "publicIdTextBox";
            this.publicIdTextBox.ReadOnly = true;
            this.publicIdTextBox.Size = new Size(325, 13);
            this.publicIdTextBox.TabIndex = 5;
            this.publicIdTextBox.Text = "keyidkeyidkeyidkeyid";
            // 
            // keyPictureBox
            // 
            this.keyPictureBox.Image = ((Image)(resources.GetObject("keyPictureBox.Image")));
            this.keyPictureBox.Location = new Point(6, 6);
            this.keyPictureBox.Name = "keyPictureBox";
            this.keyPictureBox.Size = new Size(32, 32);
            this.keyPictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
            this.keyPictureBox.TabIndex = 0;
            this.keyPictureBox.TabStop = false;
            // 
            // okButton
            // 
            this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(321, 281);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "&OK";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // KeyPropertyDialog
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(408, 316);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.tabControl);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "KeyPropertyDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "DrasaVio Key Properties";
            this.Load += new EventHandler(this.KeyPropertyDialog_Load);
            this.tabControl.ResumeLayout(false);
            this.keyTabPage.ResumeLayout(false);
            this.keyTabPage.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((ISupportInitialize)(this.keyPictureBox)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
