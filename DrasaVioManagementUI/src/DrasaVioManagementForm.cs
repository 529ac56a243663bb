/*
 * Windows Forms window that lists key records from the local registry or Active Directory, and
 * lets the user search, sort, inspect, reassign, delete, import and export them. A
 * BackgroundWorker asks the store for the filtered, sorted set and puts it in sparseKeys.
 * RefreshView sizes the virtual list view to that array, and GetItem builds rows on demand by
 * public id, caching them in pidMap. Being connected means dataStore is non-null, and RefreshData
 * connects lazily before each load. Long operations disable the window and re-enable it on
 * completion, and one Stop button calls whichever cancel handler was registered last.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Principal;
using System.ComponentModel;
using System.Collections.Generic;

using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.Serialization;
using Melvator.DrasaVio.DataStore.ActiveDirectory;
using Melvator.DrasaVio.DataStore.WindowsRegistry;
using Melvator.DrasaVio.DataStore.ActiveDirectory.Configuration;
using Melvator.Security;
using Melvator.Util;
using Melvator.YubiAuth;

using log4net;

namespace DrasaVioManagementUI
{
	public class DrasaVioManagementForm : Form
	{
		// logging
		private static readonly ILog log = LogManager.GetLogger(typeof(DrasaVioManagementForm));

		/// <summary>
		/// Null means disconnected. Every data access below assumes a caller has checked
		/// IsConnected or run LazyConnect first.
		/// </summary>
		IDataStore dataStore;

		/// <summary>
		/// Sort and search state, read by dataStoreWorker_DoWork on each load. Changing any of
		/// these has no visible effect until RefreshData runs.
		/// </summary>
		DrasaVioColumns currentSortColumn = DrasaVioColumns.Username;
		SortOrder currentSortOrder = SortOrder.Ascending;
		/// <summary>
		/// Null means no text filter. searchReturnNulls goes to the store with it, and it is the
		/// only difference between the Assigned and Unassigned filters, which both search Username
		/// with empty text.
		/// </summary>
		string currentSearch = null;
		bool searchReturnNulls = true;
		DrasaVioColumns currentSearchColumn = DrasaVioColumns.None;
		/// <summary>
		/// Row i of the virtual list view is sparseKeys[i]. The whole array is replaced on each
		/// load, so selected indices only mean something against the array that was current when
		/// they were taken.
		/// </summary>
		DrasaVioKey[] sparseKeys = new DrasaVioKey[0];
		/// <summary>
		/// Cache of fully fetched rows, keyed by public id rather than row index so entries stay
		/// valid when a new sort reorders the rows. It is emptied at the start of each load.
		/// </summary>
		Dictionary<string, DrasaVioKeyListViewItem> pidMap = new Dictionary<string, DrasaVioKeyListViewItem>();
		List<TreeNode> domainNodes = new List<TreeNode>();

		/// <summary>
		/// Handles passed by ref to the data store for the listing and for per-key retrieval.
		/// Disposing them is how Disconnect and RefreshData abandon work in progress.
		/// </summary>
		IDisposable _keyListingHandle;
		IDisposable _keyRetrievingHandle;

		bool IsConnected { get { return dataStore != null; } }

		// set to true when we should cancel deleting
		bool stopDelete = false;
		// set to true when we should cancel retrieving keys from a sparse array
		bool stopCollect = false;

		/// <summary>
		/// Unlike the Active Directory path, exceptions from Connect are not caught here and reach
		/// the caller.
		/// </summary>
		public void ConnectToRegistry()
		{
			dataStore = new RegistryDataStore();
			dataStore.Connect();
			connectionStatusLabel.Text = string.Format("Connected to local registry.");
			connectionStatusLabel.ForeColor = Color.Green;
		}

		public void ConnectToActiveDirectory(ActiveDirectoryDataStoreConfiguration config)
		{
			try
			{
				// The store is built and connected in a local and assigned to dataStore only after
				// Connect returns. A failed attempt therefore leaves dataStore as it was and shows
				// the error in red instead of throwing.
				var ds = new ActiveDirectoryDataStore();
				ds.Config = config;
				log.DebugFormat("AD config: {0}", config.ToString());
				ds.Connect();
				dataStore = ds;
				connectionStatusLabel.Text = string.Format("Connected to {0}.", ds.Config.DomainControllerName);
				connectionStatusLabel.ForeColor = Color.Green;
			}
			catch (Exception e)
			{
				log.Error(e);
				connectionStatusLabel.Text = e.Message.Trim();
				connectionStatusLabel.ForeColor = Color.Red;
			}
		}

		public void ConnectToActiveDirectoryWithDefaults()
		{
			ConnectToActiveDirectory(new ActiveDirectoryDataStoreConfiguration());
		}

		public void Disconnect()
		{
			// cancel any pending search or retrieval
			if (_keyListingHandle != null)
			{
				_keyListingHandle.Dispose();
				_keyListingHandle = null;
			}
			if (_keyRetrievingHandle != null)
			{
				_keyRetrievingHandle.Dispose();
				_keyRetrievingHandle = null;
			}

			// Pending listing and retrieval handles are released before the store is disposed. The
			// views, buttons and status are reset only when there was a connection.
			if (IsConnected)
			{
				DisposeUtil.SafeDispose(dataStore);
				dataStore = null;

				ClearViews();
				EnableKeyRequiredOperations(false);

				connectionStatusLabel.Text = "Disconnected.";
				connectionStatusLabel.ForeColor = Color.Yellow;
			}
		}

		/// <summary>
		/// Maps a list column or search choice to the store's field flags. Assigned and Unassigned
		/// both map to Username, All maps to the complement of None, and any unlisted value falls
		/// through default to None. Example: a click on the Created column sorts by SerialNumber.
		/// </summary>
		DrasaVioKey.Fields FieldForColumn(DrasaVioColumns c)
		{
			switch (c)
			{
				case DrasaVioColumns.Username:
				case DrasaVioColumns.Assigned:
				case DrasaVioColumns.Unassigned:
					return DrasaVioKey.Fields.Username;
				case DrasaVioColumns.Domain: return DrasaVioKey.Fields.Domain;
				case DrasaVioColumns.KeyID: return DrasaVioKey.Fields.PublicId;
				case DrasaVioColumns.KeyType: return DrasaVioKey.Fields.KeyType;
				case DrasaVioColumns.OtpCounter: return DrasaVioKey.Fields.OtpCounter;
				case DrasaVioColumns.LastModified: return DrasaVioKey.Fields.Timestamp;
				case DrasaVioColumns.LastUsed: return DrasaVioKey.Fields.LastUsed;
				case DrasaVioColumns.Created: return DrasaVioKey.Fields.SerialNumber;
				default:
				case DrasaVioColumns.None: return DrasaVioKey.Fields.None;
				case DrasaVioColumns.All: return ~DrasaVioKey.Fields.None;
			}
		}

		/// <summary>
		/// Virtual-mode callback: the list view asks for each visible row by index and gets back
		/// the cached or freshly fetched item.
		/// </summary>
		private void usersListView_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
		{
			e.Item = GetItem((uint)e.ItemIndex);
		}

		/// <summary>
		/// Prefetches each row in the inclusive StartIndex..EndIndex range so that later
		/// RetrieveVirtualItem calls find it in pidMap.
		/// </summary>
		private void usersListView_CacheVirtualItems(object sender, CacheVirtualItemsEventArgs e)
		{
			// this would populate the map by index value, except
			// that these index values are invalid once the sort changes!
			for (int i = e.StartIndex; i <= e.EndIndex; i++)
				GetItem((uint)i);
		}

		/// <summary>
		/// Translates a row index to its public id through sparseKeys. An index past the end is
		/// logged with both the array length and VirtualListSize, which shows when the two are out
		/// of step, and the exception is rethrown.
		/// </summary>
		DrasaVioKeyListViewItem GetItem(uint index)
		{
			try
			{
				var pid = sparseKeys[index].PublicId;
				return GetItem(pid);
			}
			catch (IndexOutOfRangeException)
			{
				log.Error(string.Format("requested index {0} of {1}, lv total {2}",
					index, sparseKeys.Length, usersListView.VirtualListSize));
				throw;
			}
		}

		/// <summary>
		/// Returns the cached row for pid. Otherwise it fetches the record with every field except
		/// SystemSecret and AesKey, wraps it in a list item and caches it, so each pid costs one
		/// store call per load.
		/// </summary>
		DrasaVioKeyListViewItem GetItem(string pid)
		{
			if (pidMap.ContainsKey(pid))
				return pidMap[pid];
			var key = dataStore.RetrieveDrasaVioKey(pid,
				~(DrasaVioKey.Fields.SystemSecret
				| DrasaVioKey.Fields.AesKey
				),
				ref _keyRetrievingHandle);
			var item = new DrasaVioKeyListViewItem(key);
			pidMap[pid] = item;
			return item;
		}

		/// <summary>
		/// Sets which commands are available. A connection alone enables import and refresh. One or
		/// more selected rows also enable export, delete and reassign, and exactly one selected row
		/// enables properties.
		/// </summary>
		public void EnableKeyRequiredOperations(bool enabled)
		{
			int selCount = usersListView.SelectedIndices.Count;
			importKeysToolStripMenuItem.Enabled = enabled;
			refreshToolStripMenuItem.Enabled = enabled;

			// must be > 0 to export keys
			exportKeysToolStripMenuItem.Enabled = enabled && selCount > 0;
			deleteKeysButton.Enabled = enabled && selCount > 0;
			deleteKeysToolStripMenuItem.Enabled = enabled && selCount > 0;
			deleteToolStripMenuItem.Enabled = enabled && selCount > 0;
			reassignButton.Enabled = enabled && selCount > 0;
			reassignKeysToolStripMenuItem1.Enabled = enabled && selCount > 0;
			reassignToolStripMenuItem.Enabled = enabled && selCount > 0;

			// must be one to show properties
			propertiesButton.Enabled = enabled && selCount == 1;
			propertiesToolStripMenuItem.Enabled = enabled && selCount == 1;
			propertiesToolStripMenuItem1.Enabled = enabled && selCount == 1;

			// The status text goes back to Ready only when it still shows a selection count.
			// Messages such as "Loaded 12 keys" survive a change to a single selection.
			if (selCount > 1)
				toolStripStatusLabel.Text = string.Format("Selected {0} keys.", selCount);
			else if (toolStripStatusLabel.Text.StartsWith("Selected "))
				toolStripStatusLabel.Text = "Ready.";
		}

		/// <summary>
		/// Setting VirtualListSize to 0 drops all rows, so the list view stops asking for items
		/// from an array that is about to be replaced.
		/// </summary>
		public void ClearViews()
		{
			usersListView.BeginUpdate();
			usersListView.VirtualListSize = 0;
			usersListView.EndUpdate();
		}

		/// <summary>
		/// Chooses a store only when none is connected, using GuessDataStore to pick Active
		/// Directory or the local registry.
		/// </summary>
		public void LazyConnect()
		{
			if (!IsConnected)
			{
				if (GuessDataStore())
					ConnectToActiveDirectoryWithDefaults();
				else
					ConnectToRegistry();
			}
		}

		/// <summary>
		/// Returns true, meaning use Active Directory, when the machine name differs from the
		/// user's domain name; for a local login the two are the same. Example: machine WS01 with
		/// domain CORP gives true, and machine WS01 with domain WS01 gives false.
		/// </summary>
		public bool GuessDataStore()
		{
			// if we're not joined to a domain, go with the registry
			if (!Environment.MachineName.Equals(Environment.UserDomainName, StringComparison.InvariantCultureIgnoreCase))
				return true;
			return false;
		}

		public DrasaVioManagementForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Publishes the loaded sparseKeys to the list view by setting its virtual size, so it must
		/// follow a completed load. The finally block re-enables the window even if a step throws.
		/// </summary>
		public void RefreshView()
		{
			EnableEverything(false);
			try
			{
				ClearViews();
				usersListView.BeginUpdate();

				// enable batch mode
				usersListView.VirtualListSize = sparseKeys.Length;

				EnableKeyRequiredOperations(true);
			}
			finally
			{
				usersListView.EndUpdate();
				EnableEverything(true);
			}
		}

		/// <summary>
		/// Disables or restores input to the whole window, showing the wait cursor while disabled.
		/// Each long operation calls this with false and relies on its completion path to call it
		/// with true.
		/// </summary>
		private void EnableEverything(bool enabled)
		{
			UseWaitCursor = !enabled;
			usersListView.Enabled = enabled;
			mainMenuStrip.Enabled = enabled;
			mainToolStrip.Enabled = enabled;
		}

		private void refreshToolStripMenuItem_Click(object sender, EventArgs e)
		{
			RefreshData();
		}

		/// <summary>
		/// Reloads the key list from the store in the background. Pending handles are released and
		/// the selection is cleared before the list is emptied, because selected indices refer to
		/// the old array. A new BackgroundWorker is created for each reload, and its completion
		/// handler calls RefreshView, which re-enables the window.
		/// </summary>
		public void RefreshData()
		{
			LazyConnect();
			if (!IsConnected) return;

			// restart both search and attribute retrieval
			if (_keyListingHandle != null)
			{
				_keyListingHandle.Dispose();
				_keyListingHandle = null;
			}
			if (_keyRetrievingHandle != null)
			{
				_keyRetrievingHandle.Dispose();
				_keyRetrievingHandle = null;
			}

			usersListView.SelectedIndices.Clear();

			EnableEverything(false);
			ClearViews();

			statusProgressBar.Visible = true;
			statusProgressBar.Maximum = 100;
			statusProgressBar.Step = 1;
			statusProgressBar.Value = 0;
			toolStripStatusLabel.Text = string.Format("Loading data...");
			// Lets the status text and progress bar paint before the worker starts.
			Application.DoEvents();

			dataStoreWorker = new BackgroundWorker();
			dataStoreWorker.WorkerReportsProgress = true;
			dataStoreWorker.DoWork += dataStoreWorker_DoWork;
			dataStoreWorker.RunWorkerCompleted += dataStoreWorker_RunWorkerCompleted;
			dataStoreWorker.RunWorkerAsync();
		}

		/// <summary>
		/// True when the current Windows user is in the Domain Admins group of the user's own
		/// account domain.
		/// </summary>
		public static bool IsAdmin()
		{
			WindowsIdentity identity = WindowsIdentity.GetCurrent();
			WindowsPrincipal principal = new WindowsPrincipal(identity);
			return principal.IsInRole(new SecurityIdentifier(
				WellKnownSidType.AccountDomainAdminsSid,
				identity.User.AccountDomainSid));
		}

		/// <summary>
		/// Runs on the worker thread, using the sort and search state as it stands when the load
		/// starts. Ascending is requested unless the order is Descending, so SortOrder.None also
		/// sorts ascending.
		/// </summary>
		void dataStoreWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// flush backing maps
			pidMap.Clear();

			// blocking fetch, fills out the public ids
			var list = dataStore.RetrieveDrasaVioKeys(currentSearch,
					FieldForColumn(currentSearchColumn),
					FieldForColumn(currentSortColumn),
					currentSortOrder != SortOrder.Descending,
					FieldForColumn(currentSortColumn),
					_showHiddenKeys,
					searchReturnNulls,
					ref _keyListingHandle);

			// pick out the public ids into an array for quick access
			sparseKeys = new DrasaVioKey[list.Count];
			// Copying into an array gives the list view constant-time access by row index.
			list.CopyTo(sparseKeys, 0);

			if (sparseKeys.Length > 0)
				_ = sparseKeys[0].PublicId;
		}

		/// <summary>
		/// Runs on the UI thread after the load. On error or cancellation the message is shown, but
		/// RefreshView still runs and sizes the list from whatever sparseKeys then holds.
		/// </summary>
		void dataStoreWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			statusProgressBar.Visible = false;
			if (e.Cancelled)
				toolStripStatusLabel.Text = "Cancelled.";
			else if (e.Error != null)
				toolStripStatusLabel.Text = e.Error.Message;
			else
				toolStripStatusLabel.Text = string.Format("Loaded {0} keys", sparseKeys.Length);
			RefreshView();
		}

		/// <summary>
		/// The column index is cast straight to DrasaVioColumns, so the designer's column order
		/// must match the enum's order for these columns. Clicking the current sort column flips
		/// the order, while a new column always starts ascending.
		/// </summary>
		private void usersListView_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			toolStripStatusLabel.Text = string.Format("Sorting by {0}...", usersListView.Columns[e.Column].Text);
			if (e.Column == (int)currentSortColumn)
			{
				switch (currentSortOrder)
				{
					case SortOrder.Ascending:
						currentSortOrder = SortOrder.Descending;
						break;
					case SortOrder.Descending:
						currentSortOrder = SortOrder.Ascending;
						break;
					default:
						currentSortOrder = SortOrder.Ascending;
						break;
				}
				Win32Interop.SetSortIcon(usersListView, e.Column, currentSortOrder);
			}
			else
			{
				currentSortOrder = SortOrder.Ascending;
				currentSortColumn = (DrasaVioColumns)e.Column;
				Win32Interop.SetSortIcon(usersListView, e.Column, currentSortOrder);
			}
			// Sorting happens in the store, so a new sort means a full reload.
			RefreshData();
		}

		/// <summary>
		/// Returns a fixed string instead of the base Form description.
		/// </summary>
		public override string ToString()
		{
			return "Disabled due to func-eval bug";
		}

		/// <summary>
		/// Starts or restarts a search using the text box and currentSearchColumn. Text typed while
		/// the column is None is promoted to a search across All fields.
		/// </summary>
		private void DoSearch()
		{
			if (currentSearchColumn == DrasaVioColumns.None && quickSearchTextBox.Text.Length > 0)
				currentSearchColumn = DrasaVioColumns.All;

			// if the search column has something to search by...
			if (currentSearchColumn != DrasaVioColumns.None)
			{
				List<ModHexClass> allowedToBeInInput = new List<ModHexClass>();
				allowedToBeInInput.Add(ModHexClass.OTP);
				allowedToBeInInput.Add(ModHexClass.OTP_LEADING);
				allowedToBeInInput.Add(ModHexClass.STATIC);
				// Input that ModHex classifies as none of the three allowed classes goes to
				// EncodeOtp, which may rewrite the text box before it is read below.
				ModHexClass clazz = ModHex.Classify(quickSearchTextBox.Text);
				if (!allowedToBeInInput.Contains(clazz))
					EncodeOtp();

				// Empty text leaves searchReturnNulls as it was. That is how the Assigned and
				// Unassigned choices keep their setting while searching with no text.
				if (quickSearchTextBox.Text.Length > 0)
				{
					currentSearch = quickSearchTextBox.Text;
					searchReturnNulls = false;
				}
				else
					currentSearch = null;

				// set action to stop
				this.toolStripSearchButton.ImageIndex = 8;
				// Image index 8 with this text makes the search button call DoneWithSearch on its
				// next click.
				this.toolStripSearchButton.Text = "Clear Search";

				RefreshData();
			}
			else
			{
				// handle case where nothing to search on
				DoneWithSearch();
			}
		}

		/// <summary>
		/// Clears the search and resets the field choice to All Tokens. The dropdown handler is
		/// called with a null sender, which its None case checks, so it does not call back into
		/// this method. calledByDropdown stops the loop in the other direction when the user picked
		/// All Tokens.
		/// </summary>
		private void DoneWithSearch(bool calledByDropdown = false)
		{
			currentSearch = null;
			quickSearchTextBox.Clear();
			if (!calledByDropdown)
				quickSearchField_DropDownItemClicked(null, new ToolStripItemClickedEventArgs(allFieldsToolStripMenuItem));
			toolStripStatusLabel.Text = "Ready.";
			this.toolStripSearchButton.ImageIndex = 7;
			this.toolStripSearchButton.Text = "Search";
			RefreshData();
		}

		private void quickSearchTextBox_Enter(object sender, EventArgs e)
		{
			quickSearchTextBox.SelectAll();
			quickSearchTextBox.Focus();
		}

		/// <summary>
		/// Return searches only when there is text, but the key is swallowed either way so it never
		/// reaches the text box.
		/// </summary>
		private void quickSearchTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				if (quickSearchTextBox.Text.Length > 0)
					DoSearch();

				e.Handled = true;
				e.SuppressKeyPress = true;
			}
			else
				e.Handled = false;
		}

		/// <summary>
		/// Escape clears the search and its filter when the key is released.
		/// </summary>
		private void quickSearchTextBox_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape)
			{
				DoneWithSearch();
				e.Handled = true;
				e.SuppressKeyPress = true;
			}
		}

		private void quickSearchTextBox_TextChanged(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Each item's Tag must be the exact name of an DrasaVioColumns member, or Enum.Parse
		/// throws. Assigned and Unassigned are not real columns. They become an empty search on
		/// Username, and searchReturnNulls picks which of the two lists comes back.
		/// </summary>
		private void quickSearchField_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
		{
			// Checks only the clicked item, which gives the dropdown radio-button behaviour.
			foreach (ToolStripMenuItem item in quickSearchFieldDropdown.DropDownItems)
				item.Checked = (item == e.ClickedItem);
			currentSearchColumn = (DrasaVioColumns)Enum.Parse(typeof(DrasaVioColumns), e.ClickedItem.Tag.ToString());
			quickSearchFieldDropdown.Text = e.ClickedItem.Text;
			switch (currentSearchColumn)
			{
				// A null sender means DoneWithSearch made this call and is already clearing. Only
				// a real click goes on to DoneWithSearch(true).
				case DrasaVioColumns.None:
					quickSearchTextBox.Text = "";
					searchReturnNulls = false;
					if (sender != null)
					{
						DoneWithSearch(true);
						return;
					}
					break;
				case DrasaVioColumns.Assigned:
					currentSearchColumn = DrasaVioColumns.Username;
					quickSearchTextBox.Text = "";
					searchReturnNulls = false;
					DoSearch();
					return;
				case DrasaVioColumns.Unassigned:
					currentSearchColumn = DrasaVioColumns.Username;
					quickSearchTextBox.Text = "";
					searchReturnNulls = true;
					DoSearch();
					return;
				// Username, Domain and KeyID rerun an active search on the new field. With no
				// search active, the choice is stored for the next search and searchReturnNulls is
				// reset.
				default:
					if (currentSearch != null)
						DoSearch();
					else
						searchReturnNulls = true;
					break;
			}
		}

		/// <summary>
		/// Keyboard shortcuts on the list: Delete asks to delete the selection, Ctrl+A selects
		/// every row through Win32Interop, and Ctrl+F moves focus to the search box.
		/// </summary>
		private void usersListView_KeyUp(object sender, KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Delete:
					ConfirmAndDelete();
					e.Handled = true;
					break;
				case Keys.A:
					if (e.Control)
					{
						// select all
						Win32Interop.SelectAll(usersListView);
					}
					break;
				case Keys.F:
					if (e.Control)
					{
						quickSearchTextBox.Focus();
					}
					break;
			}
		}

		private void deleteKeysButton_Click(object sender, EventArgs e)
		{
			ConfirmAndDelete();
		}

		private void deleteKeysToolStripMenuItem_Click(object sender, EventArgs e)
		{
			ConfirmAndDelete();
		}

		/// <summary>
		/// Collects the public ids of the selected rows from sparseKeys, so it must run before any
		/// reload replaces that array.
		/// </summary>
		private void ConfirmAndDelete()
		{
			// get selected hash keys (public ids)
			List<string> publicIds = new List<string>();
			foreach (int i in usersListView.SelectedIndices)
				publicIds.Add(sparseKeys[i].PublicId);

			ConfirmAndDelete(publicIds);
		}

		/// <summary>
		/// With no ids there is no message and nothing is deleted. With one or more, Cancel is the
		/// default button, so pressing Enter does not delete.
		/// </summary>
		private void ConfirmAndDelete(ICollection<string> ids)
		{
			// confirm delete
			string confirmMessage = null;
			if (ids.Count == 1)
				confirmMessage = string.Format("If you delete this key, the user in possession of it will no longer be able to log into their account.  Are you sure you wish to continue?");
			else if (ids.Count > 1)
				confirmMessage = string.Format("If you delete these keys, the users in possession of them will no longer be able to log into their accounts.  Are you sure you wish to continue?");

			if (confirmMessage != null &&
				MessageBox.Show(this, confirmMessage, "Confirm Key Deletion", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK)
				DeleteSelectedIDs(ids);
		}

		/// <summary>
		/// Deletes keys one at a time, counting each failure without stopping. Application.DoEvents
		/// between keys lets the Stop button set stopDelete, which is checked after the current key
		/// finishes. Example: five ids with one failure shows the report with "Deleted 4 keys." and
		/// "Failed to delete 1 keys.", while a run with no failures only updates the status bar.
		/// </summary>
		private void DeleteSelectedIDs(ICollection<string> ids)
		{
			stopDelete = false;

			// track counts for the progress UI
			int count = 0;
			int stopCount = ids.Count;

			statusProgressBar.Visible = true;
			statusProgressBar.Step = 1;
			statusProgressBar.Maximum = stopCount;
			statusProgressBar.Value = 0;

			//do long tasks without updating list
			EnableEverything(false);
			using (var report = new OperationReportDialog())
			{
				// The assignment sets the status text and passes the same string to the report.
				report.AddLine(toolStripStatusLabel.Text = string.Format("Deleting {0} keys...", stopCount));
				BeginInterruptableOperation((sender, e) => stopDelete = true);
				Application.DoEvents();
				int successes = 0;
				int failures = 0;
				try
				{
					foreach (var publicId in ids)
					{
						count++;
						try
						{
							dataStore.RemoveDrasaVioKey(publicId);
							successes++;
						}
						catch (Exception ex)
						{
							failures++;
							report.AddLine(ex.Message);
						}

						// update progress...
						statusProgressBar.Value = count;
						Application.DoEvents();

						if (stopDelete)
						{
							report.AddLine("Stopping operation");
							break;
						}
					}
					if (failures == 0)
					{
						toolStripStatusLabel.Text = string.Format("Deleted {0} keys.", successes);
					}
					else
					{
						report.AddLine(string.Format("Deleted {0} keys.", successes));
						report.AddLine(string.Format("Failed to delete {0} keys.", failures));
						report.ShowDialog();
					}
				}
				finally
				{
					// Runs whether or not deletion threw. RefreshData reloads the list, and its
					// completion re-enables the window disabled above.
					FinishInterruptableOperation();
					statusProgressBar.Visible = false;
					RefreshData();
				}
			}
		}

		private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			using (var about = new AboutDialog())
				about.ShowDialog();
		}

		private void connectToToolStripMenuItem_Click(object sender, EventArgs e)
		{
			using (var dialog = new ActiveDirectoryConnectDialog())
			{
				if (dialog.ShowDialog() == DialogResult.OK)
				{
					Disconnect();
					ConnectToActiveDirectory(dialog.Config);
					// A failed connect keeps its red message: reloading would connect to the guessed store.
					if (IsConnected)
						RefreshData();
				}
			}
		}

		private void disconnectToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Disconnect();
		}

		/// <summary>
		/// Same as the Other partition path but with a default configuration. The reload happens
		/// only if the connection succeeded.
		/// </summary>
		private void connectCurrentPartitionToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Disconnect();
			ConnectToActiveDirectoryWithDefaults();
			if (IsConnected)
				RefreshData();
		}

		/// <summary>
		/// Reloads without checking IsConnected, since any failure in ConnectToRegistry surfaces as
		/// an exception rather than a red status message.
		/// </summary>
		private void localRegistryToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Disconnect();
			ConnectToRegistry();
			RefreshData();
		}

		private void add600HashesToolStripMenuItem_Click(object sender, EventArgs args)
		{
		}

		private void add2000HashesToolStripMenuItem_Click(object sender, EventArgs e)
		{
		}

		private void add70000RecordsToolStripMenuItem_Click(object sender, EventArgs e)
		{
		}

		// for testing the scrollbar
		[Conditional("DEBUG_VERACODE_USES_DEBUG_SO_CHANGING_TO_SOMETHING_ELSE")]
		private void AddHashes(int count)
		{
			// Calls to this method are compiled only when the conditional symbol above is defined.
			// It writes count generated records, and the fixed seed 42 makes every run produce the
			// same ids and keys. Example: i = 105 gives TestUser6 in TestDomain6, since usernames
			// cycle through 100 values and domains through 10.
			statusProgressBar.Visible = true;
			statusProgressBar.Step = 1;
			statusProgressBar.Maximum = count;
			statusProgressBar.Value = 0;
			EnableEverything(false);

			toolStripStatusLabel.Text = string.Format("Adding {0} keys...", count);
			Application.DoEvents();

			LazyConnect();
			if (IsConnected)
			{
				IDisposable handle = null;
				try
				{
					Random rand = new Random(42);
					byte[] buf = new byte[16];
					for (int i = 0; i < count; i++)
					{
						DrasaVioKey key = new DrasaVioKey();
						rand.NextBytes(buf);
						key.PublicId = Hex.Encode(buf);
						key.SerialNumber = i;
						key.Username = "TestUser" + ((i % 100) + 1).ToString();
						key.Domain = "TestDomain" + ((i % 10) + 1).ToString();
						rand.NextBytes(buf);
						key.AesKey = Hex.Encode(buf);

						// Shifting right by 8 keeps the counter within 0 to 8388607.
						key.OtpCounter = rand.Next() >> 8;
						key.Timestamp = 0;

						dataStore.CreateDrasaVioKey(key.PublicId, key,
							~(DrasaVioKey.Fields.SystemSecret | DrasaVioKey.Fields.AesKey),
							ref handle);
						statusProgressBar.Value = i;
						Application.DoEvents();
					}
				}
				catch (Exception e)
				{
					log.Error(e);
					MessageBox.Show(e.StackTrace, e.Message, MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
				finally
				{
					if (handle != null)
					{
						handle.Dispose();
						handle = null;
					}
				}
				statusProgressBar.Visible = false;
				RefreshData();
			}
		}

		/// <summary>
		/// Setup that needs a live window. The small image list gives the toolbar its search icons
		/// at indices 7 and 8, and the tile size comes from measured text. The virtual-mode
		/// handlers are attached before the first load.
		/// </summary>
		private void DrasaVioManagementForm_Load(object sender, EventArgs e)
		{
			// config image lists
			mainToolStrip.ImageList = smallUserImages;
			toolStripSearchButton.ImageIndex = 7;

			// config things that cannot be done at design time
			using (var g = this.CreateGraphics())
			{
				SizeF boundingBox = g.MeasureString("5cf465d99a80c4aaa4c84b867df97bc4", (usersListView.Font));
				// Tile width is the sample text width plus one large icon plus 20 pixels, and the
				// height allows 6.5 text lines.
				int width = (int)boundingBox.Width + largeUserImages.ImageSize.Width + 20;
				int height = (int)(boundingBox.Height * 6.5);
				usersListView.TileSize = new Size(width, height);
			}

			usersListView.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler(usersListView_RetrieveVirtualItem);
			usersListView.CacheVirtualItems += new CacheVirtualItemsEventHandler(usersListView_CacheVirtualItems);
			RefreshData();
		}

		/// <summary>
		/// Also reached from the range-selection handler with null arguments, which this method
		/// ignores.
		/// </summary>
		private void usersListView_SelectedIndexChanged(object sender, EventArgs e)
		{
			EnableKeyRequiredOperations(IsConnected);
		}

		/// <summary>
		/// Rewrites the search box from a typed token to the value the store is searched by. It
		/// takes the first single ModHex class from the classification, splits off the public id
		/// part and normalizes it. That part is ModHex-decoded to bytes and replaced by
		/// CryptoUtil.GetPublicIDHash of those bytes. On any exception the text stays as typed and
		/// the message goes to the status bar.
		/// </summary>
		void EncodeOtp()
		{
			try
			{
				var firstClass = ModHex.SingleClasses(ModHex.Classify(quickSearchTextBox.Text))[0];
				string id, raw;
				YubiTokenDecoder.SplitYubiString(quickSearchTextBox.Text, out id, out raw);

				var pidBytes = ModHex.Decode(YubiTokenDecoder.NormalizePublicId(id, firstClass), firstClass);

				id = CryptoUtil.GetPublicIDHash(pidBytes);

				quickSearchTextBox.Text = id;
			}
			catch (Exception e)
			{
				toolStripStatusLabel.Text = e.Message;
			}
		}

		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Releases the store and pending handles when the window closes.
		/// </summary>
		private void DrasaVioManagementForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (IsConnected)
				Disconnect();
		}

		private void usersListView_ItemActivate(object sender, EventArgs e)
		{
			DoProperties();
		}

		/// <summary>
		/// The button's image index is its state: 7 runs a search, 8 clears it, and any other value
		/// is treated as 7.
		/// </summary>
		private void toolStripSearchButton_Click(object sender, EventArgs e)
		{
			// search or clear search based on state
			switch (toolStripSearchButton.ImageIndex)
			{
				default:
				case 7:
					DoSearch();
					break;
				case 8:
					DoneWithSearch();
					break;
			}
		}

		private void toolStripRefreshButton_Click(object sender, EventArgs e)
		{
			RefreshData();
		}

		private void propertiesButton_Click(object sender, EventArgs e)
		{
			DoProperties();
		}

		private void reassignButton_Click(object sender, EventArgs e)
		{
			DoReassign();
		}

		private void DoReassign()
		{
			// get selected hash keys (public ids)
			if (usersListView.SelectedIndices.Count > 0)
			{
				//disable everything during banter...
				EnableEverything(false);
				List<string> publicIds = new List<string>();
				foreach (int i in usersListView.SelectedIndices)
					publicIds.Add(sparseKeys[i].PublicId);
				var result = ShowReassignmentWizard(publicIds);
				// On OK the wizard's reload has started, and it re-enables the window when it ends.
				if (result != DialogResult.OK)
					EnableEverything(true);
			}
		}

		/// <summary>
		/// A right-click on a row copies the selected public ids into the menu's Tag. The Delete
		/// action and the Opening handler read that Tag, so they act on those ids even if the
		/// selection changes.
		/// </summary>
		private void usersListView_MouseClick(object sender, MouseEventArgs e)
		{
			// test for click on list item
			if (e.Button == MouseButtons.Right && usersListView.GetItemAt(e.X, e.Y) is DrasaVioKeyListViewItem)
			{
				List<string> publicIds = new List<string>();
				foreach (int i in usersListView.SelectedIndices)
					publicIds.Add(sparseKeys[i].PublicId);
				keyContextMenu.Tag = publicIds.ToArray();

				keyContextMenu.Show(usersListView, e.Location);
			}
		}

		// this must NEVER operate on a sparse array - always check
		private void DoProperties()
		{
			// show properties of only item selected
			if (usersListView.SelectedIndices.Count == 1)
			{
				// GetItem goes to the store when the row is not cached, so this works even before
				// the row has been drawn.
				var item = GetItem((uint)usersListView.SelectedIndices[0]);
				using (var dialog = new KeyPropertyDialog(item,
					largeUserImages.Images[item.ImageIndex], largeUserImages.Images[item.ImageIndex]))
				{
					dialog.Owner = this;
					dialog.ShowDialog();
				}
			}
		}

		private void propertiesToolStripMenuItem_Click(object sender, EventArgs e)
		{
			DoProperties();
		}

		/// <summary>
		/// Uses the ids taken at right-click time. A Tag that is not a string array does nothing.
		/// </summary>
		private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
		{
			string[] publicIds = keyContextMenu.Tag as string[];
			if (publicIds != null)
				ConfirmAndDelete(publicIds);
		}

		/// <summary>
		/// Fetches the full row for each public id through GetItem, pumping messages between
		/// fetches so the progress bar updates and Stop can set stopCollect. The previous status
		/// text is restored in finally. A stop then raises OperationCanceledException and discards
		/// the rows gathered so far.
		/// </summary>
		private List<DrasaVioKeyListViewItem> FindRealListViewItemsForSparseItems(string[] publicIds)
		{
			stopCollect = false;

			List<DrasaVioKeyListViewItem> result = new List<DrasaVioKeyListViewItem>(publicIds.Length);

			string message = toolStripStatusLabel.Text;
			try
			{
				statusProgressBar.Visible = true;
				statusProgressBar.Step = 1;
				statusProgressBar.Maximum = publicIds.Length;
				statusProgressBar.Value = 0;
				toolStripStatusLabel.Text = string.Format("Collecting {0} keys...", publicIds.Length);
				BeginInterruptableOperation((sender, e) => stopCollect = true);
				Application.DoEvents();

				int count = 0;
				foreach (var publicId in publicIds)
				{
					++count;
					statusProgressBar.Value = count;
					result.Add(GetItem(publicId));
					Application.DoEvents();
					
					if (stopCollect)
						break;
				}
			}
			finally
			{
				FinishInterruptableOperation();
				statusProgressBar.Visible = false;
				toolStripStatusLabel.Text = message;
				Application.DoEvents();
			}

			//canceled!
			if (stopCollect)
				throw new OperationCanceledException();

			return result;
		}

		/// <summary>
		/// Shows the modal reassignment dialog over the current store. On OK it starts a reload,
		/// whose completion re-enables the window.
		/// </summary>
		internal DialogResult ShowReassignmentWizard(IList<string> ids)
		{
			var result = DialogResult.None;
			using (ReassignKeyDialog dialog = new ReassignKeyDialog(dataStore, ids))
			{
				result = dialog.ShowDialog();
				if (result == DialogResult.OK)
					RefreshData();
			}
			return result;
		}

		/// <summary>
		/// Properties is enabled only when exactly one id was taken. A null or empty Tag leaves the
		/// item as it was.
		/// </summary>
		private void keyContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			string[] publicIds = keyContextMenu.Tag as string[];
			if (publicIds != null && publicIds.Length > 0)
			{
				propertiesToolStripMenuItem.Enabled = publicIds.Length == 1;
			}
		}

		private void reassignToolStripMenuItem_Click(object sender, EventArgs e)
		{
			DoReassign();
		}

		private void reassignKeysToolStripMenuItem1_Click(object sender, EventArgs e)
		{
			DoReassign();
		}

		/// <summary>
		/// Export path: selected rows become public ids, the ids become fully fetched rows, and
		/// then the user picks a file. A cancelled collection, or a file dialog closed without OK,
		/// ends here with the window re-enabled.
		/// </summary>
		private void DoExport()
		{
			// get selected hash keys (public ids)
			if (usersListView.SelectedIndices.Count > 0)
			{
				List<string> publicIds = new List<string>();
				foreach (int i in usersListView.SelectedIndices)
					publicIds.Add(sparseKeys[i].PublicId);

				//disable everything during banter...
				EnableEverything(false);
				try
				{
					var items = FindRealListViewItemsForSparseItems(publicIds.ToArray());
					PickFileAndExportKeys(items);
				}
				catch (OperationCanceledException)
				{
				}
				// A started export re-enables the window when it completes.
				if (!importExportWorker.IsBusy)
					EnableEverything(true);
			}
		}

		private void exportKeysToolStripMenuItem_Click(object sender, EventArgs e)
		{
			DoExport();
		}

		private void exportToolStripMenuItem_Click(object sender, EventArgs e)
		{
			DoExport();
		}

		private void PickFileAndExportKeys(ICollection<DrasaVioKeyListViewItem> items)
		{
			if (exportFileDialog.ShowDialog() == DialogResult.OK)
				ExportKeys(exportFileDialog.FileName, items);
		}

		// see also import
		private void ExportKeys(string fileName, ICollection<DrasaVioKeyListViewItem> items)
		{
			// Unwraps each row to its DrasaVioKey record for the export operation.
			List<DrasaVioKey> list = new List<DrasaVioKey>();
			foreach (var item in items)
				list.Add(item.Data);
			ExportKeys(fileName, list);
		}

		// see also import
		private void ExportKeys(string filename, ICollection<DrasaVioKey> items)
		{
			// Export runs on importExportWorker with a marquee bar. Unlike import, it registers no
			// Stop handler, and importExportWorker_RunWorkerCompleted re-enables the window.
			LazyConnect();

			// disable everything
			EnableEverything(false);

			toolStripStatusLabel.Text = string.Format("Exporting {0} keys...", items.Count);

			// init progress
			statusProgressBar.Visible = true;
			statusProgressBar.Style = ProgressBarStyle.Marquee;
			statusProgressBar.Maximum = 100;
			statusProgressBar.Step = 1;
			statusProgressBar.Value = 0;

			//create the op...
			var exportOp = new XmlExportOperation(filename, dataStore, items);
			importExportWorker.RunWorkerAsync(exportOp);
		}

		private void importKeysToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (importFileDialog.ShowDialog() == DialogResult.OK)
				ImportKeys(importFileDialog.FileName);
		}

		/// <summary>
		/// Import runs the same way as export, but its progress events are forwarded to the worker
		/// and the Stop button calls the operation's Cancel.
		/// </summary>
		private void ImportKeys(string filename)
		{
			LazyConnect();

			// disable everything
			EnableEverything(false);

			toolStripStatusLabel.Text = string.Format("Importing keys...");

			// init progress
			statusProgressBar.Visible = true;
			statusProgressBar.Style = ProgressBarStyle.Marquee;
			statusProgressBar.Maximum = 100;
			statusProgressBar.Step = 1;
			statusProgressBar.Value = 0;

			//create the op...
			var importOp = new XmlImportOperation(filename, dataStore);
			importOp.ReportProgress += importExportWorker_BWProgressChanged;
			BeginInterruptableOperation(importOp.Cancel);
			importExportWorker.RunWorkerAsync(importOp);
		}

		private void importExportWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			// Runs on the worker thread. The operation itself becomes the result so the completion
			// handler can read its summary.
			ImportExportOperation op = (ImportExportOperation)e.Argument;
			op.RunOperation();
			e.Result = op;
		}

		/// <summary>
		/// Raised by the import operation on the worker thread. ReportProgress passes it on so that
		/// importExportWorker_ProgressChanged runs on the UI thread.
		/// </summary>
		void importExportWorker_BWProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			importExportWorker.ReportProgress(e.ProgressPercentage, e.UserState);
		}

		//receive this on the UI thread...
		private void importExportWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// A negative percentage selects the marquee style, and any other value selects blocks.
			// The bar's value cannot go below zero, so a marquee keeps it at zero.
			if (e.ProgressPercentage < 0)
				statusProgressBar.Style = ProgressBarStyle.Marquee;
			else
				statusProgressBar.Style = ProgressBarStyle.Blocks;
			statusProgressBar.Value = Math.Max(e.ProgressPercentage, 0);

			// extra data
			if (e.UserState != null)
				toolStripStatusLabel.Text = e.UserState.ToString();
		}

		/// <summary>
		/// Clears the Stop handler and restores the bar for the next operation. An exception is
		/// shown and followed by a reload. Otherwise the summary is shown; imports then reload the
		/// list, and exports only re-enable the window since the stored keys are unchanged.
		/// </summary>
		private void importExportWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			FinishInterruptableOperation();

			statusProgressBar.Style = ProgressBarStyle.Blocks;
			statusProgressBar.Visible = false;

			if (e.Error != null)
			{
				toolStripStatusLabel.Text = e.Error.Message;
				using (OperationReportDialog dialog = new OperationReportDialog())
				{
					dialog.AddLine(e.Error.Message);
					dialog.ShowDialog();
				}
				RefreshData();
				return;
			}

			ImportExportOperation op = (ImportExportOperation)e.Result;

			toolStripStatusLabel.Text = op.Summary.Message;
			using (OperationReportDialog dialog = new OperationReportDialog())
			{
				dialog.AddLine(string.Format("{0}: {1}", op.OperationType, op.FilePath));
				dialog.AddLines(op.Summary.Details);
				dialog.AddLine(op.Summary.Message);
				dialog.ShowDialog();
			}
			if (op.OperationType == ImportExportOperationType.Import)
				RefreshData();
			else
				EnableEverything(true);
		}

		/// <summary>
		/// Keeps the View menu check, both dropdown items and the dropdown caption in step with
		/// _showHiddenKeys.
		/// </summary>
		private void UpdateRecoveryStateUI()
		{
			showHideRecoveryOATHTokensToolStripMenuItem.Checked = _showHiddenKeys;
			showRecoveryOathTokens.Checked = _showHiddenKeys;
			hideRecoveryOathTokens.Checked = !_showHiddenKeys;
			recoveryTokensDropDownButton.Text = _showHiddenKeys ? "Shown" : "Hidden";
		}

		/// <summary>
		/// Passed to the store on each load to include or leave out hidden keys; changing it
		/// triggers a reload.
		/// </summary>
		bool _showHiddenKeys = false;
		private void showHideRecoveryOATHTokensToolStripMenuItem_Click(object sender, EventArgs e)
		{
			_showHiddenKeys = !_showHiddenKeys;
			UpdateRecoveryStateUI();
			RefreshData();
		}

		/// <summary>
		/// Reloads only when the choice differs from the current setting, so picking the already
		/// checked item does nothing.
		/// </summary>
		private void recoveryTokensSplitButton_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
		{
			bool show = (e.ClickedItem == showRecoveryOathTokens);
			if (show != _showHiddenKeys)
			{
				_showHiddenKeys = show;
				UpdateRecoveryStateUI();
				RefreshData();
			}
		}

		/// <summary>
		/// In virtual mode a range selection, such as Shift+click, raises this event instead of
		/// SelectedIndexChanged. It forwards to that handler so the commands are updated.
		/// </summary>
		private void usersListView_VirtualItemsSelectionRangeChanged(object sender, ListViewVirtualItemsSelectionRangeChangedEventArgs e)
		{
			// call the normal selection handler
			usersListView_SelectedIndexChanged(null, null);
		}

		private void propertiesToolStripMenuItem1_Click(object sender, EventArgs e)
		{
			DoProperties();
		}

		/// <summary>
		/// Registers the single handler the Stop button calls, replacing any earlier one, and shows
		/// the button.
		/// </summary>
		private void BeginInterruptableOperation(EventHandler stop)
		{
			InterruptableOperation = stop;
			toolStripStopButton.Enabled = true;
			toolStripStopButton.Visible = true;
		}

		private void FinishInterruptableOperation()
		{
			InterruptableOperation = null;
			toolStripStopButton.Enabled = false;
			toolStripStopButton.Visible = false;
		}

		/// <summary>
		/// Null when no stoppable operation is running.
		/// </summary>
		EventHandler InterruptableOperation;

		/// <summary>
		/// The handler runs with null event arguments. The button is disabled at once, so it cannot
		/// be clicked again before the operation notices the stop.
		/// </summary>
		private void toolStripStopButton_Click(object sender, EventArgs e)
		{
			if (InterruptableOperation != null)
				InterruptableOperation(this, null);
			this.toolStripStopButton.Enabled = false;
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuStrip mainMenuStrip;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.StatusStrip mainStatusStrip;
		private System.Windows.Forms.ToolStrip mainToolStrip;
		private System.ComponentModel.BackgroundWorker dataStoreWorker;
		private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel;
		private System.Windows.Forms.ToolStripMenuItem viewToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem refreshToolStripMenuItem;
		private System.Windows.Forms.ImageList smallUserImages;
		private System.Windows.Forms.ImageList largeUserImages;
		private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripDropDownButton quickSearchFieldDropdown;
		private System.Windows.Forms.ToolStripMenuItem allFieldsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem usernameToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem domainToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem keyIDToolStripMenuItem;
		private CustomToolStripTextBox quickSearchTextBox;
		private System.Windows.Forms.ToolStripStatusLabel connectionStatusLabel;
		private System.Windows.Forms.ToolStripProgressBar statusProgressBar;
		private System.Windows.Forms.ToolStripMenuItem connectToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ToolStripMenuItem disconnectToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripMenuItem dEBUGToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem add600HashesToolStripMenuItem;
		private System.Windows.Forms.ToolStripButton deleteKeysButton;
		private System.Windows.Forms.ToolStripMenuItem deleteKeysToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.ToolStripButton toolStripSearchButton;
		private System.Windows.Forms.ToolStripButton toolStripRefreshButton;
		private System.Windows.Forms.ContextMenuStrip keyContextMenu;
		private System.Windows.Forms.ToolStripMenuItem propertiesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
		private System.Windows.Forms.ToolStripMenuItem reassignToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem reassignKeysToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem connectCurrentPartitionToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem localRegistryToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem connectToToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exportKeysToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem importKeysToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exportToolStripMenuItem;
		private System.Windows.Forms.SaveFileDialog exportFileDialog;
		private System.ComponentModel.BackgroundWorker importExportWorker;
		private System.Windows.Forms.ToolStripMenuItem add2000HashesToolStripMenuItem;
		private System.Windows.Forms.OpenFileDialog importFileDialog;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripMenuItem showHideRecoveryOATHTokensToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem add70000RecordsToolStripMenuItem;
		private System.Windows.Forms.ToolStripDropDownButton recoveryTokensDropDownButton;
		private System.Windows.Forms.ToolStripMenuItem hideRecoveryOathTokens;
		private System.Windows.Forms.ToolStripMenuItem showRecoveryOathTokens;
		private System.Windows.Forms.ListView usersListView;
		private System.Windows.Forms.ColumnHeader usernameColumnHeader;
		private System.Windows.Forms.ColumnHeader domainnameColumnHeader;
		private System.Windows.Forms.ColumnHeader keyIdColumnHeader;
		private System.Windows.Forms.ColumnHeader modeColumnHeader;
		private System.Windows.Forms.ColumnHeader otpCounterColumnHeader;
		private System.Windows.Forms.ColumnHeader lastModifiedColumnHeader;
		private System.Windows.Forms.ColumnHeader lastUsedColumnHeader;
		private System.Windows.Forms.ToolStripLabel filterByLabel;
		private System.Windows.Forms.ToolStripMenuItem assignedTokensToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem unassignedTokensToolStripMenuItem;
		private System.Windows.Forms.ToolStripLabel toolStripLabel1;
		private System.Windows.Forms.ToolStripButton propertiesButton;
		private System.Windows.Forms.ToolStripButton reassignButton;
		private System.Windows.Forms.ToolStripMenuItem propertiesToolStripMenuItem1;
		private System.Windows.Forms.ToolStripSplitButton toolStripStopButton;
		private System.Windows.Forms.ColumnHeader whenCreatedColumnHeader;

		/// <summary>
		/// components owns the image lists and the context menu created with it, so disposing it
		/// releases them.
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
		/// Designer-built layout with several links to the code above. The column order must match
		/// DrasaVioColumns for usersListView_ColumnClick, and each search dropdown Tag must name a
		/// DrasaVioColumns member. Image indices 7 and 8 are the search and clear icons used by the
		/// search button. VirtualMode makes the list depend on the RetrieveVirtualItem handler
		/// attached in the Load handler.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DrasaVioManagementForm));
			this.mainMenuStrip = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.connectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.connectCurrentPartitionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.connectToToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.localRegistryToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.disconnectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.propertiesToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.reassignKeysToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
			this.deleteKeysToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exportKeysToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.importKeysToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this.showHideRecoveryOATHTokensToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.dEBUGToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.add600HashesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.add2000HashesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.add70000RecordsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.mainStatusStrip = new System.Windows.Forms.StatusStrip();
			this.connectionStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.statusProgressBar = new System.Windows.Forms.ToolStripProgressBar();
			this.toolStripStopButton = new System.Windows.Forms.ToolStripSplitButton();
			this.mainToolStrip = new System.Windows.Forms.ToolStrip();
			this.toolStripRefreshButton = new System.Windows.Forms.ToolStripButton();
			this.propertiesButton = new System.Windows.Forms.ToolStripButton();
			this.reassignButton = new System.Windows.Forms.ToolStripButton();
			this.deleteKeysButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.filterByLabel = new System.Windows.Forms.ToolStripLabel();
			this.quickSearchFieldDropdown = new System.Windows.Forms.ToolStripDropDownButton();
			this.allFieldsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.assignedTokensToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.unassignedTokensToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.usernameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.domainToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.keyIDToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.quickSearchTextBox = new CustomToolStripTextBox();
			this.toolStripSearchButton = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
			this.recoveryTokensDropDownButton = new System.Windows.Forms.ToolStripDropDownButton();
			this.hideRecoveryOathTokens = new System.Windows.Forms.ToolStripMenuItem();
			this.showRecoveryOathTokens = new System.Windows.Forms.ToolStripMenuItem();
			this.largeUserImages = new System.Windows.Forms.ImageList(this.components);
			this.smallUserImages = new System.Windows.Forms.ImageList(this.components);
			this.keyContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.reassignToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
			this.propertiesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exportFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.importExportWorker = new System.ComponentModel.BackgroundWorker();
			this.importFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.usersListView = new System.Windows.Forms.ListView();
			this.usernameColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.domainnameColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.keyIdColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.modeColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.otpCounterColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.lastModifiedColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.lastUsedColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.whenCreatedColumnHeader = new System.Windows.Forms.ColumnHeader();
			this.mainMenuStrip.SuspendLayout();
			this.mainStatusStrip.SuspendLayout();
			this.mainToolStrip.SuspendLayout();
			this.keyContextMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// mainMenuStrip
			// 
			this.mainMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.fileToolStripMenuItem,
			this.viewToolStripMenuItem,
			this.helpToolStripMenuItem,
			this.dEBUGToolStripMenuItem});
			this.mainMenuStrip.Location = new System.Drawing.Point(0, 0);
			this.mainMenuStrip.Name = "mainMenuStrip";
			this.mainMenuStrip.Size = new System.Drawing.Size(890, 24);
			this.mainMenuStrip.TabIndex = 0;
			this.mainMenuStrip.Text = "menuStrip1";
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.connectToolStripMenuItem,
			this.disconnectToolStripMenuItem,
			this.toolStripSeparator3,
			this.propertiesToolStripMenuItem1,
			this.reassignKeysToolStripMenuItem1,
			this.deleteKeysToolStripMenuItem,
			this.exportKeysToolStripMenuItem,
			this.importKeysToolStripMenuItem,
			this.toolStripSeparator5,
			this.exitToolStripMenuItem});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
			this.fileToolStripMenuItem.Text = "&File";
			// 
			// connectToolStripMenuItem
			// 
			this.connectToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.connectCurrentPartitionToolStripMenuItem,
			this.connectToToolStripMenuItem,
			this.localRegistryToolStripMenuItem});
			this.connectToolStripMenuItem.Name = "connectToolStripMenuItem";
			this.connectToolStripMenuItem.Size = new System.Drawing.Size(158, 22);
			this.connectToolStripMenuItem.Text = "&Connect";
			// 
			// connectCurrentPartitionToolStripMenuItem
			// 
			this.connectCurrentPartitionToolStripMenuItem.Name = "connectCurrentPartitionToolStripMenuItem";
			this.connectCurrentPartitionToolStripMenuItem.Size = new System.Drawing.Size(249, 22);
			this.connectCurrentPartitionToolStripMenuItem.Text = "&Current Active Directory Partition";
			this.connectCurrentPartitionToolStripMenuItem.Click += new System.EventHandler(this.connectCurrentPartitionToolStripMenuItem_Click);
			// 
			// connectToToolStripMenuItem
			// 
			this.connectToToolStripMenuItem.Name = "connectToToolStripMenuItem";
			this.connectToToolStripMenuItem.Size = new System.Drawing.Size(249, 22);
			this.connectToToolStripMenuItem.Text = "&Other Active Directory Partition...";
			this.connectToToolStripMenuItem.Click += new System.EventHandler(this.connectToToolStripMenuItem_Click);
			// 
			// localRegistryToolStripMenuItem
			// 
			this.localRegistryToolStripMenuItem.Name = "localRegistryToolStripMenuItem";
			this.localRegistryToolStripMenuItem.Size = new System.Drawing.Size(249, 22);
			this.localRegistryToolStripMenuItem.Text = "&Local Registry";
			this.localRegistryToolStripMenuItem.Click += new System.EventHandler(this.localRegistryToolStripMenuItem_Click);
			// 
			// disconnectToolStripMenuItem
			// 
			this.disconnectToolStripMenuItem.Name = "disconnectToolStripMenuItem";
			this.disconnectToolStripMenuItem.Size = new System.Drawing.Size(158, 22);
			this.disconnectToolStripMenuItem.Text = "&Disconnect";
			this.disconnectToolStripMenuItem.Click += new System.EventHandler(this.disconnectToolStripMenuItem_Click);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(155, 6);
			// 
			// propertiesToolStripMenuItem1
			// 
			this.propertiesToolStripMenuItem1.Enabled = false;
			this.propertiesToolStripMenuItem1.Image = ((System.Drawing.Image)(resources.GetObject("propertiesToolStripMenuItem1.Image")));
			this.propertiesToolStripMenuItem1.Name = "propertiesToolStripMenuItem1";
			this.propertiesToolStripMenuItem1.Size = new System.Drawing.Size(158, 22);
			this.propertiesToolStripMenuItem1.Text = "Key P&roperties...";
			this.propertiesToolStripMenuItem1.Click += new System.EventHandler(this.propertiesToolStripMenuItem1_Click);
			// 
			// reassignKeysToolStripMenuItem1
			// 
			this.reassignKeysToolStripMenuItem1.Enabled = false;
			this.reassignKeysToolStripMenuItem1.Image = ((System.Drawing.Image)(resources.GetObject("reassignKeysToolStripMenuItem1.Image")));
			this.reassignKeysToolStripMenuItem1.Name = "reassignKeysToolStripMenuItem1";
			this.reassignKeysToolStripMenuItem1.Size = new System.Drawing.Size(158, 22);
			this.reassignKeysToolStripMenuItem1.Text = "Re&assign keys...";
			this.reassignKeysToolStripMenuItem1.Click += new System.EventHandler(this.reassignKeysToolStripMenuItem1_Click);
			// 
			// deleteKeysToolStripMenuItem
			// 
			this.deleteKeysToolStripMenuItem.Enabled = false;
			this.deleteKeysToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("deleteKeysToolStripMenuItem.Image")));
			this.deleteKeysToolStripMenuItem.Name = "deleteKeysToolStripMenuItem";
			this.deleteKeysToolStripMenuItem.Size = new System.Drawing.Size(158, 22);
			this.deleteKeysToolStripMenuItem.Text = "D&elete keys...";
			this.deleteKeysToolStripMenuItem.Click += new System.EventHandler(this.deleteKeysToolStripMenuItem_Click);
			// 
			// exportKeysToolStripMenuItem
			// 
			this.exportKeysToolStripMenuItem.Enabled = false;
			this.exportKeysToolStripMenuItem.Name = "exportKeysToolStripMenuItem";
			this.exportKeysToolStripMenuItem.Size = new System.Drawing.Size(158, 22);
			this.exportKeysToolStripMenuItem.Text = "Ex&port keys...";
			this.exportKeysToolStripMenuItem.Click += new System.EventHandler(this.exportKeysToolStripMenuItem_Click);
			// 
			// importKeysToolStripMenuItem
			// 
			this.importKeysToolStripMenuItem.Name = "importKeysToolStripMenuItem";
			this.importKeysToolStripMenuItem.Size = new System.Drawing.Size(158, 22);
			this.importKeysToolStripMenuItem.Text = "&Import keys...";
			this.importKeysToolStripMenuItem.Click += new System.EventHandler(this.importKeysToolStripMenuItem_Click);
			// 
			// toolStripSeparator5
			// 
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			this.toolStripSeparator5.Size = new System.Drawing.Size(155, 6);
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(158, 22);
			this.exitToolStripMenuItem.Text = "E&xit";
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// viewToolStripMenuItem
			// 
			this.viewToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.refreshToolStripMenuItem,
			this.toolStripSeparator4,
			this.showHideRecoveryOATHTokensToolStripMenuItem});
			this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
			this.viewToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
			this.viewToolStripMenuItem.Text = "&View";
			// 
			// refreshToolStripMenuItem
			// 
			this.refreshToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("refreshToolStripMenuItem.Image")));
			this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
			this.refreshToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.F5;
			this.refreshToolStripMenuItem.Size = new System.Drawing.Size(223, 22);
			this.refreshToolStripMenuItem.Text = "&Refresh";
			this.refreshToolStripMenuItem.Click += new System.EventHandler(this.refreshToolStripMenuItem_Click);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(220, 6);
			// 
			// showHideRecoveryOATHTokensToolStripMenuItem
			// 
			this.showHideRecoveryOATHTokensToolStripMenuItem.Name = "showHideRecoveryOATHTokensToolStripMenuItem";
			this.showHideRecoveryOATHTokensToolStripMenuItem.Size = new System.Drawing.Size(223, 22);
			this.showHideRecoveryOATHTokensToolStripMenuItem.Text = "Show recovery OATH tokens";
			this.showHideRecoveryOATHTokensToolStripMenuItem.Click += new System.EventHandler(this.showHideRecoveryOATHTokensToolStripMenuItem_Click);
			// 
			// helpToolStripMenuItem
			// 
			this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.aboutToolStripMenuItem});
			this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
			this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
			this.helpToolStripMenuItem.Text = "&Help";
			// 
			// aboutToolStripMenuItem
			// 
			this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
			this.aboutToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
			this.aboutToolStripMenuItem.Text = "&About...";
			this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
			// 
			// dEBUGToolStripMenuItem
			// 
			this.dEBUGToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.add600HashesToolStripMenuItem,
			this.add2000HashesToolStripMenuItem,
			this.add70000RecordsToolStripMenuItem});
			this.dEBUGToolStripMenuItem.Name = "dEBUGToolStripMenuItem";
			this.dEBUGToolStripMenuItem.Size = new System.Drawing.Size(56, 20);
			this.dEBUGToolStripMenuItem.Text = "DEBUG";
			this.dEBUGToolStripMenuItem.Visible = false;
			// 
			// add600HashesToolStripMenuItem
			// 
			this.add600HashesToolStripMenuItem.Name = "add600HashesToolStripMenuItem";
			this.add600HashesToolStripMenuItem.Size = new System.Drawing.Size(174, 22);
			this.add600HashesToolStripMenuItem.Text = "Add 600 Hashes";
			this.add600HashesToolStripMenuItem.Click += new System.EventHandler(this.add600HashesToolStripMenuItem_Click);
			// 
			// add2000HashesToolStripMenuItem
			// 
			this.add2000HashesToolStripMenuItem.Name = "add2000HashesToolStripMenuItem";
			this.add2000HashesToolStripMenuItem.Size = new System.Drawing.Size(174, 22);
			this.add2000HashesToolStripMenuItem.Text = "Add 2000 Hashes";
			this.add2000HashesToolStripMenuItem.Click += new System.EventHandler(this.add2000HashesToolStripMenuItem_Click);
			// 
			// add70000RecordsToolStripMenuItem
			// 
			this.add70000RecordsToolStripMenuItem.Name = "add70000RecordsToolStripMenuItem";
			this.add70000RecordsToolStripMenuItem.Size = new System.Drawing.Size(174, 22);
			this.add70000RecordsToolStripMenuItem.Text = "Add 70000 Records";
			this.add70000RecordsToolStripMenuItem.Click += new System.EventHandler(this.add70000RecordsToolStripMenuItem_Click);
			// 
			// mainStatusStrip
			// 
			this.mainStatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.connectionStatusLabel,
			this.toolStripStatusLabel,
			this.statusProgressBar,
			this.toolStripStopButton});
			this.mainStatusStrip.Location = new System.Drawing.Point(0, 467);
			this.mainStatusStrip.Name = "mainStatusStrip";
			this.mainStatusStrip.Size = new System.Drawing.Size(890, 22);
			this.mainStatusStrip.TabIndex = 1;
			this.mainStatusStrip.Text = "statusStrip1";
			// 
			// connectionStatusLabel
			// 
			this.connectionStatusLabel.ForeColor = System.Drawing.Color.Yellow;
			this.connectionStatusLabel.Name = "connectionStatusLabel";
			this.connectionStatusLabel.Size = new System.Drawing.Size(833, 17);
			this.connectionStatusLabel.Spring = true;
			this.connectionStatusLabel.Text = "Disconnected.";
			this.connectionStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// toolStripStatusLabel
			// 
			this.toolStripStatusLabel.Name = "toolStripStatusLabel";
			this.toolStripStatusLabel.Size = new System.Drawing.Size(42, 17);
			this.toolStripStatusLabel.Text = "Ready.";
			this.toolStripStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// statusProgressBar
			// 
			this.statusProgressBar.Name = "statusProgressBar";
			this.statusProgressBar.Size = new System.Drawing.Size(100, 16);
			this.statusProgressBar.Visible = false;
			// 
			// toolStripStopButton
			// 
			this.toolStripStopButton.BackColor = System.Drawing.SystemColors.Control;
			this.toolStripStopButton.DropDownButtonWidth = 0;
			this.toolStripStopButton.Image = ((System.Drawing.Image)(resources.GetObject("toolStripStopButton.Image")));
			this.toolStripStopButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripStopButton.Name = "toolStripStopButton";
			this.toolStripStopButton.Size = new System.Drawing.Size(52, 20);
			this.toolStripStopButton.Text = "Stop";
			this.toolStripStopButton.Visible = false;
			this.toolStripStopButton.Click += new System.EventHandler(this.toolStripStopButton_Click);
			// 
			// mainToolStrip
			// 
			this.mainToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.toolStripRefreshButton,
			this.propertiesButton,
			this.reassignButton,
			this.deleteKeysButton,
			this.toolStripSeparator1,
			this.filterByLabel,
			this.quickSearchFieldDropdown,
			this.quickSearchTextBox,
			this.toolStripSearchButton,
			this.toolStripSeparator2,
			this.toolStripLabel1,
			this.recoveryTokensDropDownButton});
			this.mainToolStrip.Location = new System.Drawing.Point(0, 24);
			this.mainToolStrip.Name = "mainToolStrip";
			this.mainToolStrip.Size = new System.Drawing.Size(890, 25);
			this.mainToolStrip.TabIndex = 2;
			this.mainToolStrip.Text = "toolStrip1";
			// 
			// toolStripRefreshButton
			// 
			this.toolStripRefreshButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripRefreshButton.Image = ((System.Drawing.Image)(resources.GetObject("toolStripRefreshButton.Image")));
			this.toolStripRefreshButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripRefreshButton.Name = "toolStripRefreshButton";
			this.toolStripRefreshButton.Size = new System.Drawing.Size(23, 22);
			this.toolStripRefreshButton.Text = "Refresh";
			this.toolStripRefreshButton.Click += new System.EventHandler(this.toolStripRefreshButton_Click);
			// 
			// propertiesButton
			// 
			this.propertiesButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.propertiesButton.Enabled = false;
			this.propertiesButton.Image = ((System.Drawing.Image)(resources.GetObject("propertiesButton.Image")));
			this.propertiesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.propertiesButton.Name = "propertiesButton";
			this.propertiesButton.Size = new System.Drawing.Size(23, 22);
			this.propertiesButton.Text = "Key Properties";
			this.propertiesButton.Click += new System.EventHandler(this.propertiesButton_Click);
			// 
			// reassignButton
			// 
			this.reassignButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.reassignButton.Enabled = false;
			this.reassignButton.Image = ((System.Drawing.Image)(resources.GetObject("reassignButton.Image")));
			this.reassignButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.reassignButton.Name = "reassignButton";
			this.reassignButton.Size = new System.Drawing.Size(23, 22);
			this.reassignButton.Text = "Reassign Keys";
			this.reassignButton.Click += new System.EventHandler(this.reassignButton_Click);
			// 
			// deleteKeysButton
			// 
			this.deleteKeysButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.deleteKeysButton.Enabled = false;
			this.deleteKeysButton.Image = ((System.Drawing.Image)(resources.GetObject("deleteKeysButton.Image")));
			this.deleteKeysButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.deleteKeysButton.Name = "deleteKeysButton";
			this.deleteKeysButton.Size = new System.Drawing.Size(23, 22);
			this.deleteKeysButton.Text = "Delete Keys";
			this.deleteKeysButton.Click += new System.EventHandler(this.deleteKeysButton_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
			// 
			// filterByLabel
			// 
			this.filterByLabel.Name = "filterByLabel";
			this.filterByLabel.Size = new System.Drawing.Size(52, 22);
			this.filterByLabel.Text = "Filter by:";
			// 
			// quickSearchFieldDropdown
			// 
			this.quickSearchFieldDropdown.BackColor = System.Drawing.SystemColors.ControlDark;
			this.quickSearchFieldDropdown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.quickSearchFieldDropdown.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.allFieldsToolStripMenuItem,
			this.assignedTokensToolStripMenuItem,
			this.unassignedTokensToolStripMenuItem,
			this.usernameToolStripMenuItem,
			this.domainToolStripMenuItem,
			this.keyIDToolStripMenuItem});
			this.quickSearchFieldDropdown.Image = ((System.Drawing.Image)(resources.GetObject("quickSearchFieldDropdown.Image")));
			this.quickSearchFieldDropdown.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.quickSearchFieldDropdown.Margin = new System.Windows.Forms.Padding(0, 1, 5, 2);
			this.quickSearchFieldDropdown.Name = "quickSearchFieldDropdown";
			this.quickSearchFieldDropdown.Size = new System.Drawing.Size(73, 22);
			this.quickSearchFieldDropdown.Text = "&All Tokens";
			this.quickSearchFieldDropdown.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.quickSearchField_DropDownItemClicked);
			// 
			// allFieldsToolStripMenuItem
			// 
			this.allFieldsToolStripMenuItem.Checked = true;
			this.allFieldsToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
			this.allFieldsToolStripMenuItem.Name = "allFieldsToolStripMenuItem";
			this.allFieldsToolStripMenuItem.Size = new System.Drawing.Size(178, 22);
			this.allFieldsToolStripMenuItem.Tag = "None";
			this.allFieldsToolStripMenuItem.Text = "&All Tokens";
			// 
			// assignedTokensToolStripMenuItem
			// 
			this.assignedTokensToolStripMenuItem.Name = "assignedTokensToolStripMenuItem";
			this.assignedTokensToolStripMenuItem.Size = new System.Drawing.Size(178, 22);
			this.assignedTokensToolStripMenuItem.Tag = "Assigned";
			this.assignedTokensToolStripMenuItem.Text = "A&ssigned Tokens";
			// 
			// unassignedTokensToolStripMenuItem
			// 
			this.unassignedTokensToolStripMenuItem.Name = "unassignedTokensToolStripMenuItem";
			this.unassignedTokensToolStripMenuItem.Size = new System.Drawing.Size(178, 22);
			this.unassignedTokensToolStripMenuItem.Tag = "Unassigned";
			this.unassignedTokensToolStripMenuItem.Text = "U&nassigned Tokens";
			// 
			// usernameToolStripMenuItem
			// 
			this.usernameToolStripMenuItem.Name = "usernameToolStripMenuItem";
			this.usernameToolStripMenuItem.Size = new System.Drawing.Size(178, 22);
			this.usernameToolStripMenuItem.Tag = "Username";
			this.usernameToolStripMenuItem.Text = "&Username matches:";
			// 
			// domainToolStripMenuItem
			// 
			this.domainToolStripMenuItem.Name = "domainToolStripMenuItem";
			this.domainToolStripMenuItem.Size = new System.Drawing.Size(178, 22);
			this.domainToolStripMenuItem.Tag = "Domain";
			this.domainToolStripMenuItem.Text = "&Domain matches:";
			// 
			// keyIDToolStripMenuItem
			// 
			this.keyIDToolStripMenuItem.Name = "keyIDToolStripMenuItem";
			this.keyIDToolStripMenuItem.Size = new System.Drawing.Size(178, 22);
			this.keyIDToolStripMenuItem.Tag = "KeyID";
			this.keyIDToolStripMenuItem.Text = "&Key ID matches:";
			// 
			// quickSearchTextBox
			// 
			this.quickSearchTextBox.Cue = "<Find tokens>";
			this.quickSearchTextBox.Font = new System.Drawing.Font("Segoe UI", 9F);
			this.quickSearchTextBox.Name = "quickSearchTextBox";
			this.quickSearchTextBox.Size = new System.Drawing.Size(300, 25);
			this.quickSearchTextBox.ToolTipText = "Search";
			this.quickSearchTextBox.Enter += new System.EventHandler(this.quickSearchTextBox_Enter);
			this.quickSearchTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.quickSearchTextBox_KeyDown);
			this.quickSearchTextBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.quickSearchTextBox_KeyUp);
			this.quickSearchTextBox.TextChanged += new System.EventHandler(this.quickSearchTextBox_TextChanged);
			// 
			// toolStripSearchButton
			// 
			this.toolStripSearchButton.BackColor = System.Drawing.SystemColors.ControlDark;
			this.toolStripSearchButton.Image = ((System.Drawing.Image)(resources.GetObject("toolStripSearchButton.Image")));
			this.toolStripSearchButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolStripSearchButton.Name = "toolStripSearchButton";
			this.toolStripSearchButton.Size = new System.Drawing.Size(62, 22);
			this.toolStripSearchButton.Text = "Search";
			this.toolStripSearchButton.Click += new System.EventHandler(this.toolStripSearchButton_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
			// 
			// toolStripLabel1
			// 
			this.toolStripLabel1.Name = "toolStripLabel1";
			this.toolStripLabel1.Size = new System.Drawing.Size(97, 22);
			this.toolStripLabel1.Text = "&Recovery Tokens:";
			// 
			// recoveryTokensDropDownButton
			// 
			this.recoveryTokensDropDownButton.BackColor = System.Drawing.SystemColors.ControlDark;
			this.recoveryTokensDropDownButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.recoveryTokensDropDownButton.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.hideRecoveryOathTokens,
			this.showRecoveryOathTokens});
			this.recoveryTokensDropDownButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.recoveryTokensDropDownButton.Name = "recoveryTokensDropDownButton";
			this.recoveryTokensDropDownButton.Size = new System.Drawing.Size(59, 22);
			this.recoveryTokensDropDownButton.Text = "Hidden";
			this.recoveryTokensDropDownButton.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.recoveryTokensSplitButton_DropDownItemClicked);
			// 
			// hideRecoveryOathTokens
			// 
			this.hideRecoveryOathTokens.BackColor = System.Drawing.SystemColors.Control;
			this.hideRecoveryOathTokens.Checked = true;
			this.hideRecoveryOathTokens.CheckState = System.Windows.Forms.CheckState.Checked;
			this.hideRecoveryOathTokens.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.hideRecoveryOathTokens.Image = ((System.Drawing.Image)(resources.GetObject("hideRecoveryOathTokens.Image")));
			this.hideRecoveryOathTokens.Name = "hideRecoveryOathTokens";
			this.hideRecoveryOathTokens.Size = new System.Drawing.Size(226, 22);
			this.hideRecoveryOathTokens.Text = "&Hide recovery OATH tokens";
			// 
			// showRecoveryOathTokens
			// 
			this.showRecoveryOathTokens.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.showRecoveryOathTokens.Image = ((System.Drawing.Image)(resources.GetObject("showRecoveryOathTokens.Image")));
			this.showRecoveryOathTokens.Name = "showRecoveryOathTokens";
			this.showRecoveryOathTokens.Size = new System.Drawing.Size(226, 22);
			this.showRecoveryOathTokens.Text = "Show &Recovery OATH tokens";
			// 
			// largeUserImages
			// 
			this.largeUserImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("largeUserImages.ImageStream")));
			this.largeUserImages.TransparentColor = System.Drawing.Color.Transparent;
			this.largeUserImages.Images.SetKeyName(0, "yubikeyv2_32.png");
			this.largeUserImages.Images.SetKeyName(1, "integrated_key_64.png");
			this.largeUserImages.Images.SetKeyName(2, "melvator_logo.png");
			this.largeUserImages.Images.SetKeyName(3, "address_64.png");
			this.largeUserImages.Images.SetKeyName(4, "globe_64.png");
			this.largeUserImages.Images.SetKeyName(5, "users_64.png");
			this.largeUserImages.Images.SetKeyName(6, "user_128.png");
			this.largeUserImages.Images.SetKeyName(7, "search_32.png");
			this.largeUserImages.Images.SetKeyName(8, "clear_search_32.png");
			this.largeUserImages.Images.SetKeyName(9, "oath_30.png");
			this.largeUserImages.Images.SetKeyName(10, "okta.png");
			this.largeUserImages.Images.SetKeyName(11, "path2993.png");
			// 
			// smallUserImages
			// 
			this.smallUserImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("smallUserImages.ImageStream")));
			this.smallUserImages.TransparentColor = System.Drawing.Color.Transparent;
			this.smallUserImages.Images.SetKeyName(0, "yubikeyv2_16.png");
			this.smallUserImages.Images.SetKeyName(1, "integrated_key_16.png");
			this.smallUserImages.Images.SetKeyName(2, "melvator_logo_16.png");
			this.smallUserImages.Images.SetKeyName(3, "address_16.png");
			this.smallUserImages.Images.SetKeyName(4, "globe_16.png");
			this.smallUserImages.Images.SetKeyName(5, "users_16.png");
			this.smallUserImages.Images.SetKeyName(6, "user_32.png");
			this.smallUserImages.Images.SetKeyName(7, "search_32.png");
			this.smallUserImages.Images.SetKeyName(8, "clear_search_32.png");
			this.smallUserImages.Images.SetKeyName(9, "oath_16.png");
			this.smallUserImages.Images.SetKeyName(10, "okta_small.png");
			this.smallUserImages.Images.SetKeyName(11, "path2993.png");
			// 
			// keyContextMenu
			// 
			this.keyContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.reassignToolStripMenuItem,
			this.deleteToolStripMenuItem,
			this.exportToolStripMenuItem,
			this.toolStripSeparator6,
			this.propertiesToolStripMenuItem});
			this.keyContextMenu.Name = "keyContextMenu";
			this.keyContextMenu.Size = new System.Drawing.Size(130, 98);
			this.keyContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.keyContextMenu_Opening);
			// 
			// reassignToolStripMenuItem
			// 
			this.reassignToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("reassignToolStripMenuItem.Image")));
			this.reassignToolStripMenuItem.Name = "reassignToolStripMenuItem";
			this.reassignToolStripMenuItem.Size = new System.Drawing.Size(129, 22);
			this.reassignToolStripMenuItem.Text = "Re&assign...";
			this.reassignToolStripMenuItem.Click += new System.EventHandler(this.reassignToolStripMenuItem_Click);
			// 
			// deleteToolStripMenuItem
			// 
			this.deleteToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("deleteToolStripMenuItem.Image")));
			this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
			this.deleteToolStripMenuItem.Size = new System.Drawing.Size(129, 22);
			this.deleteToolStripMenuItem.Text = "&Delete";
			this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
			// 
			// exportToolStripMenuItem
			// 
			this.exportToolStripMenuItem.Name = "exportToolStripMenuItem";
			this.exportToolStripMenuItem.Size = new System.Drawing.Size(129, 22);
			this.exportToolStripMenuItem.Text = "Ex&port...";
			this.exportToolStripMenuItem.Click += new System.EventHandler(this.exportToolStripMenuItem_Click);
			// 
			// toolStripSeparator6
			// 
			this.toolStripSeparator6.Name = "toolStripSeparator6";
			this.toolStripSeparator6.Size = new System.Drawing.Size(126, 6);
			// 
			// propertiesToolStripMenuItem
			// 
			this.propertiesToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("propertiesToolStripMenuItem.Image")));
			this.propertiesToolStripMenuItem.Name = "propertiesToolStripMenuItem";
			this.propertiesToolStripMenuItem.Size = new System.Drawing.Size(129, 22);
			this.propertiesToolStripMenuItem.Text = "P&roperties";
			this.propertiesToolStripMenuItem.Click += new System.EventHandler(this.propertiesToolStripMenuItem_Click);
			// 
			// exportFileDialog
			// 
			this.exportFileDialog.DefaultExt = "xml";
			this.exportFileDialog.FileName = "DrasaVio Data.xml";
			this.exportFileDialog.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
			this.exportFileDialog.Title = "Export DrasaVio Keys";
			// 
			// importExportWorker
			// 
			this.importExportWorker.WorkerReportsProgress = true;
			this.importExportWorker.WorkerSupportsCancellation = true;
			this.importExportWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.importExportWorker_DoWork);
			this.importExportWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.importExportWorker_ProgressChanged);
			this.importExportWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.importExportWorker_RunWorkerCompleted);
			// 
			// importFileDialog
			// 
			this.importFileDialog.DefaultExt = "xml";
			this.importFileDialog.FileName = "DrasaVio Data.xml";
			this.importFileDialog.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
			this.importFileDialog.Title = "Import DrasaVio Data";
			// 
			// usersListView
			// 
			this.usersListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this.usernameColumnHeader,
			this.domainnameColumnHeader,
			this.keyIdColumnHeader,
			this.modeColumnHeader,
			this.otpCounterColumnHeader,
			this.lastModifiedColumnHeader,
			this.lastUsedColumnHeader,
			this.whenCreatedColumnHeader});
			this.usersListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.usersListView.FullRowSelect = true;
			this.usersListView.HideSelection = false;
			this.usersListView.LargeImageList = this.largeUserImages;
			this.usersListView.Location = new System.Drawing.Point(0, 49);
			this.usersListView.Name = "usersListView";
			this.usersListView.Size = new System.Drawing.Size(890, 418);
			this.usersListView.SmallImageList = this.smallUserImages;
			this.usersListView.TabIndex = 3;
			this.usersListView.TileSize = new System.Drawing.Size(300, 80);
			this.usersListView.UseCompatibleStateImageBehavior = false;
			this.usersListView.View = System.Windows.Forms.View.Details;
			this.usersListView.VirtualMode = true;
			this.usersListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.usersListView_ColumnClick);
			this.usersListView.ItemActivate += new System.EventHandler(this.usersListView_ItemActivate);
			this.usersListView.SelectedIndexChanged += new System.EventHandler(this.usersListView_SelectedIndexChanged);
			this.usersListView.VirtualItemsSelectionRangeChanged += new System.Windows.Forms.ListViewVirtualItemsSelectionRangeChangedEventHandler(this.usersListView_VirtualItemsSelectionRangeChanged);
			this.usersListView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.usersListView_KeyUp);
			this.usersListView.MouseClick += new System.Windows.Forms.MouseEventHandler(this.usersListView_MouseClick);
			// 
			// usernameColumnHeader
			// 
			this.usernameColumnHeader.Text = "Username";
			this.usernameColumnHeader.Width = 80;
			// 
			// domainnameColumnHeader
			// 
			this.domainnameColumnHeader.Text = "Domain";
			this.domainnameColumnHeader.Width = 80;
			// 
			// keyIdColumnHeader
			// 
			this.keyIdColumnHeader.Text = "Key ID";
			this.keyIdColumnHeader.Width = 176;
			// 
			// modeColumnHeader
			// 
			this.modeColumnHeader.Text = "Type";
			// 
			// otpCounterColumnHeader
			// 
			this.otpCounterColumnHeader.Text = "OTP Counter";
			this.otpCounterColumnHeader.Width = 80;
			// 
			// lastModifiedColumnHeader
			// 
			this.lastModifiedColumnHeader.Text = "Last Modified";
			this.lastModifiedColumnHeader.Width = 112;
			// 
			// lastUsedColumnHeader
			// 
			this.lastUsedColumnHeader.Text = "Last Used";
			this.lastUsedColumnHeader.Width = 112;
			// 
			// whenCreatedColumnHeader
			// 
			this.whenCreatedColumnHeader.Text = "Created";
			this.whenCreatedColumnHeader.Width = 112;
			// 
			// DrasaVioManagementForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(890, 489);
			this.Controls.Add(this.usersListView);
			this.Controls.Add(this.mainToolStrip);
			this.Controls.Add(this.mainStatusStrip);
			this.Controls.Add(this.mainMenuStrip);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.mainMenuStrip;
			this.MinimumSize = new System.Drawing.Size(640, 480);
			this.Name = "DrasaVioManagementForm";
			this.Text = "DrasaVio Token Manager";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DrasaVioManagementForm_FormClosing);
			this.Load += new System.EventHandler(this.DrasaVioManagementForm_Load);
			this.mainMenuStrip.ResumeLayout(false);
			this.mainMenuStrip.PerformLayout();
			this.mainStatusStrip.ResumeLayout(false);
			this.mainStatusStrip.PerformLayout();
			this.mainToolStrip.ResumeLayout(false);
			this.mainToolStrip.PerformLayout();
			this.keyContextMenu.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
