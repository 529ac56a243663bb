using System;
using System.Collections.Generic;
using System.ComponentModel;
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
            Environment.SetEnvironmentVariable("YKPERS_KEY_FILE", Path.Combine(folder, "plugged"));
            // Without a sound card Mono's beep for each finished key holds a pool thread; the
            // ports' workers must not wait for new ones.
            ThreadPool.SetMinThreads(32, 32);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("YKPERS_KEY_FILE", null);
        }

        public void Plug(string key, string lines = null)
        {
            if (lines != null)
                File.WriteAllText(Path.Combine(folder, key), lines);
            File.Move(Path.Combine(folder, key), Path.Combine(folder, "plugged"));
        }

        public void Pull(string key)
        {
            File.Move(Path.Combine(folder, "plugged"), Path.Combine(folder, key));
        }

        /// <summary>A line of the key's file, e.g. "slot1" or "mode".</summary>
        public string Line(string key, string name)
        {
            return File.ReadAllLines(Path.Combine(folder, key)).Select(l => l.Split(' ')).Where(p => p[0] == name).Select(p => p[1]).SingleOrDefault();
        }

        /// <summary>
        /// Waits pumping messages: a port started on a thread with a form reports through that
        /// thread's message queue, as on the form's thread.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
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
            ulong next = 5;
            return new KeyPort.Arguments
            {
                sk = save, slot1Operation = KeyOperation.DrasaVioOtp, slot2Operation = KeyOperation.DrasaVioCR,
                publicIdBytes = 16, randomPublicId = true, getID = () => next++, sem = new Semaphore(0, 1), totalPorts = 1,
                accessCodeOld = Hex.Decode(""), accessCodeNew = Hex.Decode(""), postOTPAction = ykpersDLL.TKTFLAG_APPEND_TAB2
            };
        }

        /// <summary>The keys the form has saved for its export.</summary>
        public static List<DrasaVioKey> Saved(ProgrammerForm form)
        {
            return (List<DrasaVioKey>)typeof(ProgrammerForm).GetField("dataItems", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>Programs the key named once with the arguments, pulls it, and returns what was saved.</summary>
        public List<DrasaVioKey> ProgramOnce(string key, string lines, Action<KeyPort.Arguments> choose)
        {
            var saved = new List<DrasaVioKey>();
            var args = Arguments(saved.Add);
            choose(args);
            string message = null;
            var port = new KeyPort("YubiKey", (context, state, text) => message = text, null, args);
            port.Program();
            Plug(key, lines);
            WaitFor(() => !string.IsNullOrEmpty(message));
            port.Stop();
            Assert.Equal("DONE (remove key)", message);
            Pull(key);
            return saved;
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

        [Theory]
        [InlineData(new string[0], null)]
        [InlineData(new[] { "-x" }, "Invalid argument format: -x")]
        [InlineData(new[] { "/mode:a", "/MODE:b" }, "Item has already been added")]
        public void TheProgramStartsWithNoArgumentsAndRefusesMalformedOrRepeatedOnes(string[] commandLine, string error)
        {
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
                var changed = (KeyPort.StateChanged)Delegate.CreateDelegate(typeof(KeyPort.StateChanged), form, "OnChanged");
                var args = EmulatedKeys.Arguments(form.SaveKey);
                args.accessCodeNew = Hex.Decode("010203040506");
                var port = new KeyPort("YubiKey", changed, row, args);
                port.Program();
                keys.Plug("a", "serial 1000001\n");
                EmulatedKeys.WaitFor(() => row.SubItems[2].Text == "DONE (remove key)");
                Assert.Equal(new object[] { "Programmed", 2 }, new object[] { row.Text, row.ImageIndex });
                keys.Pull("a");
                EmulatedKeys.WaitFor(() => row.Text == "No key");
                keys.Plug("b", "serial 1000002\nfirmware 4.3.7\n");
                EmulatedKeys.WaitFor(() => row.SubItems[2].Text == "DONE (remove key)");
                keys.Pull("b");
                EmulatedKeys.WaitFor(() => row.Text == "No key");
                keys.Plug("a");
                EmulatedKeys.WaitFor(() => row.Text == "Error");
                Assert.Equal(new object[] { "Error result: write error", 3 }, new object[] { row.SubItems[2].Text, row.ImageIndex });
                port.Stop();
                keys.Pull("a");
                Assert.Equal(new int?[] { 1000001, 1000002 }, EmulatedKeys.Saved(form).Select(k => k.SerialNumber));
                Assert.EndsWith("010203040506", keys.Line("a", "slot1").Substring(0, 88));
            }
        }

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
            byte[] slot1 = Hex.Decode(keys.Line("key", "slot1")), slot2 = Hex.Decode(keys.Line("key", "slot2"));
            byte[] publicId = slot1.Take((int)length).ToArray();
            if (!random)
                Assert.Equal(new byte[] { 2, 1 }, publicId);
            Assert.Equal(new byte[] { (byte)length, 0x05, (byte)afterOtp, (byte)pacing }, slot1.Skip(44).Take(4));
            Assert.Equal(new byte[] { 0x05, 0x40, 0x26 }, slot2.Skip(45).Take(3));

            DrasaVioKey key = saved.Single();
            byte[] padded = ByteUtil.CloneAndResize(publicId, 16);
            Assert.Equal(Hex.Encode(publicId), key.PublicIdReadable);
            Assert.Equal(CryptoUtil.GetPublicIDHash(padded), key.PublicId);
            Assert.Equal(Hex.Encode(slot1.Skip(16).Take(6).ToArray()), key.SecretId);
            Assert.Equal(Hex.Encode(slot2.Skip(22).Take(16).Concat(slot2.Skip(16).Take(4)).ToArray()), key.ChallengeSecret);
            AesKey aesKey = CryptoUtil.UnwrapAes128KeyWithAes128(Hex.Decode(key.AesKey), 16, new AesKey(padded));
            aesKey.Unprotect();
            Assert.Equal(slot1.Skip(22).Take(16), aesKey.KeyBytes);
        }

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

        [Fact]
        public void ClearEmptiesBothSlots()
        {
            keys.ProgramOnce("key", "serial 9\n", a => { });
            var saved = keys.ProgramOnce("key", null, a => a.slot1Operation = a.slot2Operation = KeyOperation.Clear);
            Assert.Empty(saved);
            Assert.Equal(new string[] { null, null, "0" }, new[] { keys.Line("key", "slot1"), keys.Line("key", "slot2"), keys.Line("key", "seq") });
        }
    }

    /// <summary>
    /// A key the form saved, exported by the form's own worker and imported into the service's
    /// store, validates the OTPs the emulated key types.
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
        public void AnExportedKeyImportedIntoTheStoreValidatesTheOtpsItTypes()
        {
            string file = Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N") + ".xml");
            using (var form = new ProgrammerForm(new string[0]))
            {
                keys.ProgramOnce("key", "serial 1000009\n", a => a.sk = form.SaveKey);
                typeof(ProgrammerForm).GetMethod("importExportWorker_DoWork", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { null, new DoWorkEventArgs(new XmlExportOperation(file, EmulatedKeys.Saved(form))) });
            }
            var import = new XmlImportOperation(file, service.Store);
            import.RunOperation();
            Assert.Empty(import.Summary.Details);
            string publicId = XDocument.Load(file).Descendants("PublicId").Single().Value;
            DrasaVioKey key = service.Store.RetrieveDrasaVioKey(publicId, DrasaVioKey.Fields.All);
            Assert.Equal(1000009, key.SerialNumber);
            key.Username = "programmed" + publicId.Substring(0, 8);
            key.Domain = DomainConfigUtil.GetDomainInfo().DomainNameFlat;
            service.Store.StoreDrasaVioKey(publicId, key, DrasaVioKey.Fields.Username | DrasaVioKey.Fields.Domain);

            keys.Plug("key");
            string[] typed = { EmulatedYubiKey.Touch(1), EmulatedYubiKey.Touch(1) };
            Assert.All(typed, otp => Assert.EndsWith("\t", otp));
            DrasaVioValidationResponse accepted = Validate(typed[0].TrimEnd('\t'));
            Assert.Equal(new object[] { DrasaVioValidationStatus.Success, key.Username }, new object[] { accepted.Status, accepted.Username });
            Assert.Equal(DrasaVioValidationStatus.Replay, Validate(typed[0].TrimEnd('\t')).Status);
            Assert.Equal(DrasaVioValidationStatus.Success, Validate(typed[1].TrimEnd('\t')).Status);
        }
    }
}
