using Melvator.DrasaVio.DataStore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Melvator.DrasaVio.DataStore.ActiveDirectory;
using Melvator.Util;
using Melvator.DrasaVio.Common.UI;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using ActiveDs;
using Melvator.YubiAuth;
using Melvator.DrasaVio.Common;
using Melvator.DrasaVio.DataStore.WindowsRegistry;

namespace DrasaVioManagementUI
{
	/// <summary>
	/// Used to reassign the ownership of one or more keys.
	/// </summary>
	public partial class ReassignKeyDialog : Form
	{
		/// <summary>
		/// DirectoryServicesCOMException code that CommitChanges may raise without failing the run;
		/// any other code is rethrown.
		/// </summary>
		private const int ErrorObjectAlreadyExists = unchecked((int)0x80071392);

		/// <summary>
		/// The Warning page is used only when this is true; otherwise the wizard starts on Reassign
		/// and Back stays disabled there.
		/// </summary>
		private bool isReassigningIntegratedKeys;
		private IList<String> ids;
		private WizardPage currentPage;
		/// <summary>
		/// SID string from the "BootstrapGroup" setting; when it is null or empty, BootstrapEnable
		/// keeps the group checkbox disabled.
		/// </summary>
		private String bootstrapSid = null;
		private IDataStore dataStore;
		/// <summary>
		/// Shared across every GetItem call through the ref argument, then disposed and cleared
		/// once the worker completes.
		/// </summary>
		private IDisposable _keyRetrievingHandle;

		/// <summary>
		/// Constructs a new ReassignKeyDialog.
		/// </summary>
		public ReassignKeyDialog(IDataStore dataStore, IList<String> ids)
		{
			this.InitializeComponent();
			this.ids = ids;
			this.dataStore = dataStore;
			// The designer creates the checkbox checked, so it stays checked but locked until
			// BootstrapEnable sees a usable target.
			this.bootstrap.Enabled = false;
			DrasaVioSetting setting = this.dataStore.RetrieveSetting("BootstrapGroup");
			if (setting != null)
			{
				this.bootstrapSid = setting.Value;
			}
		}

		/// <summary>
		/// Shows one panel and sets up the three buttons for it. On Processing, Back becomes Stop,
		/// Done stays disabled and the control box is hidden until RunWorkerCompleted turns them
		/// back on.
		/// </summary>
		private void SwitchPage(WizardPage page)
		{
			this.PanelVisible(this.warningPanel, page == WizardPage.Warning);
			this.PanelVisible(this.reassignmentPanel, page == WizardPage.Reassign);
			this.PanelVisible(this.processingPanel, page == WizardPage.Processing);
			switch (page)
			{
				case WizardPage.Warning:
					this.cancelButton.Enabled = true;
					this.backButton.Enabled = false;
					this.forwardButton.Enabled = this.confirmationCheckBox.Checked;
					this.forwardButton.Text = "&Next >>";
					break;
				case WizardPage.Reassign:
					this.cancelButton.Enabled = true;
					this.backButton.Enabled = this.isReassigningIntegratedKeys;
					this.forwardButton.Enabled = true;
					this.forwardButton.Text = "Reassig&n";
					break;
				case WizardPage.Processing:
					this.cancelButton.Enabled = false;
					this.backButton.Enabled = true;
					this.forwardButton.Enabled = false;
					this.forwardButton.Text = "Do&ne";
					this.backButton.Text = "&Stop";
					this.ControlBox = false;
					break;
			}
			this.currentPage = page;
		}

		/// <summary>
		/// Sets each child control as well as the panel, because all three panels share the same
		/// bounds and sit on top of each other.
		/// </summary>
		private void PanelVisible(Panel panel, Boolean visible)
		{
			panel.Visible = visible;
			foreach (Control control in panel.Controls)
			{
				control.Visible = visible;
			}
		}

		private DrasaVioKeyListViewItem GetItem(String pid)
		{
			// Requests every field except SystemSecret and PublicIdReadable.
			return new DrasaVioKeyListViewItem(
				this.dataStore.RetrieveDrasaVioKey(pid, ~(DrasaVioKey.Fields.SystemSecret | DrasaVioKey.Fields.PublicIdReadable), ref this._keyRetrievingHandle)
			);
		}

