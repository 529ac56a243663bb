namespace DrasaVioManagementUI
{
	partial class ReassignKeyDialog
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReassignKeyDialog));
			this.warningPanel = new System.Windows.Forms.Panel();
			this.warningRichTextBox = new System.Windows.Forms.RichTextBox();
			this.confirmationCheckBox = new System.Windows.Forms.CheckBox();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.forwardButton = new System.Windows.Forms.Button();
			this.backButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.reassignmentPanel = new System.Windows.Forms.Panel();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.unassociate = new System.Windows.Forms.Button();
			this.selectUser = new System.Windows.Forms.Button();
			this.bootstrap = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.targetDomainTextBox = new Melvator.DrasaVio.Common.UI.CueTextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.targetUserTextBox = new Melvator.DrasaVio.Common.UI.CueTextBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.selectedKeysListView = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.processingPanel = new System.Windows.Forms.Panel();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.reassignmentOutputTextBox = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.reassignmentProgressBar = new System.Windows.Forms.ProgressBar();
			this.reassignKeysWorker = new System.ComponentModel.BackgroundWorker();
			this.warningPanel.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.reassignmentPanel.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.processingPanel.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.SuspendLayout();
			// 
			// warningPanel
			// 
			this.warningPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.warningPanel.Controls.Add(this.warningRichTextBox);
			this.warningPanel.Controls.Add(this.confirmationCheckBox);
			this.warningPanel.Controls.Add(this.pictureBox1);
			this.warningPanel.Location = new System.Drawing.Point(0, 0);
			this.warningPanel.Name = "warningPanel";
			this.warningPanel.Size = new System.Drawing.Size(525, 278);
			this.warningPanel.TabIndex = 0;
			// 
			// warningRichTextBox
			// 
			this.warningRichTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.warningRichTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.warningRichTextBox.Location = new System.Drawing.Point(82, 12);
			this.warningRichTextBox.Name = "warningRichTextBox";
			this.warningRichTextBox.ReadOnly = true;
			this.warningRichTextBox.Size = new System.Drawing.Size(440, 240);
			this.warningRichTextBox.TabIndex = 2;
			this.warningRichTextBox.Text = "WARNING TEXT";
			this.warningRichTextBox.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.warningRichTextBox_LinkClicked);
			// 
			// confirmationCheckBox
			// 
			this.confirmationCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.confirmationCheckBox.AutoSize = true;
			this.confirmationCheckBox.Location = new System.Drawing.Point(267, 258);
			this.confirmationCheckBox.Name = "confirmationCheckBox";
			this.confirmationCheckBox.Size = new System.Drawing.Size(255, 17);
			this.confirmationCheckBox.TabIndex = 1;
			this.confirmationCheckBox.Text = "I understand the risk, and I know what I'm doing.";
			this.confirmationCheckBox.UseVisualStyleBackColor = true;
			this.confirmationCheckBox.CheckedChanged += new System.EventHandler(this.confirmationCheckBox_CheckedChanged);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(12, 12);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(64, 64);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// forwardButton
			// 
			this.forwardButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.forwardButton.Location = new System.Drawing.Point(438, 300);
			this.forwardButton.Name = "forwardButton";
			this.forwardButton.Size = new System.Drawing.Size(75, 23);
			this.forwardButton.TabIndex = 10;
			this.forwardButton.Text = "&Reassign";
			this.forwardButton.UseVisualStyleBackColor = true;
			this.forwardButton.Click += new System.EventHandler(this.forwardButton_Click);
			// 
			// backButton
			// 
			this.backButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.backButton.Enabled = false;
			this.backButton.Location = new System.Drawing.Point(357, 300);
			this.backButton.Name = "backButton";
			this.backButton.Size = new System.Drawing.Size(75, 23);
			this.backButton.TabIndex = 9;
			this.backButton.Text = "<< &Back";
			this.backButton.UseVisualStyleBackColor = true;
			this.backButton.Click += new System.EventHandler(this.backButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(276, 300);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 8;
			this.cancelButton.Text = "&Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// reassignmentPanel
			// 
			this.reassignmentPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.reassignmentPanel.Controls.Add(this.groupBox2);
			this.reassignmentPanel.Controls.Add(this.groupBox1);
			this.reassignmentPanel.Location = new System.Drawing.Point(0, 0);
			this.reassignmentPanel.Name = "reassignmentPanel";
			this.reassignmentPanel.Size = new System.Drawing.Size(525, 278);
			this.reassignmentPanel.TabIndex = 4;
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.unassociate);
			this.groupBox2.Controls.Add(this.selectUser);
			this.groupBox2.Controls.Add(this.bootstrap);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Controls.Add(this.targetDomainTextBox);
			this.groupBox2.Controls.Add(this.label1);
			this.groupBox2.Controls.Add(this.targetUserTextBox);
			this.groupBox2.Location = new System.Drawing.Point(12, 144);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(386, 96);
			this.groupBox2.TabIndex = 2;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Target User";
			// 
			// unassociate
			// 
			this.unassociate.Location = new System.Drawing.Point(296, 16);
			this.unassociate.Name = "unassociate";
			this.unassociate.Size = new System.Drawing.Size(84, 23);
			this.unassociate.TabIndex = 6;
			this.unassociate.Text = "Una&ssign key";
			this.unassociate.UseVisualStyleBackColor = true;
			this.unassociate.Click += new System.EventHandler(this.unassociate_Click);
			// 
			// selectUser
			// 
			this.selectUser.Location = new System.Drawing.Point(296, 42);
			this.selectUser.Name = "selectUser";
			this.selectUser.Size = new System.Drawing.Size(84, 23);
			this.selectUser.TabIndex = 7;
			this.selectUser.Text = "S&elect user...";
			this.selectUser.UseVisualStyleBackColor = true;
			this.selectUser.Click += new System.EventHandler(this.selectUser_Click);
			// 
			// bootstrap
			// 
			this.bootstrap.AutoSize = true;
			this.bootstrap.Checked = true;
			this.bootstrap.CheckState = System.Windows.Forms.CheckState.Checked;
			this.bootstrap.Enabled = false;
			this.bootstrap.Location = new System.Drawing.Point(70, 71);
			this.bootstrap.Name = "bootstrap";
			this.bootstrap.Size = new System.Drawing.Size(282, 17);
			this.bootstrap.TabIndex = 4;
			this.bootstrap.Text = "&Add this user to the configured \"Group for New Users\"";
			this.bootstrap.UseVisualStyleBackColor = true;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(18, 21);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(46, 13);
			this.label2.TabIndex = 3;
			this.label2.Text = "&Domain:";
			// 
			// targetDomainTextBox
			// 
			this.targetDomainTextBox.Cue = "<no change>";
			this.targetDomainTextBox.Location = new System.Drawing.Point(70, 18);
			this.targetDomainTextBox.Name = "targetDomainTextBox";
			this.targetDomainTextBox.Size = new System.Drawing.Size(220, 20);
			this.targetDomainTextBox.TabIndex = 2;
			this.targetDomainTextBox.TextChanged += new System.EventHandler(this.targetDomainTextBox_TextChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(6, 47);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(58, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "&Username:";
			// 
			// targetUserTextBox
			// 
			this.targetUserTextBox.Cue = "<no change>";
			this.targetUserTextBox.Location = new System.Drawing.Point(70, 44);
			this.targetUserTextBox.Name = "targetUserTextBox";
			this.targetUserTextBox.Size = new System.Drawing.Size(220, 20);
			this.targetUserTextBox.TabIndex = 3;
			this.targetUserTextBox.TextChanged += new System.EventHandler(this.targetUserTextBox_TextChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.selectedKeysListView);
			this.groupBox1.Location = new System.Drawing.Point(12, 12);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(510, 126);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Selected Keys";
			// 
			// selectedKeysListView
			// 
			this.selectedKeysListView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.selectedKeysListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.columnHeader1,
			this.columnHeader2,
			this.columnHeader3});
			this.selectedKeysListView.Location = new System.Drawing.Point(6, 19);
			this.selectedKeysListView.Name = "selectedKeysListView";
			this.selectedKeysListView.Size = new System.Drawing.Size(498, 101);
			this.selectedKeysListView.TabIndex = 0;
			this.selectedKeysListView.UseCompatibleStateImageBehavior = false;
			this.selectedKeysListView.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Username";
			this.columnHeader1.Width = 111;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Domain";
			this.columnHeader2.Width = 107;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Key ID";
			this.columnHeader3.Width = 255;
			// 
			// processingPanel
			// 
			this.processingPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.processingPanel.Controls.Add(this.groupBox3);
			this.processingPanel.Controls.Add(this.label3);
			this.processingPanel.Controls.Add(this.reassignmentProgressBar);
			this.processingPanel.Location = new System.Drawing.Point(0, 0);
			this.processingPanel.Name = "processingPanel";
			this.processingPanel.Size = new System.Drawing.Size(525, 278);
			this.processingPanel.TabIndex = 5;
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.reassignmentOutputTextBox);
			this.groupBox3.Location = new System.Drawing.Point(12, 63);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(488, 212);
			this.groupBox3.TabIndex = 2;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Output";
			// 
			// reassignmentOutputTextBox
			// 
			this.reassignmentOutputTextBox.Location = new System.Drawing.Point(9, 19);
			this.reassignmentOutputTextBox.Multiline = true;
			this.reassignmentOutputTextBox.Name = "reassignmentOutputTextBox";
			this.reassignmentOutputTextBox.ReadOnly = true;
			this.reassignmentOutputTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.reassignmentOutputTextBox.Size = new System.Drawing.Size(473, 187);
			this.reassignmentOutputTextBox.TabIndex = 0;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(9, 9);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(99, 13);
			this.label3.TabIndex = 1;
			this.label3.Text = "Reassigning keys...";
			// 
			// reassignmentProgressBar
			// 
			this.reassignmentProgressBar.Location = new System.Drawing.Point(12, 25);
			this.reassignmentProgressBar.Name = "reassignmentProgressBar";
			this.reassignmentProgressBar.Size = new System.Drawing.Size(501, 23);
			this.reassignmentProgressBar.TabIndex = 0;
			// 
			// reassignKeysWorker
			// 
			this.reassignKeysWorker.WorkerReportsProgress = true;
			this.reassignKeysWorker.WorkerSupportsCancellation = true;
			this.reassignKeysWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.reassignKeysWorker_DoWork);
			this.reassignKeysWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.reassignKeysWorker_ProgressChanged);
			this.reassignKeysWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.reassignKeysWorker_RunWorkerCompleted);
			// 
			// ReassignKeyDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(525, 335);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.backButton);
			this.Controls.Add(this.forwardButton);
			this.Controls.Add(this.reassignmentPanel);
			this.Controls.Add(this.processingPanel);
			this.Controls.Add(this.warningPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ReassignKeyDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Reassign Key";
			this.Load += new System.EventHandler(this.ReassignKeyDialog_Load);
			this.warningPanel.ResumeLayout(false);
			this.warningPanel.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.reassignmentPanel.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.processingPanel.ResumeLayout(false);
			this.processingPanel.PerformLayout();
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Panel warningPanel;
		private System.Windows.Forms.Button forwardButton;
		private System.Windows.Forms.RichTextBox warningRichTextBox;
		private System.Windows.Forms.CheckBox confirmationCheckBox;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Button backButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Panel reassignmentPanel;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.ListView selectedKeysListView;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.Label label2;
		private Melvator.DrasaVio.Common.UI.CueTextBox targetDomainTextBox;
		private System.Windows.Forms.Label label1;
		private Melvator.DrasaVio.Common.UI.CueTextBox targetUserTextBox;
		private System.Windows.Forms.Panel processingPanel;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.TextBox reassignmentOutputTextBox;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ProgressBar reassignmentProgressBar;
		private System.ComponentModel.BackgroundWorker reassignKeysWorker;
		private System.Windows.Forms.Button unassociate;
		private System.Windows.Forms.CheckBox bootstrap;
		private System.Windows.Forms.Button selectUser;
	}
}
