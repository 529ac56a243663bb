using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DrasaVioManagementUI;
using Melvator.DrasaVio.DataStore;
using Melvator.Util;
using Security.Tests.ActiveDirectoryStore;
using Xunit;
using F = Melvator.DrasaVio.DataStore.DrasaVioKey.Fields;
using Timer = System.Windows.Forms.Timer;

namespace Security.Tests.ManagementUI
{
    /// <summary>
    /// The management program's directory jobs on the stand-in directory: connecting through the
    /// menu and the connect dialog, disconnecting, and the reassign wizard. The windows open under
    /// Xvfb; the steps a user takes in modal windows run from timer ticks.
    /// </summary>
    [Collection("Service")]
    public sealed class DirectoryJobsTests : IClassFixture<SlapdFixture>, IDisposable
    {
        static readonly string Flat = DomainConfigUtil.GetDomainInfo().DomainNameFlat.ToUpper();
        readonly SlapdFixture directory;
        readonly DrasaVioManagementForm form = new DrasaVioManagementForm();
        string output;

        public DirectoryJobsTests(SlapdFixture directory)
        {
            TestEnvironment.PostWindowCallbacksToThisThread();
            this.directory = directory;
            // NameTranslate's global catalog: the stand-in directory.
            Environment.SetEnvironmentVariable("ACTIVEDS_GC_PATH", "LDAP://127.0.0.1:" + directory.Port + "/DC=example,DC=com");
            form.Show();
            WaitFor(() => Status("toolStripStatusLabel").StartsWith("Loaded"));
            // The registry store the window opened over the default paths stays open (see ManagementFormTests.KeptStores).
            ManagementFormTests.KeptStores.Add(Get(form, "dataStore"));
            typeof(DrasaVioManagementForm).GetField("dataStore", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, null);
        }

        public void Dispose()
        {
            form.Close();
            form.Dispose();
            Environment.SetEnvironmentVariable("ACTIVEDS_GC_PATH", null);
        }

        [Fact]
        public void ConnectsToAnotherPartitionThroughTheDialogListsItsKeysAndDisconnects()
        {
            directory.Store.CreateDrasaVioKey("c0ffee", new DrasaVioKey { Username = "ann", Domain = Flat }, F.Username | F.Domain);
            ConnectThroughDialog("secret");
            Assert.Equal("Connected to 127.0.0.1:" + directory.Port + ".", Status("connectionStatusLabel"));
            Assert.Contains("c0ffee", ((DrasaVioKey[])Get(form, "sparseKeys")).Select(k => k.PublicId));

            Call("disconnectToolStripMenuItem_Click", null, EventArgs.Empty);
            Assert.Equal(new object[] { "Disconnected.", 0 }, new object[] { Status("connectionStatusLabel"), ((ListView)Get(form, "usersListView")).VirtualListSize });
        }

        /// <summary>
        /// The reason stays in red and nothing is connected. The current partition is not found
        /// here: Mono's Domain.GetComputerDomain is not implemented.
        /// </summary>
        [Theory]
        [InlineData("wrong", "Invalid Credentials")]
        [InlineData(null, "Unable to determine DrasaVio Active Directory partition name.  Are we connected to a domain?")]
        public void AFailedConnectShowsWhyInRedAndStaysDisconnected(string password, string error)
        {
            if (password == null)
                Call("connectCurrentPartitionToolStripMenuItem_Click", null, EventArgs.Empty);
            else
                ConnectThroughDialog(password);
            Assert.Equal(new object[] { error, Color.Red, null },
                new object[] { Status("connectionStatusLabel"), ((ToolStripStatusLabel)Get(form, "connectionStatusLabel")).ForeColor, Get(form, "dataStore") });
        }

        /// <summary>
        /// No key has a domain, so the wizard offers this domain's name. The picked user is found
        /// and the key stored; adding the user to the bootstrap group then stops where it binds
        /// LDAP://&lt;SID=…&gt;, which Mono's directory services cannot resolve (no domain
        /// controller locator); the error's stack trace follows its message.
        /// </summary>
        [Fact]
        public void ReassignsAKeyToAPickedUserAndStopsAtBindingTheBootstrapGroup()
        {
            directory.Ldap("ldapadd", "", "dn: CN=Dora,CN=Users,DC=example,DC=com\nobjectClass: user\ncn: Dora\nsAMAccountName: dora\n");
            directory.Store.CreateDrasaVioKey("d0a", new DrasaVioKey { TokenType = DrasaVioKey.TokenTypes.Local }, F.TokenType);
            string offered = null;
            bool bootstrap = false;
            Assert.Equal(DialogResult.OK, Reassign("d0a",
                () => { offered = Wizard()?.Controls.Find("targetDomainTextBox", true)[0].Text; return Fill(Wizard(), "selectUser", null); },
                () => Fill(Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Select Object (Users, JoinedDomain)"),
                    "objectName", Flat + "\\dora", "okButton", null),
                () =>
                {
                    if (Wizard().Controls.Find("targetUserTextBox", true)[0].Text != "dora")
                        return false;
                    bootstrap = ((CheckBox)Wizard().Controls.Find("bootstrap", true)[0]).Enabled;
                    return Fill(Wizard(), "forwardButton", null);
                },
                Done));

            Assert.Equal(new object[] { Flat, true }, new object[] { offered, bootstrap });
            Assert.StartsWith("Reassigning 1 keys.\r\nConnect Error\r\n  at ", output);
            DrasaVioKey key = directory.Store.RetrieveDrasaVioKey("d0a", F.Username | F.Domain);
            Assert.Equal(new[] { "dora", Flat }, new[] { key.Username, key.Domain });
            Assert.DoesNotContain("member:", directory.Ldap("ldapsearch", "-LLL -b \"CN=DrasaVio New Users,CN=Users,DC=example,DC=com\" member"));
        }