		private void ReassignKeyDialog_Load(object sender, EventArgs e)
		{
			// Loads the warning text from an RTF resource stored next to this type's namespace in
			// the assembly.
			using (Stream stream = this.GetType().Assembly.GetManifestResourceStream(
				this.GetType(), "IntegratedUserReassignWarning.rtf"))
			{
				warningRichTextBox.LoadFile(stream, RichTextBoxStreamType.RichText);
			}

			Boolean hasDomainFromKeys = false;
			int itemsAdded = 0;
			
			foreach (String pid in this.ids)
			{
				DrasaVioKeyListViewItem listViewItem = this.GetItem(pid);
				if (listViewItem.Data.Domain != null)
				{
					hasDomainFromKeys = true;
				}

				this.selectedKeysListView.Items.Add(listViewItem);

				itemsAdded++;

				// Shows at most four keys. With 10 ids, the fourth item makes itemsAdded 4 and
				// adds "(6 more...)" before stopping. With exactly 4 ids, all four are listed and
				// no summary row is added.
				if (itemsAdded > 3 && this.ids.Count > 4)
				{
					this.selectedKeysListView.Items.Add(new ListViewItem(
						String.Format("({0} more...)", this.ids.Count - 4)
					));
					break;
				}
			}

			// The local NetBIOS domain is prefilled only when none of the listed keys has a
			// domain.
			if (!hasDomainFromKeys)
			{
				DomainConfigUtil.DomainInfo domainInfo = DomainConfigUtil.GetDomainInfo();
				this.targetDomainTextBox.Text = domainInfo.DomainNameFlat.ToUpper();
			}

			if (this.isReassigningIntegratedKeys)
			{
				this.SwitchPage(WizardPage.Warning);
			}
			else
			{
				this.SwitchPage(WizardPage.Reassign);
			}
		}

		private void forwardButton_Click(object sender, EventArgs e)
		{
			switch (this.currentPage)
			{
				case WizardPage.Warning:
					this.SwitchPage(WizardPage.Reassign);
					break;
				case WizardPage.Reassign:
					// A No answer to any IsValid prompt keeps the user on the Reassign page.
					if (IsValid())
					{
						this.SwitchPage(WizardPage.Processing);
						this.StartProcessing();
					}
					break;
				case WizardPage.Processing:
					this.DialogResult = DialogResult.OK;
					this.Close();
					break;
			}
		}

		private void backButton_Click(object sender, EventArgs e)
		{
			switch (this.currentPage)
			{
				case WizardPage.Reassign:
					if (this.isReassigningIntegratedKeys)
					{
						this.SwitchPage(WizardPage.Warning);
					}
					break;
				case WizardPage.Processing:
					// Only requests a stop; DoWork checks the flag before each key, so keys
					// already stored stay changed.
					this.reassignKeysWorker.CancelAsync();
					break;
				case WizardPage.Warning:
					break;
			}
		}

		private void confirmationCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			this.forwardButton.Enabled = this.confirmationCheckBox.Checked;
		}

		private void StartProcessing()
		{
			// The bar is in percent, matching the values DoWork reports.
			this.reassignmentProgressBar.Value = 0;
			this.reassignmentProgressBar.Maximum = 100;
			this.reassignmentProgressBar.Step = 1;
			this.reassignmentOutputTextBox.Text = String.Format(
				"Reassigning {0} keys.",
				this.ids.Count
			);
			this.reassignKeysWorker.RunWorkerAsync();
		}

		private void reassignKeysWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				int processCount = 0;
				// Both targets are read once before the loop, so every key gets the same values.
				String targetUsername = this.targetUserTextBox.Text;
				String targetDomain = this.targetDomainTextBox.Text;

