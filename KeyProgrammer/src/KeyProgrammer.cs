/*
 * Runs a two-tab Windows Forms wizard that collects slot, pacing, public ID, access code, U2F and
 * smart card choices, then programs keys and exports the saved key records to XML. Selecting the
 * programming tab calls StartKeyProgram, which builds the port row, reads the options into a
 * KeyPort.Arguments and starts one KeyPort per row; selecting any other tab calls StopKeyProgram,
 * which stops the ports and offers the export. Each KeyPort receives OnChanged with its row as
 * context, plus SaveKey and GetNextPublicID as callbacks. Those two callbacks and StartKeyProgram
 * share the form-wide lock that guards internalIDCounter and dataItems. The export runs on a
 * BackgroundWorker, and the list is emptied only after the export succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.Serialization;

namespace KeyProgrammer
{
    public class KeyProgrammer : Form
    {
        /// <summary>
        /// Key records saved during runs; SaveKey appends under the form lock and only a successful
        /// export clears it.
        /// </summary>
        private List<DrasaVioKey> dataItems = new List<DrasaVioKey>();
        /// <summary>
        /// Last tab whose selection was not cancelled; set in the constructor and by
        /// Steps_Selecting.
        /// </summary>
        private TabPage previous;
        private Arguments arguments;
        /// <summary>
        /// Next sequential public ID, set from publicIdStart on each start and on each edit of that
        /// box, and advanced by GetNextPublicID.
        /// </summary>
        private ulong internalIDCounter;
        /// <summary>
        /// Shared by all KeyPort instances of one run and replaced on each start.
        /// </summary>
        private Semaphore sem;

        public KeyProgrammer(string[] args)
        {
            // Library init here is paired with yk_release in Dispose.
            ykpersDLL.yk_init();
            arguments = new Arguments(args);
            InitializeComponent();
            Steps.Selecting += Steps_Selecting;
            previous = chooseOperation;
            // The generator is created only to show its type name in WhichRNG.
            var rng = new RNGCryptoServiceProvider();
            WhichRNG.Text = "Using RNG: " + rng.GetType().ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // Called on every Dispose, including finalizer-driven disposal where disposing is
            // false.
            ykpersDLL.yk_release();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Entering the programming tab starts a run; cancelling the selection keeps the current
        /// tab when the start is declined or fails. Leaving to any other tab stops all ports and
        /// may start the export.
        /// </summary>
        private void Steps_Selecting(object sender, TabControlCancelEventArgs e)
        {
            if (e.TabPage == programKeys)
            {
                // StartKeyProgram returns false when the user answers No or validation fails,
                // which cancels the switch and leaves the options tab showing.
                e.Cancel = !StartKeyProgram();
            }
            else
            {
                // This also runs when no run was started; rows without a KeyPort in Tag are only
                // marked Stopped, and an empty list skips the loop.
                StopKeyProgram();
            }
            if (!e.Cancel)
            {
                previous = e.TabPage;
            }
        }

        /// <summary>
        /// The context is the ListViewItem handed to KeyPort. SubItems[2] is the Key Status column,
        /// and each ImageIndex follows the order of imageList1 entries 0 to 3.
        /// </summary>
        private void OnChanged(object context, KeyPort.StateAndStatus state, string message)
        {
            var li = context as ListViewItem;
            li.SubItems[2].Text = message;
            // States not listed here keep the row's previous icon and text, and only the message
            // changes.
            switch (state.state)
            {
                case KeyPort.States.NO_KEY:
                    li.ImageIndex = 0;
                    li.Text = "No key";
                    break;
                case KeyPort.States.KEY_UNPROGRAMMED:
                    li.ImageIndex = 1;
                    li.Text = "Unprogrammed";
                    break;
                case KeyPort.States.KEY_PROGRAMMED:
                    li.ImageIndex = 2;
                    li.Text = "Programmed";
                    break;
                case KeyPort.States.ERROR:
                    li.ImageIndex = 3;
                    li.Text = "Error";
                    break;
            }
        }

        /// <summary>
        /// Hands out the current value and then increments it. For example, a start of 5 gives IDs
        /// 5, 6, 7 and leaves the counter at 8. It locks on the form, the same lock SaveKey uses.
        /// </summary>
        private ulong GetNextPublicID()
        {
            lock (this)
            {
                return (internalIDCounter++);
            }
        }
        /// <summary>
        /// Returns true only after every row got a started KeyPort; returns false with no port
        /// started when the user declines, the public ID fields fail to parse or range-check, or
        /// the list is empty.
        /// </summary>
        private bool StartKeyProgram()
        {
            lock (this)
            {
                // Builds one row with text, index, message and port name. The KeyPort below reads
                // SubItems[3] ("YubiKey") as the port name, so the order of these adds matters.
                portList2.BeginUpdate();
                portList2.Items.Clear();
                ListViewItem li = new ListViewItem();
                li.Text = "";
                li.ImageIndex = 1;
                li.SubItems.Add(1.ToString());
                li.SubItems.Add("Plug in a key...");
                li.SubItems.Add("YubiKey");
                portList2.Items.Add(li);
                portList2.EndUpdate();
                // DoEvents paints the new row before the modal confirmation box appears.
                Application.DoEvents();
            }
            // Answering No returns before any setting is read, so nothing is validated or started.
            if (DialogResult.No == MessageBox.Show("Ready to start programming?",
                "WARNING", MessageBoxButtons.YesNo))
            {
                return false;
            }
            if (portList2.Items.Count > 0)
            {
                var slot1Operation = KeyOperation.Nothing;
                var slot2Operation = KeyOperation.Nothing;

                finish.Enabled = true;

                // These buttons share a group, so at most one is checked and the order of the
                // tests does not matter. If none is checked, the slot stays Nothing.
                if (slot1DrasaVioOtp.Checked) slot1Operation = KeyOperation.DrasaVioOtp;
                if (slot1Clear.Checked) slot1Operation = KeyOperation.Clear;
                if (slot1Nothing.Checked) slot1Operation = KeyOperation.Nothing;

                if (slot2DrasaVioCR.Checked) slot2Operation = KeyOperation.DrasaVioCR;
                if (slot2DrasaVioOtp.Checked) slot2Operation = KeyOperation.DrasaVioOtp;
                if (slot2Clear.Checked) slot2Operation = KeyOperation.Clear;
                if (slot2Nothing.Checked) slot2Operation = KeyOperation.Nothing;

                // This parse runs before the byte-length range check and resets the sequential
                // counter on every start. Text that does not parse as a number (empty or negative
                // included) in either box shows the range error box too.
                bool startParsed = ulong.TryParse(publicIdStart.Text, out internalIDCounter);
                uint publicIdBytes;
                // 2 to 16 bytes, matching the range shown in the label text.
                if (!startParsed || !uint.TryParse(PublicIdByteLength.Text, out publicIdBytes) || (publicIdBytes < 2) || (publicIdBytes > 16))
                {
                    MessageBox.Show("Public ID Bytes out of range", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // The semaphore starts with no free slots and can hold at most one release per
                // listed port, so it can never count past the number of KeyPort instances that
                // share it. The previous run's, whose ports were stopped, is disposed first.
                if (sem != null) sem.Dispose();
                sem = new Semaphore(0, portList2.Items.Count);

                for (var i = 0; i < portList2.Items.Count; i++)
                {
                    // A fresh Arguments object is built per row from the same form values, so
                    // every port programs keys the same way.
                    var args = new KeyPort.Arguments
                    {
                        sk = SaveKey,
                        slot1Operation = slot1Operation,
                        otpConfigFlags = 0,
                        postOTPAction = 0
                    };

                    // pacing options
                    if (pacing10ms.Checked) args.otpConfigFlags |= ykpersDLL.CFGFLAG_PACING_10MS;
                    if (pacing20ms.Checked) args.otpConfigFlags |=ykpersDLL.CFGFLAG_PACING_20MS;

                    // Append TAB after output
                    if (postOTPTab.Checked) args.postOTPAction |= ykpersDLL.TKTFLAG_APPEND_TAB2;

                    // Append CR after output
                    if (postOTPEnter.Checked) args.postOTPAction |= ykpersDLL.TKTFLAG_APPEND_CR;

                    args.slot2Operation = slot2Operation;
                    args.publicIdBytes = publicIdBytes;
                    args.randomPublicId = publicIdGenRandom.Checked;
                    // Passing the method rather than a number lets each port draw a new sequential
                    // ID per key under the form lock.
                    args.getID = GetNextPublicID;
                    args.sem = sem;
                    // Each port gets the same row count that also sized the semaphore.
                    args.totalPorts = portList2.Items.Count;
                    // The mask inserts spaces between byte pairs, and they are stripped before hex
                    // decoding. A full mask yields six bytes.
                    args.accessCodeOld = Melvator.YubiAuth.Hex.Decode(Regex.Replace(accessCodeOld.Text, " ", ""));
                    args.accessCodeNew = Melvator.YubiAuth.Hex.Decode(Regex.Replace(accessCodeNew.Text, " ", ""));
                    // When "No change" is selected, scEnabled is left at its default. The same
                    // applies to u2fEnabled below.
                    if (!scNC.Checked) args.scEnabled = scOn.Checked;
                    if (!u2fNC.Checked) args.u2fEnabled = u2fOn.Checked;

                    // The row supplies the port name and is also the context that OnChanged casts
                    // back to a ListViewItem.
                    var port = new KeyPort(portList2.Items[i].SubItems[3].Text, OnChanged, portList2.Items[i], args);
                    // Storing the port in Tag is how StopKeyProgram finds it later.
                    portList2.Items[i].Tag = port;
                    port.Program();
                }
            }
            else
            {
                MessageBox.Show("Please choose some ports first");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops every tagged port, marks each row Stopped, saves the counter in sequential mode
        /// and, if any keys were saved, asks for an export file.
        /// </summary>
        private void StopKeyProgram()
        {
            // Finish is enabled again only by a start, a cancelled export dialog or a failed
            // export.
            finish.Enabled = false;

            for (var i = 0; i < portList2.Items.Count; i++)
            {
                var port = portList2.Items[i].Tag as KeyPort;
                if (port != null)
                {
                    port.Stop();
                }
                portList2.Items[i].SubItems[2].Text = "Stopped";
            }
            //save the starting point for the next programming run, since we won't know until we are done programming anyway
            if (publicIdGenCount.Checked) publicIdStart.Text = internalIDCounter.ToString();

            // Export is offered only when at least one key was saved. If the dialog is cancelled,
            // the data is kept and Finish is enabled again so the export can be retried.
            if (dataItems.Count > 0)
            {
                if (exportFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // The export receives the chosen file name and the dataItems list itself.
                    var export = new XmlExportOperation(exportFileDialog.FileName, dataItems);
                    var bw = new BackgroundWorker();
                    bw.DoWork += importExportWorker_DoWork;
                    bw.RunWorkerCompleted += importExportWorker_RunWorkerCompleted;
                    // The operation object is the worker argument that DoWork casts back.
                    bw.RunWorkerAsync(export);
                }
                else
                {
                    MessageBox.Show("You have not yet saved the key data. Click \"Finish\" again to do that");
                    finish.Enabled = true;
                }
            }
        }

        private void importExportWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failed export keeps the keys and enables Finish again, as a cancelled one does.
            if (e.Error != null)
            {
                MessageBox.Show("Export to xml file failed: " + e.Error.Message);
                finish.Enabled = true;
                return;
            }
            // Emptying the list after the export finishes keeps the next Finish from writing the
            // same secrets again.
            dataItems.Clear();
            MessageBox.Show("Export to xml file completed");
        }

        private void importExportWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The cast is to the base type, so any ImportExportOperation passed as the argument
            // can run here.
            var operation = (ImportExportOperation)e.Argument;
            e.Result = operation;
            // An exception thrown here is caught by BackgroundWorker and arrives as e.Error in the
            // completion handler.
            operation.RunOperation();
        }

        /// <summary>
        /// Passed to every KeyPort as its save callback, so it can be called once per programmed
        /// key. The lock keeps concurrent adds to the shared list from colliding.
        /// </summary>
        public void SaveKey(DrasaVioKey newKey)
        {
            lock (this)
            {
                dataItems.Add(newKey);
            }
        }

        private void operationNext_Click(object sender, EventArgs e)
        {
            // Moves to the next tab, which raises Steps_Selecting and can start programming.
            Steps.SelectedTab = Steps.TabPages[Steps.SelectedIndex + 1];
        }

        private void portsNext_Click(object sender, EventArgs e)
        {
            // Same forward step as operationNext; reaching the programming tab goes through
            // Steps_Selecting.
            Steps.SelectedTab = Steps.TabPages[Steps.SelectedIndex + 1];
        }

        private void portsPrevious_Click(object sender, EventArgs e)
        {
            // Selecting any tab other than programKeys stops the ports through Steps_Selecting.
            Steps.SelectedTab = Steps.TabPages[Steps.SelectedIndex - 1];
        }

        private void finish_Click(object sender, EventArgs e)
        {
            // _keypressing stays true between KeyDown and KeyUp on the Finish button, so a Click
            // raised by the keyboard during that time is ignored.
            if (!_keypressing) StopKeyProgram(); //hack to guard against enter key double finish press
        }

        /// <summary>
        /// Typing in the start box selects sequential mode. Text that does not parse leaves the
        /// counter unchanged.
        /// </summary>
        private void publicIdStart_TextChanged(object sender, EventArgs e)
        {
            // This also runs when StopKeyProgram writes the counter back, which keeps sequential
            // mode selected.
            publicIdGenCount.Checked = true;
            ulong start;
            if (ulong.TryParse(publicIdStart.Text, out start)) internalIDCounter = start;
        }

        private void maskedTextBox_HexValidate(object sender, KeyEventArgs e)
        {
            // KeyCode carries no Shift state, so upper and lower case A to F both pass.
            Keys[] _goodKeys = { Keys.D0, Keys.D1, Keys.D2, Keys.D3, Keys.D4, Keys.D5, Keys.D6, Keys.D7, Keys.D8, Keys.D9, Keys.NumPad0, Keys.NumPad1, Keys.NumPad2, Keys.NumPad3, Keys.NumPad4, Keys.NumPad5, Keys.NumPad6, Keys.NumPad7, Keys.NumPad8, Keys.NumPad9, Keys.Insert, Keys.Delete, Keys.Back, Keys.Left, Keys.Right, Keys.Home, Keys.End, Keys.A, Keys.B, Keys.C, Keys.D, Keys.E, Keys.F};
            // The mask character "A" accepts any letter or digit. This filter narrows input to hex
            // digits plus editing and navigation keys.
            if (!_goodKeys.Contains(e.KeyCode)) e.SuppressKeyPress = true;
        }

        private void ShowAccessCodes_Click(object sender, EventArgs e)
        {
            // The access-code panel has the same size and nearly the same position as the warning
            // panel, so bringing it forward replaces the warning with the two code fields.
            panelAccessCodes.BringToFront();
            panelAccessCodes.Visible = true;
        }

        private Boolean _keypressing = false;
        private void finish_KeyDown(object sender, KeyEventArgs e)
        {
            _keypressing = true;
        }

        private void finish_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        private void finish_KeyUp(object sender, KeyEventArgs e)
        {
            _keypressing = false;
        }

        private void finish_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
        }

        /// <summary>
        /// Builds and lays out all controls and wires their handlers; the defaults are OTP in slot
        /// 1, challenge-response in slot 2, default pacing, TAB after OTP, random public IDs of 16
        /// bytes, a start value of 0, and no change for U2F and smart card.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(KeyProgrammer));
            Steps = new TabControl();
            chooseOperation = new TabPage();
            scOn = new RadioButton();
            u2fOn = new RadioButton();
            scOff = new RadioButton();
            u2fOff = new RadioButton();
            groupBox5 = new GroupBox();
            postOTPNone = new RadioButton();
            postOTPEnter = new RadioButton();
            postOTPTab = new RadioButton();
            groupBox4 = new GroupBox();
            pacing10ms = new RadioButton();
            pacing20ms = new RadioButton();
            pacingDefault = new RadioButton();
            WhichRNG = new Label();
            yubikeyLockingCodes = new GroupBox();
            panelAccessCodeWarning = new Panel();
            label9 = new Label();
            ShowAccessCodes = new Button();
            panelAccessCodes = new Panel();
            label10 = new Label();
            label6 = new Label();
            accessCodeNew = new MaskedTextBox();
            label7 = new Label();
            accessCodeOld = new MaskedTextBox();
            label8 = new Label();
            groupBox3 = new GroupBox();
            publicIdStart = new TextBox();
            publicIdGenCount = new RadioButton();
            publicIdGenRandom = new RadioButton();
            PublicIdByteLength = new TextBox();
            label5 = new Label();
            operationNext = new Button();
            label3 = new Label();
            groupBox2 = new GroupBox();
            slot2Clear = new RadioButton();
            slot2Nothing = new RadioButton();
            slot2DrasaVioOtp = new RadioButton();
            slot2DrasaVioCR = new RadioButton();
            groupBox1 = new GroupBox();
            slot1Clear = new RadioButton();
            slot1DrasaVioOtp = new RadioButton();
            slot1Nothing = new RadioButton();
            programKeys = new TabPage();
            splitContainer3 = new SplitContainer();
            label4 = new Label();
            splitContainer4 = new SplitContainer();
            portList2 = new ListView();
            columnHeader1 = new ColumnHeader();
            columnHeader2 = new ColumnHeader();
            columnHeader3 = new ColumnHeader();
            imageList1 = new ImageList(components);
            label13 = new Label();
            finish = new Button();
            exportFileDialog = new SaveFileDialog();
            groupBox6 = new GroupBox();
            groupBox7 = new GroupBox();
            u2fNC = new RadioButton();
            scNC = new RadioButton();
            Steps.SuspendLayout();
            chooseOperation.SuspendLayout();
            groupBox5.SuspendLayout();
            groupBox4.SuspendLayout();
            yubikeyLockingCodes.SuspendLayout();
            panelAccessCodeWarning.SuspendLayout();
            panelAccessCodes.SuspendLayout();
            groupBox3.SuspendLayout();
            groupBox2.SuspendLayout();
            groupBox1.SuspendLayout();
            programKeys.SuspendLayout();
            ((ISupportInitialize)splitContainer3).BeginInit();
            splitContainer3.Panel1.SuspendLayout();
            splitContainer3.Panel2.SuspendLayout();
            splitContainer3.SuspendLayout();
            ((ISupportInitialize)splitContainer4).BeginInit();
            splitContainer4.Panel1.SuspendLayout();
            splitContainer4.Panel2.SuspendLayout();
            splitContainer4.SuspendLayout();
            groupBox6.SuspendLayout();
            groupBox7.SuspendLayout();
            SuspendLayout();
            // 
            // Steps
            // 
            Steps.Controls.Add(chooseOperation);
            Steps.Controls.Add(programKeys);
            Steps.Dock = DockStyle.Fill;
            Steps.Location = new Point(0, 0);
            Steps.Name = "Steps";
            Steps.SelectedIndex = 0;
            Steps.Size = new Size(445, 464);
            Steps.TabIndex = 0;
            // 
            // chooseOperation
            // 
            chooseOperation.Controls.Add(groupBox7);
            chooseOperation.Controls.Add(groupBox6);
            chooseOperation.Controls.Add(groupBox5);
            chooseOperation.Controls.Add(groupBox4);
            chooseOperation.Controls.Add(WhichRNG);
            chooseOperation.Controls.Add(yubikeyLockingCodes);
            chooseOperation.Controls.Add(groupBox3);
            chooseOperation.Controls.Add(PublicIdByteLength);
            chooseOperation.Controls.Add(label5);
            chooseOperation.Controls.Add(operationNext);
            chooseOperation.Controls.Add(label3);
            chooseOperation.Controls.Add(groupBox2);
            chooseOperation.Controls.Add(groupBox1);
            chooseOperation.Location = new Point(4, 22);
            chooseOperation.Name = "chooseOperation";
            chooseOperation.Padding = new Padding(3);
            chooseOperation.Size = new Size(437, 438);
            chooseOperation.TabIndex = 2;
            chooseOperation.Text = "Choose Operation";
            chooseOperation.UseVisualStyleBackColor = true;
            // 
            // scOn
            // 
            scOn.AutoSize = true;
            scOn.Location = new Point(135, 15);
            scOn.Name = "scOn";
            scOn.Size = new Size(39, 17);
            scOn.TabIndex = 23;
            scOn.TabStop = true;
            scOn.Text = "On";
            scOn.UseVisualStyleBackColor = true;
            // 
            // u2fOn
            // 
            u2fOn.AutoSize = true;
            u2fOn.Location = new Point(136, 16);
            u2fOn.Name = "u2fOn";
            u2fOn.Size = new Size(39, 17);
            u2fOn.TabIndex = 20;
            u2fOn.TabStop = true;
            u2fOn.Text = "On";
            u2fOn.UseVisualStyleBackColor = true;
            // 
            // scOff
            // 
            scOff.AutoSize = true;
            scOff.Location = new Point(90, 15);
            scOff.Name = "scOff";
            scOff.Size = new Size(39, 17);
            scOff.TabIndex = 22;
            scOff.TabStop = true;
            scOff.Text = "Off";
            scOff.UseVisualStyleBackColor = true;
            // 
            // u2fOff
            // 
            u2fOff.AutoSize = true;
            u2fOff.Location = new Point(91, 16);
            u2fOff.Name = "u2fOff";
            u2fOff.Size = new Size(39, 17);
            u2fOff.TabIndex = 19;
            u2fOff.TabStop = true;
            u2fOff.Text = "Off";
            u2fOff.UseVisualStyleBackColor = true;
            // 
            // groupBox5
            // 
            groupBox5.Controls.Add(postOTPNone);
            groupBox5.Controls.Add(postOTPEnter);
            groupBox5.Controls.Add(postOTPTab);
            groupBox5.Location = new Point(12, 222);
            groupBox5.Name = "groupBox5";
            groupBox5.Size = new Size(189, 40);
            groupBox5.TabIndex = 4;
            groupBox5.TabStop = false;
            groupBox5.Text = "Action after OTP entry:";
            // 
            // postOTPNone
            // 
            postOTPNone.AutoSize = true;
            postOTPNone.Location = new Point(128, 17);
            postOTPNone.Name = "postOTPNone";
            postOTPNone.Size = new Size(56, 17);
            postOTPNone.TabIndex = 9;
            postOTPNone.Text = "NONE";
            postOTPNone.UseVisualStyleBackColor = true;
            // 
            // postOTPEnter
            // 
            postOTPEnter.AutoSize = true;
            postOTPEnter.Location = new Point(60, 17);
            postOTPEnter.Name = "postOTPEnter";
            postOTPEnter.Size = new Size(62, 17);
            postOTPEnter.TabIndex = 8;
            postOTPEnter.Text = "ENTER";
            postOTPEnter.UseVisualStyleBackColor = true;
            // 
            // postOTPTab
            // 
            postOTPTab.AutoSize = true;
            postOTPTab.Checked = true;
            postOTPTab.Location = new Point(8, 17);
            postOTPTab.Name = "postOTPTab";
            postOTPTab.Size = new Size(46, 17);
            postOTPTab.TabIndex = 7;
            postOTPTab.TabStop = true;
            postOTPTab.Text = "TAB";
            postOTPTab.UseVisualStyleBackColor = true;
            // 
            // groupBox4
            // 
            groupBox4.Controls.Add(pacing10ms);
            groupBox4.Controls.Add(pacing20ms);
            groupBox4.Controls.Add(pacingDefault);
            groupBox4.Location = new Point(12, 175);
            groupBox4.Name = "groupBox4";
            groupBox4.Size = new Size(189, 41);
            groupBox4.TabIndex = 3;
            groupBox4.TabStop = false;
            groupBox4.Text = "OTP pacing delay:";
            // 
            // pacing10ms
            // 
            pacing10ms.AutoSize = true;
            pacing10ms.Location = new Point(74, 16);
            pacing10ms.Name = "pacing10ms";
            pacing10ms.Size = new Size(50, 17);
            pacing10ms.TabIndex = 5;
            pacing10ms.Text = "10ms";
            pacing10ms.UseVisualStyleBackColor = true;
            // 
            // pacing20ms
            // 
            pacing20ms.AutoSize = true;
            pacing20ms.Location = new Point(130, 16);
            pacing20ms.Name = "pacing20ms";
            pacing20ms.Size = new Size(50, 17);
            pacing20ms.TabIndex = 6;
            pacing20ms.Text = "20ms";
            pacing20ms.UseVisualStyleBackColor = true;
            // 
            // pacingDefault
            // 
            pacingDefault.AutoSize = true;
            pacingDefault.Checked = true;
            pacingDefault.Location = new Point(9, 16);
            pacingDefault.Name = "pacingDefault";
            pacingDefault.Size = new Size(59, 17);
            pacingDefault.TabIndex = 4;
            pacingDefault.TabStop = true;
            pacingDefault.Text = "Default";
            pacingDefault.UseVisualStyleBackColor = true;
            // 
            // WhichRNG
            // 
            WhichRNG.AutoSize = true;
            WhichRNG.Location = new Point(13, 388);
            WhichRNG.Name = "WhichRNG";
            WhichRNG.Size = new Size(0, 13);
            WhichRNG.TabIndex = 1;
            // 
            // yubikeyLockingCodes
            // 
            yubikeyLockingCodes.Controls.Add(panelAccessCodeWarning);
            yubikeyLockingCodes.Controls.Add(panelAccessCodes);
            yubikeyLockingCodes.Location = new Point(255, 265);
            yubikeyLockingCodes.Name = "yubikeyLockingCodes";
            yubikeyLockingCodes.Size = new Size(164, 109);
            yubikeyLockingCodes.TabIndex = 9;
            yubikeyLockingCodes.TabStop = false;
            yubikeyLockingCodes.Text = "Yubikey Locking Codes";
            // 
            // panelAccessCodeWarning
            // 
            panelAccessCodeWarning.Controls.Add(label9);
            panelAccessCodeWarning.Controls.Add(ShowAccessCodes);
            panelAccessCodeWarning.Location = new Point(-3, 17);
            panelAccessCodeWarning.Name = "panelAccessCodeWarning";
            panelAccessCodeWarning.Size = new Size(169, 90);
            panelAccessCodeWarning.TabIndex = 2;
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new Point(11, 5);
            label9.Name = "label9";
            label9.Size = new Size(152, 52);
            label9.TabIndex = 8;
            label9.Text = "WARNING: \r\nIf you set an access code you \r\nMUST remember it. There is \r\nno recovery/reset ability !!!!!";
            // 
            // ShowAccessCodes
            // 
            ShowAccessCodes.Location = new Point(21, 61);
            ShowAccessCodes.Name = "ShowAccessCodes";
            ShowAccessCodes.Size = new Size(120, 23);
            ShowAccessCodes.TabIndex = 24;
            ShowAccessCodes.Text = "Show Access Codes";
            ShowAccessCodes.UseVisualStyleBackColor = true;
            ShowAccessCodes.Click += ShowAccessCodes_Click;
            // 
            // panelAccessCodes
            // 
            panelAccessCodes.Controls.Add(label10);
            panelAccessCodes.Controls.Add(label6);
            panelAccessCodes.Controls.Add(accessCodeNew);
            panelAccessCodes.Controls.Add(label7);
            panelAccessCodes.Controls.Add(accessCodeOld);
            panelAccessCodes.Controls.Add(label8);
            panelAccessCodes.Location = new Point(-2, 16);
            panelAccessCodes.Name = "panelAccessCodes";
            panelAccessCodes.Size = new Size(169, 90);
            panelAccessCodes.TabIndex = 5;
            panelAccessCodes.Visible = false;
            // 
            // label10
            // 
            label10.AutoSize = true;
            label10.Location = new Point(115, 66);
            label10.Name = "label10";
            label10.Size = new Size(30, 13);
            label10.TabIndex = 10;
            label10.Text = "(hex)";
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Location = new Point(115, 22);
            label6.Name = "label6";
            label6.Size = new Size(30, 13);
            label6.TabIndex = 10;
            label6.Text = "(hex)";
            // 
            // accessCodeNew
            // 
            accessCodeNew.Location = new Point(12, 62);
            accessCodeNew.Mask = "AA AA AA AA AA AA";
            accessCodeNew.Name = "accessCodeNew";
            accessCodeNew.Size = new Size(100, 20);
            accessCodeNew.TabIndex = 1;
            accessCodeNew.KeyDown += maskedTextBox_HexValidate;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new Point(9, 3);
            label7.Name = "label7";
            label7.Size = new Size(113, 13);
            label7.TabIndex = 1;
            label7.Text = "Enter old code (if any):";
            // 
            // accessCodeOld
            // 
            accessCodeOld.Location = new Point(12, 19);
            accessCodeOld.Mask = "AA AA AA AA AA AA";
            accessCodeOld.Name = "accessCodeOld";
            accessCodeOld.Size = new Size(100, 20);
            accessCodeOld.TabIndex = 0;
            accessCodeOld.KeyDown += maskedTextBox_HexValidate;
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new Point(9, 46);
            label8.Name = "label8";
            label8.Size = new Size(96, 13);
            label8.TabIndex = 1;
            label8.Text = "New code to write:";
            // 
            // groupBox3
            // 
            groupBox3.Controls.Add(publicIdStart);
            groupBox3.Controls.Add(publicIdGenCount);
            groupBox3.Controls.Add(publicIdGenRandom);
            groupBox3.Location = new Point(12, 306);
            groupBox3.Name = "groupBox3";
            groupBox3.Size = new Size(237, 68);
            groupBox3.TabIndex = 6;
            groupBox3.TabStop = false;
            groupBox3.Text = "Public ID method:";
            // 
            // publicIdStart
            // 
            publicIdStart.Location = new Point(137, 38);
            publicIdStart.Name = "publicIdStart";
            publicIdStart.Size = new Size(94, 20);
            publicIdStart.TabIndex = 13;
            publicIdStart.Text = "0";
            publicIdStart.TextChanged += publicIdStart_TextChanged;
            // 
            // publicIdGenCount
            // 
            publicIdGenCount.AutoSize = true;
            publicIdGenCount.Location = new Point(8, 39);
            publicIdGenCount.Name = "publicIdGenCount";
            publicIdGenCount.Size = new Size(127, 17);
            publicIdGenCount.TabIndex = 12;
            publicIdGenCount.Text = "Sequential starting at:";
            publicIdGenCount.UseVisualStyleBackColor = true;
            // 
            // publicIdGenRandom
            // 
            publicIdGenRandom.AutoSize = true;
            publicIdGenRandom.Checked = true;
            publicIdGenRandom.Location = new Point(8, 16);
            publicIdGenRandom.Name = "publicIdGenRandom";
            publicIdGenRandom.Size = new Size(188, 17);
            publicIdGenRandom.TabIndex = 11;
            publicIdGenRandom.TabStop = true;
            publicIdGenRandom.Text = "Random (good if you use long IDs)";
            publicIdGenRandom.UseVisualStyleBackColor = true;
            // 
            // PublicIdByteLength
            // 
            PublicIdByteLength.Location = new Point(182, 274);
            PublicIdByteLength.Name = "PublicIdByteLength";
            PublicIdByteLength.Size = new Size(46, 20);
            PublicIdByteLength.TabIndex = 10;
            PublicIdByteLength.Text = "16";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(13, 277);
            label5.Name = "label5";
            label5.Size = new Size(163, 13);
            label5.TabIndex = 1;
            label5.Text = "OTP Public ID byte length (2-16):";
            // 
            // operationNext
            // 
            operationNext.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            operationNext.Location = new Point(296, 407);
            operationNext.Name = "operationNext";
            operationNext.Size = new Size(133, 23);
            operationNext.TabIndex = 25;
            operationNext.Text = "  &Start Programming >";
            operationNext.UseVisualStyleBackColor = true;
            operationNext.Click += operationNext_Click;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(13, 14);
            label3.Name = "label3";
            label3.Size = new Size(304, 13);
            label3.TabIndex = 2;
            label3.Text = "Select what kind of program you wish to write to your Yubikeys:";
            // 
            // groupBox2
            // 
            groupBox2.Controls.Add(slot2Clear);
            groupBox2.Controls.Add(slot2Nothing);
            groupBox2.Controls.Add(slot2DrasaVioOtp);
            groupBox2.Controls.Add(slot2DrasaVioCR);
            groupBox2.Location = new Point(230, 39);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new Size(189, 130);
            groupBox2.TabIndex = 2;
            groupBox2.TabStop = false;
            groupBox2.Text = "Key slot #2:";
            // 
            // slot2Clear
            // 
            slot2Clear.AutoSize = true;
            slot2Clear.Location = new Point(6, 102);
            slot2Clear.Name = "slot2Clear";
            slot2Clear.Size = new Size(131, 17);
            slot2Clear.TabIndex = 17;
            slot2Clear.Text = "Clear (delete contents)";
            slot2Clear.UseVisualStyleBackColor = true;
            // 
            // slot2Nothing
            // 
            slot2Nothing.AutoSize = true;
            slot2Nothing.Location = new Point(6, 34);
            slot2Nothing.Name = "slot2Nothing";
            slot2Nothing.Size = new Size(139, 17);
            slot2Nothing.TabIndex = 14;
            slot2Nothing.Text = "D&o Nothing (no change)";
            slot2Nothing.UseVisualStyleBackColor = true;
            // 
            // slot2DrasaVioOtp
            // 
            slot2DrasaVioOtp.AutoSize = true;
            slot2DrasaVioOtp.Location = new Point(6, 80);
            slot2DrasaVioOtp.Name = "slot2DrasaVioOtp";
            slot2DrasaVioOtp.Size = new Size(89, 17);
            slot2DrasaVioOtp.TabIndex = 16;
            slot2DrasaVioOtp.Text = "DrasaVio OTP";
            slot2DrasaVioOtp.UseVisualStyleBackColor = true;
            // 
            // slot2DrasaVioCR
            // 
            slot2DrasaVioCR.AutoSize = true;
            slot2DrasaVioCR.Checked = true;
            slot2DrasaVioCR.Location = new Point(6, 57);
            slot2DrasaVioCR.Name = "slot2DrasaVioCR";
            slot2DrasaVioCR.Size = new Size(167, 17);
            slot2DrasaVioCR.TabIndex = 15;
            slot2DrasaVioCR.TabStop = true;
            slot2DrasaVioCR.Text = "DrasaVio Challenge/Response";
            slot2DrasaVioCR.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(slot1Clear);
            groupBox1.Controls.Add(slot1DrasaVioOtp);
            groupBox1.Controls.Add(slot1Nothing);
            groupBox1.Location = new Point(12, 39);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(189, 130);
            groupBox1.TabIndex = 1;
            groupBox1.TabStop = false;
            groupBox1.Text = "Key slot #1:";
            // 
            // slot1Clear
            // 
            slot1Clear.AutoSize = true;
            slot1Clear.Location = new Point(8, 80);
            slot1Clear.Name = "slot1Clear";
            slot1Clear.Size = new Size(131, 17);
            slot1Clear.TabIndex = 3;
            slot1Clear.Text = "Clear (delete contents)";
            slot1Clear.UseVisualStyleBackColor = true;
            // 
            // slot1DrasaVioOtp
            // 
            slot1DrasaVioOtp.AutoSize = true;
            slot1DrasaVioOtp.Checked = true;
            slot1DrasaVioOtp.Location = new Point(8, 57);
            slot1DrasaVioOtp.Name = "slot1DrasaVioOtp";
            slot1DrasaVioOtp.Size = new Size(89, 17);
            slot1DrasaVioOtp.TabIndex = 1;
            slot1DrasaVioOtp.TabStop = true;
            slot1DrasaVioOtp.Text = "DrasaVio OTP";
            slot1DrasaVioOtp.UseVisualStyleBackColor = true;
            // 
            // slot1Nothing
            // 
            slot1Nothing.AutoSize = true;
            slot1Nothing.Location = new Point(8, 34);
            slot1Nothing.Name = "slot1Nothing";
            slot1Nothing.Size = new Size(139, 17);
            slot1Nothing.TabIndex = 0;
            slot1Nothing.Text = "&Do Nothing (no change)";
            slot1Nothing.UseVisualStyleBackColor = true;
            // 
            // programKeys
            // 
            programKeys.Controls.Add(splitContainer3);
            programKeys.Location = new Point(4, 22);
            programKeys.Name = "programKeys";
            programKeys.Padding = new Padding(3);
            programKeys.Size = new Size(437, 438);
            programKeys.TabIndex = 3;
            programKeys.Text = "Program Keys";
            programKeys.UseVisualStyleBackColor = true;
            // 
            // splitContainer3
            // 
            splitContainer3.Dock = DockStyle.Fill;
            splitContainer3.FixedPanel = FixedPanel.Panel1;
            splitContainer3.Location = new Point(3, 3);
            splitContainer3.Margin = new Padding(0);
            splitContainer3.Name = "splitContainer3";
            splitContainer3.Orientation = Orientation.Horizontal;
            splitContainer3.Panel1.Controls.Add(label4);
            splitContainer3.Panel1.RightToLeft = RightToLeft.No;
            splitContainer3.Panel2.Controls.Add(splitContainer4);
            splitContainer3.Panel2.RightToLeft = RightToLeft.No;
            splitContainer3.Size = new Size(431, 432);
            splitContainer3.SplitterDistance = 38;
            splitContainer3.TabIndex = 0;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(10, 11);
            label4.Name = "label4";
            label4.Size = new Size(404, 13);
            label4.TabIndex = 1;
            label4.Text = "Plug in keys and they will be programmed (note Windows is slow at USB recognition)";
            // 
            // splitContainer4
            // 
            splitContainer4.Dock = DockStyle.Fill;
            splitContainer4.FixedPanel = FixedPanel.Panel2;
            splitContainer4.Location = new Point(0, 0);
            splitContainer4.Margin = new Padding(0);
            splitContainer4.Name = "splitContainer4";
            splitContainer4.Orientation = Orientation.Horizontal;
            splitContainer4.Panel1.Controls.Add(portList2);
            splitContainer4.Panel2.Controls.Add(label13);
            splitContainer4.Panel2.Controls.Add(finish);
            splitContainer4.Size = new Size(431, 390);
            splitContainer4.SplitterDistance = 260;
            splitContainer4.TabIndex = 1;
            // 
            // portList2
            // 
            portList2.Columns.AddRange(new ColumnHeader[] { columnHeader1, columnHeader2, columnHeader3 });
            portList2.Dock = DockStyle.Fill;
            portList2.LargeImageList = imageList1;
            portList2.Location = new Point(0, 0);
            portList2.Name = "portList2";
            portList2.Size = new Size(431, 260);
            portList2.SmallImageList = imageList1;
            portList2.StateImageList = imageList1;
            portList2.TabIndex = 0;
            portList2.UseCompatibleStateImageBehavior = false;
            portList2.View = View.Details;
            // 
            // columnHeader1
            // 
            columnHeader1.Text = "Status";
            columnHeader1.Width = 150;
            // 
            // columnHeader2
            // 
            columnHeader2.Text = "Index";
            columnHeader2.Width = 44;
            // 
            // columnHeader3
            // 
            columnHeader3.Text = "Key Status";
            columnHeader3.Width = 220;
            // 
            // imageList1
            // 
            imageList1.ImageStream = (ImageListStreamer)resources.GetObject("imageList1.ImageStream");
            imageList1.TransparentColor = Color.Transparent;
            imageList1.Images.SetKeyName(0, "dagobert83_USB.png");
            imageList1.Images.SetKeyName(1, "black-yubikey.ico");
            imageList1.Images.SetKeyName(2, "jean_victor_balin_check.png");
            imageList1.Images.SetKeyName(3, "jetxee_check_sign_and_cross_sign_1.png");
            // 
            // label13
            // 
            label13.AutoSize = true;
            label13.Location = new Point(88, 9);
            label13.Name = "label13";
            label13.Size = new Size(257, 91);
            label13.TabIndex = 1;
            label13.Text = resources.GetString("label13.Text");
            // 
            // finish
            // 
            finish.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            finish.Enabled = false;
            finish.Location = new Point(351, 94);
            finish.Name = "finish";
            finish.Size = new Size(75, 23);
            finish.TabIndex = 0;
            finish.TabStop = false;
            finish.Text = "Finish";
            finish.UseVisualStyleBackColor = true;
            finish.Click += finish_Click;
            finish.KeyDown += finish_KeyDown;
            finish.KeyPress += finish_KeyPress;
            finish.KeyUp += finish_KeyUp;
            finish.PreviewKeyDown += finish_PreviewKeyDown;
            // 
            // exportFileDialog
            // 
            exportFileDialog.DefaultExt = "xml";
            exportFileDialog.FileName = "YUBIKEY SECRETS.xml";
            exportFileDialog.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
            exportFileDialog.Title = "Export DrasaVio Keys";
            // 
            // groupBox6
            // 
            groupBox6.Controls.Add(u2fNC);
            groupBox6.Controls.Add(u2fOff);
            groupBox6.Controls.Add(u2fOn);
            groupBox6.Location = new Point(229, 175);
            groupBox6.Name = "groupBox6";
            groupBox6.Size = new Size(190, 41);
            groupBox6.TabIndex = 12;
            groupBox6.TabStop = false;
            groupBox6.Text = "U2F Support:";
            // 
            // groupBox7
            // 
            groupBox7.Controls.Add(scNC);
            groupBox7.Controls.Add(scOff);
            groupBox7.Controls.Add(scOn);
            groupBox7.Location = new Point(229, 224);
            groupBox7.Name = "groupBox7";
            groupBox7.Size = new Size(190, 38);
            groupBox7.TabIndex = 13;
            groupBox7.TabStop = false;
            groupBox7.Text = "Smart card support:";
            // 
            // u2fNC
            // 
            u2fNC.AutoSize = true;
            u2fNC.Checked = true;
            u2fNC.Location = new Point(7, 16);
            u2fNC.Name = "u2fNC";
            u2fNC.Size = new Size(78, 17);
            u2fNC.TabIndex = 18;
            u2fNC.TabStop = true;
            u2fNC.Text = "No change";
            u2fNC.UseVisualStyleBackColor = true;
            // 
            // scNC
            // 
            scNC.AutoSize = true;
            scNC.Checked = true;
            scNC.Location = new Point(6, 15);
            scNC.Name = "scNC";
            scNC.Size = new Size(78, 17);
            scNC.TabIndex = 21;
            scNC.TabStop = true;
            scNC.Text = "No change";
            scNC.UseVisualStyleBackColor = true;
            // 
            // KeyProgrammer
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(445, 464);
            Controls.Add(Steps);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "KeyProgrammer";
            Text = "DrasaVio YubiKey Programmer";
            Steps.ResumeLayout(false);
            chooseOperation.ResumeLayout(false);
            chooseOperation.PerformLayout();
            groupBox5.ResumeLayout(false);
            groupBox5.PerformLayout();
            groupBox4.ResumeLayout(false);
            groupBox4.PerformLayout();
            yubikeyLockingCodes.ResumeLayout(false);
            panelAccessCodeWarning.ResumeLayout(false);
            panelAccessCodeWarning.PerformLayout();
            panelAccessCodes.ResumeLayout(false);
            panelAccessCodes.PerformLayout();
            groupBox3.ResumeLayout(false);
            groupBox3.PerformLayout();
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            programKeys.ResumeLayout(false);
            splitContainer3.Panel1.ResumeLayout(false);
            splitContainer3.Panel1.PerformLayout();
            splitContainer3.Panel2.ResumeLayout(false);
            ((ISupportInitialize)splitContainer3).EndInit();
            splitContainer3.ResumeLayout(false);
            splitContainer4.Panel1.ResumeLayout(false);
            splitContainer4.Panel2.ResumeLayout(false);
            splitContainer4.Panel2.PerformLayout();
            ((ISupportInitialize)splitContainer4).EndInit();
            splitContainer4.ResumeLayout(false);
            groupBox6.ResumeLayout(false);
            groupBox6.PerformLayout();
            groupBox7.ResumeLayout(false);
            groupBox7.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Holds imageList1, which was created with this container, so disposing components in
        /// Dispose also releases the image list.
        /// </summary>
        private IContainer components;
        private TabControl Steps;
        private ImageList imageList1;
        private SaveFileDialog exportFileDialog;
        private TabPage chooseOperation;
        private Button operationNext;
        private Label label3;
        private GroupBox groupBox2;
        private RadioButton slot2Clear;
        private RadioButton slot2Nothing;
        private RadioButton slot2DrasaVioOtp;
        private RadioButton slot2DrasaVioCR;
        private GroupBox groupBox1;
        private RadioButton slot1Clear;
        private RadioButton slot1DrasaVioOtp;
        private RadioButton slot1Nothing;
        private TabPage programKeys;
        private SplitContainer splitContainer3;
        private Label label4;
        private SplitContainer splitContainer4;
        /// <summary>
        /// Three column headers exist (Status, Index, Key Status), so the fourth subitem holding
        /// the port name has no column and is not shown.
        /// </summary>
        private ListView portList2;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        /// <summary>
        /// Starts disabled with TabStop off; StartKeyProgram enables it once the confirmation is
        /// accepted.
        /// </summary>
        private Button finish;
        private TextBox PublicIdByteLength;
        private Label label5;
        private TextBox publicIdStart;
        private GroupBox groupBox3;
        private RadioButton publicIdGenCount;
        private RadioButton publicIdGenRandom;
        private Panel panelAccessCodes;
        private MaskedTextBox accessCodeNew;
        private Label label7;
        private MaskedTextBox accessCodeOld;
        private Label label8;
        private Label label9;
        private Button ShowAccessCodes;
        private GroupBox yubikeyLockingCodes;
        private Panel panelAccessCodeWarning;
        private Label label10;
        private Label label6;
        private Label WhichRNG;
        private GroupBox groupBox4;
        private RadioButton pacing10ms;
        private RadioButton pacing20ms;
        private RadioButton pacingDefault;
        private GroupBox groupBox5;
        private RadioButton postOTPNone;
        private RadioButton postOTPEnter;
        private RadioButton postOTPTab;
        private Label label13;
        private RadioButton scOn;
        private RadioButton u2fOn;
        private RadioButton scOff;
        private RadioButton u2fOff;
        private GroupBox groupBox7;
        private RadioButton scNC;
        private GroupBox groupBox6;
        private RadioButton u2fNC;
   }
}