        [Fact]
        public void UnassignsAKeyAndCancelLeavesItAlone()
        {
            directory.Store.CreateDrasaVioKey("a11", new DrasaVioKey { Username = "ann", Domain = Flat }, F.Username | F.Domain);
            Assert.Equal(DialogResult.Cancel, Reassign("a11", () => Fill(Wizard(), "targetUserTextBox", "bob", "cancelButton", null)));
            Assert.Equal("ann", directory.Store.RetrieveDrasaVioKey("a11", F.Username).Username);

            Assert.Equal(DialogResult.OK, Reassign("a11", () => Fill(Wizard(), "unassociate", null, "forwardButton", null), Done));
            DrasaVioKey key = directory.Store.RetrieveDrasaVioKey("a11", F.Username | F.Domain);
            Assert.Equal(new object[] { null, null, "Reassigning 1 keys.\r\nDone." }, new object[] { key.Username, key.Domain, output });
        }

        /// <summary>
        /// The checks before reassigning (the key has no domain): each warning, answered No, leaves
        /// the key as it was.
        /// </summary>
        [Theory]
        [InlineData("OTHER", "dora", "Domain name")]
        [InlineData("", "dora", "Null domain name")]
        [InlineData(null, "nobody", "Username not found")]
        public void WarnsBeforeReassigningToAnotherDomainNoDomainOrAnUnknownUser(string domain, string user, string warning)
        {
            string pid = warning.Replace(" ", "");
            directory.Store.CreateDrasaVioKey(pid, new DrasaVioKey { TokenType = DrasaVioKey.TokenTypes.Local }, F.TokenType);
            Assert.Equal(DialogResult.Cancel, Reassign(pid,
                () => Fill(Wizard(), "targetDomainTextBox", domain ?? Flat, "targetUserTextBox", user, "forwardButton", null),
                () => Answer(warning, DialogResult.No),
                () => Fill(Wizard(), "cancelButton", null)));
            Assert.Null(directory.Store.RetrieveDrasaVioKey(pid, F.Username).Username);
        }

        void ConnectThroughDialog(string password)
        {
            Drive(() => Fill(Application.OpenForms.OfType<ActiveDirectoryConnectDialog>().FirstOrDefault(),
                "domainControllerTextBox", "127.0.0.1:" + directory.Port, "partitionTextBox", SlapdFixture.Partition,
                "usernameTextBox", SlapdFixture.Admin, "passwordTextBox", password, "okButton", null));
            Call("connectToToolStripMenuItem_Click", null, EventArgs.Empty);
            WaitFor(() => !Status("toolStripStatusLabel").StartsWith("Loading"));
        }

        /// <summary>The wizard on one key, as the form opens it, connected to the directory.</summary>
        DialogResult Reassign(string pid, params Func<bool>[] steps)
        {
            ConnectThroughDialog("secret");
            Drive(steps);
            return (DialogResult)Call("ShowReassignmentWizard", new List<string> { pid });
        }

        static ReassignKeyDialog Wizard()
        {
            return Application.OpenForms.OfType<ReassignKeyDialog>().FirstOrDefault();
        }

        /// <summary>Waits for the processing page's Done, keeps the output and clicks Done.</summary>
        bool Done()
        {
            Control forward = Wizard().Controls.Find("forwardButton", true)[0];
            if (!forward.Enabled || forward.Text != "Do&ne")
                return false;
            output = Wizard().Controls.Find("reassignmentOutputTextBox", true)[0].Text;
            return Fill(Wizard(), "forwardButton", null);
        }

        /// <summary>Answers the message box of this caption once it is open.</summary>
        static bool Answer(string caption, DialogResult answer)
        {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Text == caption);
            if (box == null)
                return false;
            box.DialogResult = answer;
            return true;
        }

        /// <summary>Sets the named controls' texts; a null text clicks the named button.</summary>
        static bool Fill(Form window, params string[] namesAndTexts)
        {
            if (window == null)
                return false;
            for (int i = 0; i < namesAndTexts.Length; i += 2)
            {
                Control control = window.Controls.Find(namesAndTexts[i], true).Single();
                if (namesAndTexts[i + 1] == null)
                    ((Button)control).PerformClick();
                else
                    control.Text = namesAndTexts[i + 1];
            }
            return true;
        }

        /// <summary>
        /// Runs the steps in turn from timer ticks on this thread, so that a step may open a modal
        /// window for the next ones to work in. A step returning false is tried again on the next
        /// tick; after 30 s the modal windows are closed.
        /// </summary>
        static void Drive(params Func<bool>[] steps)
        {
            int next = 0, ticks = 0;
            void Schedule()
            {
                var timer = new Timer { Interval = 100 };
                timer.Tick += Tick;
                timer.Start();
            }
            void Tick(object sender, EventArgs e)
            {
                ((Timer)sender).Dispose();
                if (++ticks > 300)
                {
                    foreach (Form modal in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                        modal.DialogResult = DialogResult.Abort;
                    return;
                }
                int step = next++;
                if (next < steps.Length)
                    Schedule();
                if (!steps[step]())
                {
                    next = step;
                    if (step == steps.Length - 1)
                        Schedule();
                }
            }
            Schedule();
        }

        object Call(string method, params object[] args)
        {
            return typeof(DrasaVioManagementForm).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(form, args);
        }

        static object Get(object owner, string field)
        {
            return owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        string Status(string label)
        {
            return ((ToolStripStatusLabel)Get(form, label)).Text;
        }

        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }
}