				foreach (String id in this.ids)
				{
					if (this.reassignKeysWorker.CancellationPending)
					{
						throw new OperationCanceledException();
					}
					// Progress is reported before each key is stored. With 3 ids the values are
					// 33, 66 and 100.
					int pct = (int)(((Double)(++processCount) / this.ids.Count) * 100);
					this.reassignKeysWorker.ReportProgress(pct);
					DrasaVioKey key = new DrasaVioKey();
					key.PublicId = id;
					// Only fields added to this mask are written, so an empty text box leaves that
					// stored field as it is.
					DrasaVioKey.Fields keyFields = 0;
					if (targetUsername == "<none>")
					{
						key.Username = null;
						keyFields |= DrasaVioKey.Fields.Username;
					}
					else if (targetUsername != "")
					{
						key.Username = targetUsername;
						keyFields |= DrasaVioKey.Fields.Username;
					}
					if (targetDomain == "<none>")
					{
						key.Domain = null;
						keyFields |= DrasaVioKey.Fields.Domain;
					}
					else if (targetDomain != "")
					{
						key.Domain = targetDomain;
						keyFields |= DrasaVioKey.Fields.Domain;
					}
					this.dataStore.StoreDrasaVioKey(id, key, keyFields); 
				}

				// An empty domain box falls back to the first listed key's domain, so the group
				// lookup below still has a domain.
				if (targetDomain == "")
				{
					targetDomain = (this.selectedKeysListView.Items[0] as DrasaVioKeyListViewItem).Data.Domain;
				}
				// Group membership is attempted only when a real user and domain are known and the
				// checkbox is checked. The setting is read again here instead of using
				// bootstrapSid.
				if (targetUsername != "" && targetDomain != "" && targetUsername != "<none>" && targetDomain != "<none>" && this.bootstrap.Checked)
				{
					var setting = this.dataStore.RetrieveSetting("BootstrapGroup");
					if (setting != null)
					{
						var groupSid = StringUtil.StringSidToSid(setting.Value);
						if (groupSid != null)
						{
							DirectoryEntry group = new DirectoryEntry(String.Format("LDAP://<SID={0}>", groupSid.Value));
							try
							{
								NameTranslateClass t = new NameTranslateClass();
								t.Init((int)ADS_NAME_INITTYPE_ENUM.ADS_NAME_INITTYPE_GC, "");
								t.Set((int)ADS_NAME_TYPE_ENUM.ADS_NAME_TYPE_NT4, String.Format("{0}\\{1}", targetDomain, targetUsername));

								String userDN = StringUtil.FixDNForADSI(t.Get((int)ADS_NAME_TYPE_ENUM.ADS_NAME_TYPE_1779));

								group.Properties["member"].Add(userDN);

								try
								{
									group.CommitChanges();
									this.reassignKeysWorker.ReportProgress(100, String.Format("Added {0}\\{1} to the new users group.", targetDomain, targetUsername));

								}
								catch (DirectoryServicesCOMException ex)
								{
									if (ex.ErrorCode != ErrorObjectAlreadyExists)
									{
										throw;
									}
								}
							}
							finally
							{
								group.Close();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The message is sent to the output box, then the exception is rethrown so
				// RunWorkerCompleted receives it in e.Error.
				this.reassignKeysWorker.ReportProgress(100, ex.Message);
				throw;
			}
		}

		private void reassignKeysWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			this.reassignmentProgressBar.Value = e.ProgressPercentage;
			if (e.UserState != null)
			{
				this.reassignmentOutputTextBox.Text += "\r\n" + e.UserState.ToString();
			}
		}

		private void reassignKeysWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.backButton.Enabled = false;
			if (_keyRetrievingHandle != null)
			{
				_keyRetrievingHandle.Dispose();
				_keyRetrievingHandle = null;
			}
			if (e.Error != null)
			{
				// Cancellation and license errors show only the message DoWork already reported;
				// any other error also appends its stack trace.
				if (!(e.Error is OperationCanceledException || e.Error is Melvator.Util.LicenseException))
				{
					this.reassignmentOutputTextBox.Text += "\r\n" + e.Error.StackTrace;
				}
			}
			else
			{
				this.reassignmentOutputTextBox.Text += "\r\nDone.";
			}
			this.ControlBox = true;
			// Done is enabled for success, error and cancel alike; pressing it closes the dialog
			// with OK.
			this.forwardButton.Enabled = true;
		}

		private void warningRichTextBox_LinkClicked(object sender,
			LinkClickedEventArgs e)
		{
			Process.Start(e.LinkText);
		}

