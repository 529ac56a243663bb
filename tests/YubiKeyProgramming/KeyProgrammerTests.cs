/*
 * Tests the key programmer's KeyPort worker and form against emulated keys, each a text file of
 * named lines in a temporary folder; plugging a key renames its file to the one named by
 * YKPERS_KEY_FILE, where ykpersDLL reads and writes it. A test starts a port and plugs a key, then
 * polls with EmulatedKeys.WaitFor, which pumps Windows messages so the port's reports arrive.
 * Afterwards it reads the key's lines (slot1, slot2, mode, caps, seq) and the DrasaVioKey records
 * that were saved. FormDriver reads private form fields by reflection and answers the form's modal
 * dialogs in order from a timer, collecting message-box texts. KeyExportTests carries one key
 * through programming, XML export, import into the service store and validation of the OTPs the
 * emulated key types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.Serialization;
using Melvator.DrasaVio.Protocol;
using Melvator.Security;
using Melvator.Util;
using Melvator.YubiAuth;
using Xunit;
using KeyOperation = KeyProgrammer.KeyOperation;
using KeyPort = KeyProgrammer.KeyPort;
using ProgrammerForm = KeyProgrammer.KeyProgrammer;

namespace Security.Tests.YubiKeyProgramming
{
    /// <summary>
    /// The emulated YubiKey of the ykpers stand-in: the file named by YKPERS_KEY_FILE. Pulling a
    /// key moves its file aside under its name, so that it can come back.
    /// </summary>
    sealed class EmulatedKeys : IDisposable
    {
        readonly string folder = Path.Combine(TestEnvironment.Root, "yubikeys-" + Guid.NewGuid().ToString("N"));

        public EmulatedKeys()
        {
            Directory.CreateDirectory(folder);
            // The variable is process-wide, and Dispose clears it.
            Environment.SetEnvironmentVariable("YKPERS_KEY_FILE", Path.Combine(folder, "plugged"));
            TestEnvironment.PostWindowCallbacksToThisThread();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("YKPERS_KEY_FILE", null);
        }

        /// <summary>
        /// With lines, a new key file is written first; without them, the file an earlier Pull left
        /// is plugged again, with everything programming wrote to it. File.Move throws if the
        /// target exists, so a key must be pulled before the next one is plugged.
        /// </summary>
        public void Plug(string key, string lines = null)
        {
            if (lines != null)
                File.WriteAllText(Path.Combine(folder, key), lines);
            File.Move(Path.Combine(folder, key), Path.Combine(folder, "plugged"));
        }

        public void Pull(string key)
        {
            // Moving the file back under its own name lets Line read it once the key is out.
            File.Move(Path.Combine(folder, "plugged"), Path.Combine(folder, key));
        }

        /// <summary>A line of the key's file, e.g. "slot1" or "mode".</summary>
        public string Line(string key, string name)
        {
            // Each line is a name and a value split on spaces; a missing name gives null, as for
            // an emptied slot, and a repeated one throws.
            return File.ReadAllLines(Path.Combine(folder, key)).Select(l => l.Split(' ')).Where(p => p[0] == name).Select(p => p[1]).SingleOrDefault();
        }

        /// <summary>
        /// Waits pumping messages: a port started on a thread with a form reports through that
        /// thread's message queue, as on the form's thread.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            // At most 300 rounds of 100 ms, about 30 seconds; the final assertion fails the test
            // if the condition never held.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        /// <summary>The arguments StartKeyProgram builds from the form's default choices.</summary>
        public static KeyPort.Arguments Arguments(KeyPort.SaveKey save)
        {
            // Each call of getID returns the next number from 5 on, counted separately for each
            // Arguments.
            ulong next = 5;
            return new KeyPort.Arguments
            {
                sk = save, slot1Operation = KeyOperation.DrasaVioOtp, slot2Operation = KeyOperation.DrasaVioCR,
                publicIdBytes = 16, randomPublicId = true, getID = () => next++, sem = new Semaphore(0, 1), totalPorts = 1,
                accessCodeOld = Hex.Decode(""), accessCodeNew = Hex.Decode(""), postOTPAction = ykpersDLL.TKTFLAG_APPEND_TAB2
            };
        }

        /// <summary>Key handles open in the stand-in (in libykpers each holds the USB device).</summary>
        public static int OpenHandles()
        {
            // Reads the private static handles dictionary of the ykpersDLLPINVOKE type; the tests
            // expect 0 once a port has stopped.
            return ((System.Collections.IDictionary)typeof(ykpersDLL).Assembly.GetType("ykpersDLLPINVOKE").GetField("handles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Count;
        }

        /// <summary>The keys the form has saved for its export.</summary>
        public static List<DrasaVioKey> Saved(ProgrammerForm form)
        {
            // Reads the form's private dataItems list.
            return (List<DrasaVioKey>)typeof(ProgrammerForm).GetField("dataItems", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>Programs the key named once with the arguments, pulls it, and returns what was saved.</summary>
        public List<DrasaVioKey> ProgramOnce(string key, string lines, Action<KeyPort.Arguments> choose)
        {
            var saved = new List<DrasaVioKey>();
            var args = Arguments(saved.Add);
            choose(args);
            string message = null;
            // The callback keeps the last status text; no row is given.
            var port = new KeyPort("YubiKey", (context, state, text) => message = text, null, args);
            // Program starts before the key is plugged, so the port is already waiting when the
            // key arrives.
            port.Program();
            Plug(key, lines);
            WaitFor(() => !string.IsNullOrEmpty(message));
            // The port is stopped before the key is pulled, and any final text other than the done
            // message fails the test.
            port.Stop();
            Assert.Equal("DONE (remove key)", message);
            Pull(key);
            return saved;
        }
    }

    /// <summary>
    /// Drives the form as its user does: its controls, and the modal dialogs it opens.
    /// </summary>
    static class FormDriver
    {
        public static T Field<T>(ProgrammerForm form, string name)
        {
            // Reads a private instance field of the form by name.
            return (T)typeof(ProgrammerForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public static IEnumerable<Control> All(Control control)
        {
            // The control itself, then all of its descendants, depth first.
            return new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(All));
        }

        public static void Click(Form dialog, string button)
        {
            // Matches a button's text with its & mnemonic marks removed; First throws if no button
            // matches.
            All(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
        }

        /// <summary>Answers the export dialog with the file name given, in place of the one it shows.</summary>
        public static Action<Form> SaveAs(string file)
        {
            return dialog =>
            {
                // The file name box is the combo box whose text ends in .xml, the name the dialog
                // proposes.
                All(dialog).OfType<ComboBox>().First(c => c.Text.EndsWith(".xml")).Text = file;
                Click(dialog, "Save");
            };
        }

        /// <summary>
        /// Answers the modal dialogs the form opens, one answer each in turn, from a timer on the
        /// form's thread; a message box's text is added to the list before it is answered.
        /// </summary>
        public static List<string> Answer(params Action<Form>[] answers)
        {
            // OpenForms[0] must exist when this runs, so the tests call Answer only after the form
            // is shown.
            var said = new List<string>();
            var queue = new Queue<Action<Form>>(answers);
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            // Each tick looks for a visible modal form; if there is none yet, or no answers are
            // left, it waits for the next tick.
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
                if (dialog == null || queue.Count == 0) return;
                // Only message boxes have a private msgbox_text field, so file dialogs add nothing
                // to the list.
                FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null) said.Add((string)text.GetValue(dialog));
                queue.Dequeue()(dialog);
                // The timer stops once the last answer is given.
                if (queue.Count == 0) timer.Stop();
            };
            // The answers end with the form shown, so those a failed test leaves answer no later test's dialogs.
            Application.OpenForms[0].Disposed += (s, e) => timer.Stop();
            timer.Start();
            return said;
        }
    }

    /// <summary>
    /// KeyPort and the form over the emulated YubiKey.
    /// </summary>
    public sealed class KeyProgrammerTests : IDisposable
    {
        readonly EmulatedKeys keys = new EmulatedKeys();

        public void Dispose()
        {
            keys.Dispose();
        }

        /// <summary>
        /// /mode:a and /MODE:b differ only in case yet count as one argument given twice, so
        /// argument names are compared ignoring case.
        /// </summary>
        [Theory]
        [InlineData(new string[0], null)]
        [InlineData(new[] { "-x" }, "Invalid argument format: -x")]
        [InlineData(new[] { "/mode:a", "/MODE:b" }, "Item has already been added")]
        public void TheProgramStartsWithNoArgumentsAndRefusesMalformedOrRepeatedOnes(string[] commandLine, string error)
        {
            // With no arguments the form opens under its normal title.
            if (error == null)
            {
                using (var form = new ProgrammerForm(commandLine))
                    Assert.Equal("DrasaVio YubiKey Programmer", form.Text);
            }
            else
                Assert.StartsWith(error, Assert.Throws<ArgumentException>(() => new ProgrammerForm(commandLine)).Message);
        }

        [Fact]
        public void KeysPluggedInInTurnAreProgrammedAndAKeyLockedWithAnotherCodeShowsTheErrorRow()
        {
            using (var form = new ProgrammerForm(new string[0]))
            {
                var row = new ListViewItem("");
                row.SubItems.Add("1");
                row.SubItems.Add("Plug in a key...");
                row.SubItems.Add("YubiKey");
                // OnChanged is the form's private handler, bound to the form, so the row is
                // updated the way the form updates it.
                var changed = (KeyPort.StateChanged)Delegate.CreateDelegate(typeof(KeyPort.StateChanged), form, "OnChanged");
                var args = EmulatedKeys.Arguments(form.SaveKey);
                // Each programmed key is locked with this access code.
                args.accessCodeNew = Hex.Decode("010203040506");
                var port = new KeyPort("YubiKey", changed, row, args);
                port.Program();
                // The first key has only a serial line; the second also has a firmware line.
                keys.Plug("a", "serial 1000001\n");
                EmulatedKeys.WaitFor(() => row.SubItems[2].Text == "DONE (remove key)");
                // Row text, status text and image index together show a key's state: image 2 after
                // programming, image 3 on error.
                Assert.Equal(new object[] { "Programmed", 2 }, new object[] { row.Text, row.ImageIndex });
                keys.Pull("a");
                EmulatedKeys.WaitFor(() => row.Text == "No key");
                keys.Plug("b", "serial 1000002\nfirmware 4.3.7\n");
                EmulatedKeys.WaitFor(() => EmulatedKeys.Saved(form).Count() == 2 && row.SubItems[2].Text == "DONE (remove key)");
                keys.Pull("b");
                EmulatedKeys.WaitFor(() => row.Text == "No key");
                // Key a comes back locked with the new code while the arguments still give an
                // empty old code, so the write fails and the row shows the error.
                keys.Plug("a");
                EmulatedKeys.WaitFor(() => row.Text == "Error");
                Assert.Equal(new object[] { "Error result: write error", 3 }, new object[] { row.SubItems[2].Text, row.ImageIndex });
                Thread.Sleep(1000);
                port.Stop();
                keys.Pull("a");
                // Stopping the port closes every key handle it opened.
                Assert.Equal(0, EmulatedKeys.OpenHandles());
                Assert.Equal(new int?[] { 1000001, 1000002 }, EmulatedKeys.Saved(form).Select(k => k.SerialNumber));
                // The first 88 hex characters are slot1's first 44 bytes, which end with the six
                // access-code bytes at offsets 38 to 43.
                Assert.EndsWith("010203040506", keys.Line("a", "slot1").Substring(0, 88));
            }
        }

        /// <summary>
        /// With random false and length 2, getID's 0x0102 is written low byte first, as 02 01.
        /// </summary>
        [Theory]
        [InlineData(false, 2u, 0x04, 0x20)]
        [InlineData(true, 16u, 0x08, 0x04)]
        public void TheOtpSlotHoldsThePublicIdAndFlagsAndTheSavedKeyUnwrapsToItsAesKey(bool random, uint length, int pacing, int afterOtp)
        {
            var saved = keys.ProgramOnce("key", "serial 7\n", a =>
            {
                a.randomPublicId = random;
                a.publicIdBytes = length;
                a.getID = () => 0x0102;
                a.otpConfigFlags = pacing;
                a.postOTPAction = afterOtp;
            });
            // Slot1 as these checks read it: public ID from offset 0, private ID at 16, AES key at
            // 22, access code at 38, flags at 44.
            byte[] slot1 = Hex.Decode(keys.Line("key", "slot1")), slot2 = Hex.Decode(keys.Line("key", "slot2"));
            byte[] publicId = slot1.Take((int)length).ToArray();
            if (!random)
                Assert.Equal(new byte[] { 2, 1 }, publicId);
            // Bytes 44 to 47 hold the ID length, a fixed 0x05, the post-OTP action and the pacing
            // flags.
            Assert.Equal(new byte[] { (byte)length, 0x05, (byte)afterOtp, (byte)pacing }, slot1.Skip(44).Take(4));
            // Slot2's bytes 45 to 47 are the same for every choice made here.
            Assert.Equal(new byte[] { 0x05, 0x40, 0x26 }, slot2.Skip(45).Take(3));

            DrasaVioKey key = saved.Single();
            // The hash and the key-encryption key both use the public ID resized to 16 bytes, as
            // SeedYubiKey does with a full 16-byte ID.
            byte[] padded = ByteUtil.CloneAndResize(publicId, 16);
            Assert.Equal(Hex.Encode(publicId), key.PublicIdReadable);
            Assert.Equal(CryptoUtil.GetPublicIDHash(padded), key.PublicId);
            Assert.Equal(Hex.Encode(slot1.Skip(16).Take(6).ToArray()), key.SecretId);
            // The challenge secret is slot2's 16 bytes at offset 22 followed by its 4 bytes at
            // offset 16: 20 bytes, or 40 hex characters.
            Assert.Equal(Hex.Encode(slot2.Skip(22).Take(16).Concat(slot2.Skip(16).Take(4)).ToArray()), key.ChallengeSecret);
            AesKey aesKey = CryptoUtil.UnwrapAes128KeyWithAes128(Hex.Decode(key.AesKey), 16, new AesKey(padded));
            aesKey.Unprotect();
            // The unwrapped key equals the AES key in slot1, so the saved record opens to the key
            // the device encrypts with.
            Assert.Equal(slot1.Skip(22).Take(16), aesKey.KeyBytes);
        }

        /// <summary>
        /// Keys with firmware 4.3.7 and 3.4.0 keep their USB setting in a mode line, and 5.1.2
        /// keeps it in a caps line; each case names the line it checks.
        /// </summary>
        [Theory]
        [InlineData("firmware 4.3.7\nmode 06\n", false, null, "mode", "02")]
        [InlineData("firmware 3.4.0\nmode 00\n", null, true, "mode", "02")]
        [InlineData("firmware 5.1.2\ncaps 023b\n", true, false, "caps", "0203")]
        public void TheUsbModeFollowsTheU2fAndSmartCardChoices(string device, bool? u2f, bool? smartCard, string line, string expected)
        {
            keys.ProgramOnce("key", "serial 8\n" + device, a =>
            {
                a.u2fEnabled = u2f;
                a.scEnabled = smartCard;
            });
            Assert.Equal(expected, keys.Line("key", line));
        }

        [Theory]
        [InlineData("0", "17")]
        [InlineData("0", "")]
        [InlineData("0", "sixteen")]
        [InlineData("-1", "16")]
        public void APublicIdLengthOutOfRangeOrAStartOrLengthThatIsNoNumberIsRefused(string start, string length)
        {
            using (var form = new ProgrammerForm(new string[0]))
            {
                // Showing the form lets Answer find it in OpenForms.
                form.Show();
                FormDriver.Field<TextBox>(form, "publicIdStart").Text = start;
                FormDriver.Field<TextBox>(form, "PublicIdByteLength").Text = length;
                // Yes answers the start question, and OK answers the error that follows.
                List<string> said = FormDriver.Answer(d => FormDriver.Click(d, "Yes"), d => FormDriver.Click(d, "OK"));
                FormDriver.Field<Button>(form, "operationNext").PerformClick();
                Assert.Equal(new[] { "Ready to start programming?", "Public ID Bytes out of range" }, said);
                // The form stays on the operation step.
                Assert.Same(FormDriver.Field<TabPage>(form, "chooseOperation"), FormDriver.Field<TabControl>(form, "Steps").SelectedTab);
            }
        }

        [Fact]
        public void AKeyPulledRightAfterAWriteEndsTheWaitForItsStatusAsNotReady()
        {
            var port = new KeyPort("YubiKey", (context, state, text) => { }, null, EmulatedKeys.Arguments(k => { }));
            keys.Plug("key", "serial 10\n");
            // The key is opened straight through ykpersDLL, not through a port, so the test
            // controls both the write and the pull.
            SWIGTYPE_p_yubikey_st key = ykpersDLL.yk_open_first_key();
            Assert.Equal(1, ykpersDLL.yk_write_config(key, null, 1, null));
            keys.Pull("key");
            // The second element receives the out result, which reflection copies back into the
            // array after the call.
            object[] call = { key, null };
            // WaitForReady is private; it runs on a background thread, so a wait that never ends
            // cannot hold the test process.
            var wait = new Thread(() => typeof(KeyPort).GetMethod("WaitForReady", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(port, call)) { IsBackground = true };
            wait.Start();
            bool ended = wait.Join(10000);
            // The key is closed before the assertions, so a failing one leaves no handle open.
            ykpersDLL.yk_close_key(key);
            Assert.True(ended);
            Assert.Equal(KeyProgrammer.YKLIB_RC.YKLIB_NOT_READY, call[1]);
        }

        [Fact]
        public void AnExportThatFailsSaysSoAndKeepsTheKeysForTheNextFinish()
        {
            string missing = Path.Combine(TestEnvironment.Root, "missing", "keys.xml"), file = Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N") + ".xml");
            using (var form = new ProgrammerForm(new string[0]))
            {
                form.Show();
                // Answers in turn: Yes to start, a save to a folder that does not exist, OK to the
                // failure, a save to the real file, OK to the completion.
                List<string> said = FormDriver.Answer(d => FormDriver.Click(d, "Yes"), FormDriver.SaveAs(missing), d => FormDriver.Click(d, "OK"), FormDriver.SaveAs(file), d => FormDriver.Click(d, "OK"));
                FormDriver.Field<Button>(form, "operationNext").PerformClick();
                // One key to export, so Finish has data to write.
                form.SaveKey(new DrasaVioKey { PublicId = "0102", PublicIdReadable = "0102" });
                FormDriver.Field<Button>(form, "finish").PerformClick();
                // said holds only message-box texts: the start question and the failure.
                EmulatedKeys.WaitFor(() => said.Count == 2);
                Assert.StartsWith("Export to xml file failed: ", said[1]);
                Assert.Contains(missing, said[1]);
                // The second Finish exports the same key, which the failed export kept.
                FormDriver.Field<Button>(form, "finish").PerformClick();
                EmulatedKeys.WaitFor(() => said.Count == 3);
                Assert.Equal("Export to xml file completed", said[2]);
            }
            // Read after the form is disposed, the file holds exactly the one key.
            Assert.Equal("0102", XDocument.Load(file).Descendants("PublicIdReadable").Single().Value);
        }

        [Fact]
        public void ClearEmptiesBothSlots()
        {
            keys.ProgramOnce("key", "serial 9\n", a => { });
            // Plugged again without lines, the key keeps what the first programming wrote;
            // clearing both slots saves no key.
            var saved = keys.ProgramOnce("key", null, a => a.slot1Operation = a.slot2Operation = KeyOperation.Clear);
            Assert.Empty(saved);
            // Both slot lines are gone and seq is back to 0.
            Assert.Equal(new string[] { null, null, "0" }, new[] { keys.Line("key", "slot1"), keys.Line("key", "slot2"), keys.Line("key", "seq") });
        }
    }

    /// <summary>
    /// A key the form programmed and exported on Finish, imported into the service's store,
    /// validates the OTPs the emulated key types.
    /// </summary>
    [Collection("Service")]
    public sealed class KeyExportTests : IDisposable
    {
        readonly EmulatedKeys keys = new EmulatedKeys();
        readonly ServiceFixture service;

        public KeyExportTests(ServiceFixture service)
        {
            this.service = service;
        }

        public void Dispose()
        {
            keys.Dispose();
        }

        DrasaVioValidationResponse Validate(string otp)
        {
            return service.Send(new DrasaVioMessage { ValidationRequestMessage = new DrasaVioValidationRequest { OtpString = otp } }).ValidationResponseMessage;
        }

        [Fact]
        public void FinishExportsTheKeysAndTheImportedKeyValidatesTheOtpsItTypes()
        {
            string file = Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N") + ".xml");
            using (var form = new ProgrammerForm(new string[0]))
            {
                form.Show();
                // Public IDs start from 5 and are 6 bytes long.
                FormDriver.Field<TextBox>(form, "publicIdStart").Text = "5";
                FormDriver.Field<TextBox>(form, "PublicIdByteLength").Text = "6";
                // Cancel closes the save dialog opened by the first Finish, OK answers the
                // not-yet-saved message that follows, and the second Finish then saves to file.
                List<string> said = FormDriver.Answer(d => FormDriver.Click(d, "Yes"), d => FormDriver.Click(d, "Cancel"), d => FormDriver.Click(d, "OK"), FormDriver.SaveAs(file), d => FormDriver.Click(d, "OK"));
                FormDriver.Field<Button>(form, "operationNext").PerformClick();
                var row = FormDriver.Field<ListView>(form, "portList2").Items[0];
                keys.Plug("key", "serial 1000009\n");
                EmulatedKeys.WaitFor(() => row.SubItems[2].Text == "DONE (remove key)");
                FormDriver.Field<Button>(form, "finish").PerformClick();
                FormDriver.Field<Button>(form, "finish").PerformClick();
                EmulatedKeys.WaitFor(() => said.Count == 3);
                Assert.Equal(new[] { "Ready to start programming?", "You have not yet saved the key data. Click \"Finish\" again to do that", "Export to xml file completed" }, said);
                // After one key, the start has moved on by one.
                Assert.Equal("6", FormDriver.Field<TextBox>(form, "publicIdStart").Text);
            }
            var import = new XmlImportOperation(file, service.Store);
            import.RunOperation();
            // An empty detail list means the import reported nothing for the file.
            Assert.Empty(import.Summary.Details);
            XElement exported = XDocument.Load(file).Descendants("DrasaVioKey").Single();
            // The start value 5, written low byte first in 6 bytes.
            Assert.Equal("050000000000", exported.Element("PublicIdReadable").Value);
            // 40 hex characters are the 20-byte challenge secret.
            Assert.Equal(40, exported.Element("ChallengeSecret").Value.Length);
            string publicId = exported.Element("PublicId").Value;
            DrasaVioKey key = service.Store.RetrieveDrasaVioKey(publicId, DrasaVioKey.Fields.All);
            // The imported key has no owner; a user name made from the ID's first 8 characters and
            // the local domain are written, and only those two fields.
            key.Username = "programmed" + publicId.Substring(0, 8);
            key.Domain = DomainConfigUtil.GetDomainInfo().DomainNameFlat;
            service.Store.StoreDrasaVioKey(publicId, key, DrasaVioKey.Fields.Username | DrasaVioKey.Fields.Domain);

            // Two OTPs from the still-plugged key; each ends with the tab from the post-OTP
            // action, which is trimmed before validating.
            string[] typed = { EmulatedYubiKey.Touch(1), EmulatedYubiKey.Touch(1) };
            Assert.All(typed, otp => Assert.EndsWith("\t", otp));
            DrasaVioValidationResponse accepted = Validate(typed[0].TrimEnd('\t'));
            Assert.Equal(new object[] { DrasaVioValidationStatus.Success, key.Username }, new object[] { accepted.Status, accepted.Username });
            // The first OTP again is a replay, and the second OTP passes.
            Assert.Equal(DrasaVioValidationStatus.Replay, Validate(typed[0].TrimEnd('\t')).Status);
            Assert.Equal(DrasaVioValidationStatus.Success, Validate(typed[1].TrimEnd('\t')).Status);
        }
    }
}
