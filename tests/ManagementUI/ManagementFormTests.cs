/*
 * Each test seeds keys with Seed, which records their ids so Dispose can remove the ones still
 * present. It then calls Open, which shows the window, waits for the load and filters the list to
 * the test's domain. Private fields and handlers are reached through Get, Set and Call, and Wait
 * pumps messages after each step until the workers are idle and the toolbar is enabled. A modal
 * dialog blocks the Call that opens it, so every Expect for that dialog has to be queued first, in
 * the order the dialogs appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DrasaVioManagementUI;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.WindowsRegistry;
using Melvator.YubiAuth;
using Microsoft.Win32;
using Xunit;
using static Security.Tests.Handlers.HandlerTestKit;
using T = Melvator.DrasaVio.DataStore.DrasaVioKey.TokenTypes;

namespace Security.Tests.ManagementUI
{
    /// <summary>
    /// The management window (under Xvfb) driven through its own handlers, over the local registry
    /// store it connects to, which holds the service fixture's keys. Each test's keys are in
    /// domains of its own, and the window is filtered to them. The dialogs the window opens are
    /// answered by a timer, in the order they are expected.
    /// </summary>
    [Collection("Service")]
    public sealed class ManagementFormTests : IDisposable
    {
        /// <summary>
        /// Mono closes every handle of a registry key when one of them is closed, so the stores the
        /// windows open over the default paths stay open (and referenced) to the end.
        /// </summary>
        internal static readonly List<object> KeptStores = new List<object>();
        /// <summary>
        /// Lets reflection reach the window's private instance fields and handlers.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        readonly ServiceFixture service;
        /// <summary>
        /// Every key a test seeds gets this domain unless given another, and Open filters the list
        /// to it; the other domains used here all start with it.
        /// </summary>
        readonly string domain = "MF" + NewId().Substring(0, 8).ToUpperInvariant();
        /// <summary>
        /// Ids of the keys Seed created, removed again in Dispose.
        /// </summary>
        readonly List<string> seeded = new List<string>();
        /// <summary>
        /// Pairs of dialog type name and answer, consumed strictly in order by the timer.
        /// </summary>
        readonly Queue<Tuple<string, Action<Form>>> answers = new Queue<Tuple<string, Action<Form>>>();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, also while a modal dialog runs its own
        /// message loop. That is how a dialog opened from inside a Call gets answered.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        readonly DrasaVioManagementForm form = new DrasaVioManagementForm();

        public ManagementFormTests(ServiceFixture service)
        {
            TestEnvironment.PostWindowCallbacksToThisThread();
            this.service = service;
            timer.Tick += (sender, e) =>
            {
                // Only the newest visible form of the expected type can match. If it is not open
                // yet, the tick does nothing and the answer waits for a later tick.
                var dialog = answers.Count == 0 ? null : Application.OpenForms.Cast<Form>()
                    .LastOrDefault(f => f.Visible && f.GetType().Name == answers.Peek().Item1);
                if (dialog != null)
                    answers.Dequeue().Item2(dialog);
            };
            timer.Start();
        }

        public void Dispose()
        {
            // The timer stops first, so no tick runs against a disposed window.
            timer.Dispose();
            // The store goes into KeptStores before the field is cleared, so it stays referenced
            // after the window is disposed.
            if (Get("dataStore") != null)
                KeptStores.Add(Get("dataStore"));
            Set("dataStore", null);
            form.Dispose();
            // Only keys still present are removed, since some tests delete their own.
            foreach (string pid in seeded.Where(p => service.Store.RetrieveDrasaVioKey(p, DrasaVioKey.Fields.PublicId) != null))
                service.Store.RemoveDrasaVioKey(pid);
        }

        /// <summary>
        /// Reads a field of the window, or of another object such as a dialog, by name.
        /// </summary>
        object Get(string field, object of = null) { return (of ?? form).GetType().GetField(field, Any).GetValue(of ?? form); }
        void Set(string field, object value) { form.GetType().GetField(field, Any).SetValue(form, value); }
        object Call(string method, params object[] args) { return Invoke(form, method, args); }
        static object Invoke(object on, string method, params object[] args)
        {
            // The first method with this name and parameter count is invoked.
            return on.GetType().GetMethods(Any).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(on, args);
        }
        ToolStripItem Item(string field) { return (ToolStripItem)Get(field); }
        ListView List { get { return (ListView)Get("usersListView"); } }
        /// <summary>
        /// Both status labels joined by " | ", the form the assertions compare.
        /// </summary>
        string Status { get { return Item("connectionStatusLabel").Text + " | " + Item("toolStripStatusLabel").Text; } }
        DrasaVioKey[] Keys { get { return (DrasaVioKey[])Get("sparseKeys"); } }
        /// <summary>
        /// The list is virtual, so rows are read by index up to VirtualListSize.
        /// </summary>
        string[] Users { get { return Enumerable.Range(0, List.VirtualListSize).Select(i => List.Items[i].Text).ToArray(); } }

        /// <summary>Answers the next dialog of this type; with a button text, clicks it afterwards.</summary>
        void Expect(string dialogType, Action<Form> answer, string button = null)
        {
            // The button is searched among the dialog's controls and their direct children, with
            // "&" mnemonics removed from the text. The answer runs before the click.
            answers.Enqueue(Tuple.Create<string, Action<Form>>(dialogType, f =>
            {
                answer(f);
                if (button != null)
                    f.Controls.Cast<Control>().Concat(f.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()))
                        .OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
            }));
        }

        /// <summary>Pumps messages until the window's workers are done and it is enabled again.</summary>
        void Wait()
        {
            // At most 1000 passes of 10 ms, about ten seconds, after which Wait returns whatever
            // state the window is in. The i > 5 condition forces at least six passes, so work
            // started by the last call has time to show as busy. The load worker may be null; the
            // import/export worker is read without a null check.
            for (int i = 0; i < 1000; i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
                var load = (System.ComponentModel.BackgroundWorker)Get("dataStoreWorker");
                if ((load == null || !load.IsBusy) && !((System.ComponentModel.BackgroundWorker)Get("importExportWorker")).IsBusy
                    && ((ToolStrip)Get("mainToolStrip")).Enabled && i > 5)
                    return;
            }
        }

        string Seed(string user, DrasaVioKey key, string pid = null)
        {
            key.Username = user;
            // A key with an explicit domain keeps it. Otherwise it gets the test's domain, except
            // that a key with no user is left with no domain.
            key.Domain = key.Domain ?? (user == null ? null : domain);
            // A caller can pass the id itself, such as the hash of a public ID.
            pid = pid ?? NewId();
            service.Store.CreateDrasaVioKey(pid, key, DrasaVioKey.Fields.All);
            seeded.Add(pid);
            return pid;
        }

        /// <summary>Opens the window, which connects and loads, and filters it to this test's domains.</summary>
        void Open()
        {
            form.Show();
            Wait();
            Filter("domainToolStripMenuItem");
            Search(domain);
        }

        void Filter(string menuItem)
        {
            // Calls the dropdown's click handler as if the menu item had been chosen.
            Call("quickSearchField_DropDownItemClicked", Item("quickSearchFieldDropdown"), new ToolStripItemClickedEventArgs(Item(menuItem)));
            Wait();
        }

        void Search(string text)
        {
            ((ToolStripTextBox)Get("quickSearchTextBox")).Text = text;
            // Return in the search box runs the search.
            Call("quickSearchTextBox_KeyDown", null, new KeyEventArgs(System.Windows.Forms.Keys.Return));
            Wait();
        }

        void Select(params string[] users)
        {
            List.SelectedIndices.Clear();
            // Rows are selected by their text, and DoEvents lets the selection handlers run before
            // the caller goes on.
            foreach (int i in Enumerable.Range(0, List.VirtualListSize).Where(i => users.Contains(List.Items[i].Text)))
                List.SelectedIndices.Add(i);
            Application.DoEvents();
        }

        void Press(System.Windows.Forms.Keys keys)
        {
            // Keys go to the list's KeyUp handler, as Delete or Ctrl+A would.
            Call("usersListView_KeyUp", null, new KeyEventArgs(keys));
            Wait();
        }

        [Fact]
        public void TheWindowOpensOnTheLocalRegistryWithItsKeysRefreshesAndShowsAbout()
        {
            // OtpCounter 0x000503 is 5 * 256 + 3 = 1283, the number the counter column shows.
            Seed("ann", new DrasaVioKey { TokenType = T.Local, SerialNumber = 7, OtpCounter = 0x000503 });
            Open();
            Assert.Equal("DrasaVio Token Manager", form.Text);
            Assert.Equal("Connected to local registry. | Loaded 1 keys", Status);
            var row = List.Items[0];
            // The columns in order: user, domain, public ID, type name, counter, two empty date
            // columns, serial.
            Assert.Equal(new[] { "ann", domain, Keys[0].PublicId, "YubiKey", "1283", "", "", "7" },
                row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));

            Seed("ben", new DrasaVioKey { TokenType = T.Okta });
            // The refresh handler reloads from the store and picks up the key seeded after
            // opening.
            Call("toolStripRefreshButton_Click", null, EventArgs.Empty);
            Wait();
            Assert.Equal(new[] { "ann", "ben" }, Users);

            string about = null;
            // Queued before the click, because the about dialog is modal and the Call returns only
            // after the timer has pressed OK.
            Expect("AboutDialog", f => about = f.Controls[0].Text, "OK");
            Call("aboutToolStripMenuItem_Click", null, EventArgs.Empty);
            Assert.StartsWith("DrasaVio Token Manager\r\nVersion 1.0", about);
        }

        /// <summary>
        /// A column index is its DrasaVioColumns member, and each column sorts by its field: Last
        /// Modified by the OTP timestamp, Last Used by the last use, Created by the serial number.
        /// </summary>
        [Fact]
        public void EachColumnSortsByItsFieldAscendingThenDescending()
        {
            // Each column's expected order follows from these values; the domains differ only by
            // the suffix 1, 2 or 3.
            string x = Seed("x", new DrasaVioKey { Domain = domain + "3", TokenType = T.Okta, OtpCounter = 5, Timestamp = 200, CounterUpdateTimestamp = new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc), SerialNumber = 30 });
            string y = Seed("y", new DrasaVioKey { Domain = domain + "1", TokenType = T.Local, OtpCounter = 9, Timestamp = 100, CounterUpdateTimestamp = new DateTime(2026, 1, 3, 0, 0, 0, DateTimeKind.Utc), SerialNumber = 10 });
            string z = Seed("z", new DrasaVioKey { Domain = domain + "2", TokenType = T.Oath, OtpCounter = 1, Timestamp = 300, CounterUpdateTimestamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), SerialNumber = 20 });
            Open();
            var byPid = new[] { Tuple.Create(x, "x"), Tuple.Create(y, "y"), Tuple.Create(z, "z") }.OrderBy(t => t.Item1, StringComparer.Ordinal).Select(t => t.Item2);
            // Ascending order per column: user x, y, z; domain suffixes 1, 2, 3 give y, z, x; key
            // id follows the ordinal order of the ids; key type gives y, z, x; counters 1, 5, 9
            // give z, x, y; Timestamp 100, 200, 300 gives y, x, z; the update dates give z, x, y;
            // serials 10, 20, 30 give y, z, x.
            var ascending = new[] { "xyz", "yzx", string.Concat(byPid), "yzx", "zxy", "yxz", "zxy", "yzx" };
            Assert.Equal(new[] { "Username", "Domain", "KeyID", "KeyType", "OtpCounter", "LastModified", "LastUsed", "Created" },
                List.Columns.Cast<ColumnHeader>().Select(c => ((DrasaVioColumns)c.Index).ToString()));
            for (int column = 0; column < 8; column++)
            {
                foreach (var order in new[] { SortOrder.Ascending, SortOrder.Descending })
                {
                    // A click toggles the order of the sorted column, so clicks repeat until the
                    // wanted order is in place; descending is then the ascending string reversed.
                    do
                    {
                        Call("usersListView_ColumnClick", null, new ColumnClickEventArgs(column));
                        Wait();
                    } while ((SortOrder)Get("currentSortOrder") != order);
                    string expected = order == SortOrder.Ascending ? ascending[column] : new string(ascending[column].Reverse().ToArray());
                    Assert.Equal(expected, string.Concat(Users));
                    // The header of the sorted column ends in an up or down triangle.
                    Assert.EndsWith(order == SortOrder.Ascending ? "\u25B2" : "\u25BC", List.Columns[column].Text);
                }
            }
            // FieldForColumn maps Unassigned to the Username field and All to every field bit.
            Assert.Equal(DrasaVioKey.Fields.Username, Call("FieldForColumn", DrasaVioColumns.Unassigned));
            Assert.Equal(~DrasaVioKey.Fields.None, Call("FieldForColumn", DrasaVioColumns.All));
        }

        /// <summary>
        /// Typed text that is an OTP is turned into its key's public ID hash, which finds the key;
        /// other text is searched as typed.
        /// </summary>
        [Fact]
        public void EachFilterAndTheTypedTextFindTheirKeysAndAnOtpFindsItsKey()
        {
            byte[] publicId = RandomBytes(6);
            // The id is the hash of the 6-byte public ID zero-padded to 16 bytes, so an OTP
            // starting with that public ID leads to this key.
            string yubi = Seed("sue" + domain, new DrasaVioKey { TokenType = T.Local },
                Melvator.Security.CryptoUtil.GetPublicIDHash(publicId.Concat(new byte[10]).ToArray()));
            string tom = "tom" + domain;
            string oath = Seed(tom, new DrasaVioKey { Domain = "OTHER" + domain, TokenType = T.Oath });
            // A key with no user and therefore no domain, which only the unassigned filter and All
            // Tokens show.
            string spare = Seed(null, new DrasaVioKey { TokenType = T.Local });
            Open();
            // The domain search also matches "OTHER" + domain, while the spare key, which has no
            // domain, is not listed.
            Assert.Equal(new[] { "sue" + domain, tom }, Users);

            Filter("assignedTokensToolStripMenuItem");
            Assert.Contains(yubi, Keys.Select(k => k.PublicId));
            Assert.DoesNotContain(spare, Keys.Select(k => k.PublicId));
            Filter("unassignedTokensToolStripMenuItem");
            Assert.Contains(spare, Keys.Select(k => k.PublicId));
            Assert.All(Keys, k => Assert.Null(k.Username));

            Filter("usernameToolStripMenuItem");
            // The username search ignores case.
            Search(tom.ToUpperInvariant());
            Assert.Equal(new[] { tom }, Users);
            Filter("domainToolStripMenuItem");
            Search("other" + domain);
            Assert.Equal(new[] { tom }, Users);
            Filter("keyIDToolStripMenuItem");
            // A key ID search matches on the first 10 characters of the id.
            Search(oath.Substring(0, 10));
            Assert.Equal(new[] { tom }, Users);
            // While a search is active, the search button offers to clear it.
            Assert.Equal("Clear Search", Item("toolStripSearchButton").Text);

            Call("toolStripSearchButton_Click", null, EventArgs.Empty);
            Wait();
            // Clearing returns the filter to All Tokens, which includes the spare key again.
            Assert.Equal("&All Tokens", Item("quickSearchFieldDropdown").Text);
            Assert.Contains(spare, Keys.Select(k => k.PublicId));
            Search("SUE" + domain);
            Assert.Equal(new[] { "sue" + domain }, Users);

            Call("quickSearchTextBox_KeyUp", null, new KeyEventArgs(System.Windows.Forms.Keys.Escape));
            Wait();
            // Typing an OTP puts the key's public ID hash in the box in its place, and the search
            // then finds only that key.
            Search(ModHexOf(publicId) + ModHexOf(RandomBytes(16)));
            Assert.Equal(yubi, ((ToolStripTextBox)Get("quickSearchTextBox")).Text);
            Assert.Equal(new[] { yubi }, Keys.Select(k => k.PublicId));
        }

        [Fact]
        public void RecoveryTokensAreListedOnlyWhileShown()
        {
            Seed("rec", new DrasaVioKey { TokenType = T.RecoveryOath });
            Seed("std", new DrasaVioKey { TokenType = T.Oath });
            Open();
            // Recovery tokens start hidden.
            Assert.Equal(new[] { "std" }, Users);
            Call("showHideRecoveryOATHTokensToolStripMenuItem_Click", null, EventArgs.Empty);
            Wait();
            Assert.Equal(new[] { "rec", "std" }, Users);
            Assert.Equal("Shown", Item("recoveryTokensDropDownButton").Text);
            // The menu item shows them and the split button's Hide item hides them again; the
            // button's label follows each change.
            Call("recoveryTokensSplitButton_DropDownItemClicked", null, new ToolStripItemClickedEventArgs(Item("hideRecoveryOathTokens")));
            Wait();
            Assert.Equal(new[] { "std" }, Users);
            Assert.Equal("Hidden", Item("recoveryTokensDropDownButton").Text);
        }

        /// <summary>
        /// The service stores OtpCounter as session counter * 256 + use counter. A recovery OATH
        /// token's current code comes from the service through the client.
        /// </summary>
        [Fact]
        public void KeyPropertiesShowTheKeyAndARecoveryTokensCurrentCodeComesFromTheService()
        {
            Seed("kay", new DrasaVioKey { TokenType = T.Local, OtpCounter = 0x000503 });
            byte[] secret = RandomBytes(20);
            string recovery = Seed("rex", new DrasaVioKey { TokenType = T.RecoveryOath, OathSecret = Hex.Encode(secret), OathInterval = 30 });
            Open();
            // Reads the dialog's text boxes by field name, plus whether its current-code link is
            // visible.
            string[] Fields(Form f) => new[] { "publicIdTextBox", "modeTextBox", "usernameTextBox", "domainTextBox", "sessionCounterTextBox", "useCounterTextBox" }
                .Select(n => ((Control)Get(n, f)).Text).Concat(new[] { ((Control)Get("recoveryOathShowCurrentCodeLabel", f)).Visible.ToString() }).ToArray();
            string[] shown = null;
            Select("kay");
            Expect("KeyPropertyDialog", f => shown = Fields(f), "OK");
            Call("propertiesButton_Click", null, EventArgs.Empty);
            // The counter 0x000503 splits into session 5 and use 3, and the current-code link is
            // hidden for a non-recovery key.
            Assert.Equal(new[] { Keys[0].PublicId, "YubiKey", "kay", domain, "5", "3", "False" }, shown);

            // Recovery tokens are shown so that rex can be selected.
            Call("showHideRecoveryOATHTokensToolStripMenuItem_Click", null, EventArgs.Empty);
            Wait();
            Select("rex");
            string message = null;
            // The first answer reads the fields and clicks the link later through BeginInvoke, so
            // the answer finishes before the link's handler runs. The message box that follows is
            // answered next, and then the same property dialog a second time with OK.
            Expect("KeyPropertyDialog", f => { shown = Fields(f); f.BeginInvoke(new Action(() => Invoke(f, "recoveryOathShowCurrentCodeLabel_LinkClicked", null, null))); });
            Expect("MessageBoxForm", f => message = (string)Get("msgbox_text", f), "OK");
            Expect("KeyPropertyDialog", f => { }, "OK");
            // Times taken before and after the request bracket the code's 30-second step, since
            // the step can roll over in between.
            DateTime before = DateTime.UtcNow;
            Call("propertiesButton_Click", null, EventArgs.Empty);
            // A recovery key shows no counters and does show the current-code link.
            Assert.Equal(new[] { recovery, "Recovery OATH", "rex", domain, "", "", "True" }, shown);
            var codes = new[] { before, DateTime.UtcNow }.Select(t => new Melvator.Oath.TOTP(0, 30).GenerateTOTP(secret, t, out _, 6));
            // The message names the token and gives the user name and the code joined by "-".
            Assert.Contains(message, codes.Select(c => "The current OTP for " + recovery + " is:\r\n\r\nrex-" + c));
        }

        /// <summary>
        /// Deleting asks first (Cancel keeps the keys); a key that could not be deleted is
        /// reported with the counts.
        /// </summary>
        [Fact]
        public void DeletingAsksFirstAndReportsAKeyThatCouldNotBeDeleted()
        {
            string a = Seed("a", new DrasaVioKey()), b = Seed("b", new DrasaVioKey());
            Seed("c", new DrasaVioKey());
            Open();
            Select("a", "b");
            string question = null, report = null;
            // The confirmation is cancelled, so all three keys remain.
            Expect("MessageBoxForm", f => question = (string)Get("msgbox_text", f), "Cancel");
            Press(System.Windows.Forms.Keys.Delete);
            Assert.StartsWith("If you delete these keys, the users in possession of them", question);
            Assert.Equal(new[] { "a", "b", "c" }, Users);

            // b is removed behind the window's back, so its delete fails while a's succeeds.
            service.Store.RemoveDrasaVioKey(b);
            Expect("MessageBoxForm", f => { }, "OK");
            Expect("OperationReportDialog", f => report = f.Controls[0].Text, "OK");
            Call("deleteKeysButton_Click", null, EventArgs.Empty);
            Wait();
            // The report lists the failed id and then both counts.
            Assert.Equal("Deleting 2 keys...\r\nCould not remove data for ID: " + b + ":\r\nDeleted 1 keys.\r\nFailed to delete 1 keys.\r\n", report);
            Assert.Equal(new[] { "c" }, Users);
            Assert.Null(service.Store.RetrieveDrasaVioKey(a, DrasaVioKey.Fields.PublicId));
        }

        /// <summary>
        /// Stop, pressed as soon as it shows, ends a delete after the key at hand.
        /// </summary>
        [Fact]
        public void StopEndsALongDeleteAfterTheKeyAtHand()
        {
            for (int i = 0; i < 10; i++)
                Seed("bulk" + i, new DrasaVioKey());
            Open();
            var stop = Item("toolStripStopButton");
            // As soon as the stop button appears with an operation in progress it is pressed, so
            // the delete ends after its first key.
            stop.VisibleChanged += (sender, e) => { if (Get("InterruptableOperation") != null) Call("toolStripStopButton_Click", null, EventArgs.Empty); };
            Press(System.Windows.Forms.Keys.A | System.Windows.Forms.Keys.Control);
            Expect("MessageBoxForm", f => { }, "OK");
            Call("deleteKeysButton_Click", null, EventArgs.Empty);
            Wait();
            // Nine of ten keys remain: exactly one was deleted before the stop took effect, and
            // the button is hidden again.
            Assert.Equal(9, Users.Length);
            Assert.False(stop.Visible);
        }

        /// <summary>
        /// The wizard's OK reloads the list once, and the window stays off until it is loaded.
        /// The properties of no key have no key to reassign: their link does nothing.
        /// </summary>
        [Fact]
        public void ReassigningReloadsTheListOnceAndTheLinkOfNoKeysPropertiesDoesNothing()
        {
            Seed("rae", new DrasaVioKey { TokenType = T.Local });
            Open();
            Select("rae");
            var strip = (ToolStrip)Get("mainToolStrip");
            var enabled = new List<string>();
            // Records each time the toolbar is enabled again, and whether the load worker was
            // still busy at that moment.
            strip.EnabledChanged += (sender, e) =>
            {
                if (strip.Enabled)
                    enabled.Add(((System.ComponentModel.BackgroundWorker)Get("dataStoreWorker")).IsBusy ? "on while loading" : "on");
            };
            Expect("ReassignKeyDialog", f =>
            {
                Button Find(string name) => (Button)f.Controls.Find(name, true)[0];
                ((System.ComponentModel.BackgroundWorker)Get("reassignKeysWorker", f)).RunWorkerCompleted += (sender, e) => Find("forwardButton").PerformClick();
                // Choosing unassociate and going forward starts the reassign worker.
                Find("unassociate").PerformClick();
                Find("forwardButton").PerformClick();
            });
            Call("reassignButton_Click", null, EventArgs.Empty);
            Wait();
            // Exactly one enabling, and none while loading: the list is reloaded once and the
            // window stays off until the load ends.
            Assert.Equal(new[] { "on" }, enabled);
            // After the key is unassociated, no row for rae is left.
            Assert.Empty(Users);

            // A property dialog opened with no key; its change-assignment link leaves it open.
            using (var keyless = new KeyPropertyDialog(null, null, null))
            {
                keyless.Show(form);
                Invoke(keyless, "changeAssignmentLinkLabel_LinkClicked", null, null);
                Assert.True(keyless.Visible);
            }
        }

        /// <summary>
        /// An import that cannot tell how far it is reports a negative percentage, which turns the
        /// bar to a marquee.
        /// </summary>
        [Fact]
        public void ImportProgressShowsAPercentageAsBlocksAndANegativeOneAsAMarquee()
        {
            var bar = (ToolStripProgressBar)Get("statusProgressBar");
            // Each case gives the percentage sent, the expected bar style and the expected value:
            // 40 shows as blocks at 40, and -1 shows as a marquee with value 0.
            foreach (var shown in new[] { Tuple.Create(40, ProgressBarStyle.Blocks, 40), Tuple.Create(-1, ProgressBarStyle.Marquee, 0) })
            {
                Call("importExportWorker_ProgressChanged", null, new System.ComponentModel.ProgressChangedEventArgs(shown.Item1, "Imported " + shown.Item1));
                Assert.Equal(new object[] { shown.Item2, shown.Item3, "Imported " + shown.Item1 }, new object[] { bar.Style, bar.Value, Item("toolStripStatusLabel").Text });
            }
        }

        /// <summary>
        /// Selected keys exported to XML come back, every field the same, when the file is
        /// imported into an empty store; Exit then closes the window and disconnects. The window
        /// stays off while the export runs.
        /// </summary>
        [Fact]
        public void SelectedKeysExportedToXmlImportIntoAnEmptyStoreAndExitCloses()
        {
            // Two keys covering most fields, so the round trip below compares real values.
            string[] pids =
            {
                Seed("exa", new DrasaVioKey { TokenType = T.Local, AesKey = Hex.Encode(RandomBytes(16)), SecretId = "0102030405", PublicIdReadable = "vvcccccc", SerialNumber = 4, OtpCounter = 0x0102, Timestamp = 77, CounterUpdateTimestamp = new DateTime(2026, 5, 6, 7, 8, 9, DateTimeKind.Utc) }),
                Seed("exb", new DrasaVioKey { TokenType = T.GLOBAL_OATH_TOTP, OathSecret = Hex.Encode(RandomBytes(20)), OathInterval = 60, DescriptiveID = "phone" }),
            };
            Open();
            Press(System.Windows.Forms.Keys.A | System.Windows.Forms.Keys.Control);
            Assert.Equal("Selected 2 keys.", Item("toolStripStatusLabel").Text);
            string file = Path.Combine(TestEnvironment.Root, domain + ".xml"), report = null;
            // Both file dialogs are pointed at the same file, so answering them only takes a Save
            // or Open click.
            foreach (var dialog in new[] { (System.Windows.Forms.FileDialog)Get("exportFileDialog"), (System.Windows.Forms.FileDialog)Get("importFileDialog") })
            {
                dialog.InitialDirectory = TestEnvironment.Root;
                dialog.FileName = file;
            }
            Expect("DialogForm", f => { }, "Save");
            Expect("OperationReportDialog", f => report = f.Controls[0].Text, "OK");
            Call("exportKeysToolStripMenuItem_Click", null, EventArgs.Empty);
            // The window stays off while the export runs: an import would find its worker busy.
            var exporting = new[] { ((System.ComponentModel.BackgroundWorker)Get("importExportWorker")).IsBusy, ((MenuStrip)Get("mainMenuStrip")).Enabled };
            Wait();
            Assert.Equal(new[] { true, false }, exporting);
            Assert.Equal("Export: " + file + "\r\nExported 2 keys.\r\n", report);
            // The file holds one DrasaVioKey element per exported key.
            Assert.Equal(2, XDocument.Load(file).Root.Elements("DrasaVioKey").Count());

            string path = @"Software\Tests001\" + domain;
            // A new store over subkeys of a per-test path, which starts empty and is deleted at
            // the end.
            var empty = new RegistryDataStore(Registry.LocalMachine, path + @"\Keys", path + @"\Hashes", path + @"\Settings", path + @"\Dpapi", path + @"\KeyMap", path + @"\Upn");
            KeptStores.Add(Get("dataStore"));
            // The window is switched to the empty store by replacing its dataStore field; the old
            // store is kept in KeptStores.
            Set("dataStore", empty);
            Expect("DialogForm", f => { }, "Open");
            Expect("OperationReportDialog", f => report = f.Controls[0].Text, "OK");
            Call("importKeysToolStripMenuItem_Click", null, EventArgs.Empty);
            Wait();
            Assert.Equal("Import: " + file + "\r\nImported 2 of 2 keys.\r\n", report);
            Assert.Equal(new[] { "exa", "exb" }, Users);
            foreach (string pid in pids)
            {
                // Every property but RequestedFields is compared as a string, key by key, between
                // the fixture's store and the imported copy.
                var props = typeof(DrasaVioKey).GetProperties().Where(p => p.Name != "RequestedFields");
                var before = service.Store.RetrieveDrasaVioKey(pid, DrasaVioKey.Fields.All);
                var after = empty.RetrieveDrasaVioKey(pid, DrasaVioKey.Fields.All);
                Assert.Equal(props.Select(p => Convert.ToString(p.GetValue(before))), props.Select(p => Convert.ToString(p.GetValue(after))));
            }

            // Exit disposes the window, clears its store and sets the status to Disconnected.
            Call("exitToolStripMenuItem_Click", null, EventArgs.Empty);
            Assert.True(form.IsDisposed);
            Assert.Null(Get("dataStore"));
            Assert.Equal("Disconnected.", Item("connectionStatusLabel").Text);
            // Passing false means no exception is thrown if the tree is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
        }
    }
}