		private void unassociate_Click(object sender, EventArgs e)
		{
			targetDomainTextBox.Text = "<none>";
			targetUserTextBox.Text = "<none>";
		}

		private void BootstrapEnable()
		{
			bootstrap.Enabled = targetUserTextBox.Text.Length > 0 && targetUserTextBox.Text != "<none>" && targetDomainTextBox.Text != "<none>" && this.bootstrapSid != null && this.bootstrapSid != "";
		}

		private void targetUserTextBox_TextChanged(object sender, EventArgs e)
		{
			this.BootstrapEnable();
		}

		private void targetDomainTextBox_TextChanged(object sender, EventArgs e)
		{
			this.BootstrapEnable();
		}

		/// <summary>
		/// Returns false only when the user answers No to a warning. Each check asks before
		/// continuing rather than blocking outright.
		/// </summary>
		private bool IsValid()
		{
			/* make sure that both the username and domain are set */
			DomainConfigUtil.DomainInfo domainInfo = DomainConfigUtil.GetDomainInfo();

			String domainName = null;

			// An empty domain box means the key's current domain is kept, so that domain, taken
			// from the first listed key, is the one checked.
			if (this.targetDomainTextBox.Text.Length == 0)
			{
				domainName = (this.selectedKeysListView.Items[0] as DrasaVioKeyListViewItem).Data.Domain;
			}

			if (this.targetDomainTextBox.Text.Length > 0 && this.targetDomainTextBox.Text != "<none>")
			{
				domainName = this.targetDomainTextBox.Text;
				// Compared without regard to case against the local flat domain name; a mismatch
				// asks the user to confirm.
				if (this.targetDomainTextBox.Text.ToLower() != domainInfo.DomainNameFlat.ToLower())
				{
					if (DialogResult.No == MessageBox.Show("The 'domain' field is not set to the NETBIOS name of this domain. This may cause your key(s) not to work! Do you wish to proceed anyway?", "Domain name", MessageBoxButtons.YesNo))
					{
						return false;
					}
				}
			}

			if (this.targetUserTextBox.Text.Length > 0 && this.targetUserTextBox.Text != "<none>")
			{
				if (domainName == null)
				{
					if (DialogResult.No == MessageBox.Show(String.Format("Setting a null domain name may cause your key(s) not to work! Do you wish to proceed anyway?"), "Null domain name", MessageBoxButtons.YesNo))
					{
						return false;
					}
				}
				else
				{
					// The translation is done only to test that the user exists. Any exception
					// counts as not found and brings up the prompt.
					try
					{
						NameTranslateClass t = new NameTranslateClass();
						t.Init((int)ADS_NAME_INITTYPE_ENUM.ADS_NAME_INITTYPE_GC, "");
						t.Set((int)ADS_NAME_TYPE_ENUM.ADS_NAME_TYPE_NT4, String.Format("{0}\\{1}", domainName, this.targetUserTextBox.Text));

						String userDN = StringUtil.FixDNForADSI(t.Get((int)ADS_NAME_TYPE_ENUM.ADS_NAME_TYPE_1779));
					}
					catch (System.Exception)
					{
						if (DialogResult.No == MessageBox.Show(String.Format("Cannot find the username {0}\\{1}. This may cause your key(s) not to work! Do you wish to proceed anyway?",
							domainName,
							this.targetUserTextBox.Text), "Username not found", MessageBoxButtons.YesNo))
						{
							return false;
						}
					}
				}
			}

			return true;
		}

		private void selectUser_Click(object sender, EventArgs e)
		{
			DrasaVioConfiguration.Utils u = new DrasaVioConfiguration.Utils();

			IdentityResolver resolver = u.ChooseItem(Tulpep.ActiveDirectoryObjectPicker.ObjectTypes.Users, Tulpep.ActiveDirectoryObjectPicker.Locations.JoinedDomain);
			if (resolver != null)
			{
				String[] usernameparts = resolver.Name.Split('\\');
				this.targetDomainTextBox.Text = usernameparts[0];
				this.targetUserTextBox.Text = usernameparts[1];
			}
		}

		private enum WizardPage
		{
			Warning,
			Reassign,
			Processing
		}
	}
}
