using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace KeyProgrammer
{
    /// <summary>
    /// Drives one background programming loop. Each pass reads the first key it can open and
    /// reports state or message changes through StateChanged. It programs a key found programmed or
    /// unprogrammed, then waits for that key to be removed before accepting another.
    /// </summary>
    class KeyPort
    {
        /// <summary>
        /// Flags used to indicate the current state of the key connected to the port
        /// </summary>
        [Flags]
        public enum States : uint {
	        /// <summary>
	        /// A port holds one of these values at a time; combinations appear only in the mask
	        /// ProgramLoop uses to decide which states to act on.
	        /// </summary>
	        NONE = 0,
            /// <summary>
            /// No key is present on this port. Start the key programming loop when the port is in this state.
            /// </summary>
            READY = 1,
            /// <summary>
            /// This key has been removed. The key programming loop should wait until a key is plugged back in to
            /// this slot before proceeding
            /// </summary>
            NO_KEY = 2,
            /// <summary>
            /// The key is blank and can be programmed
            /// </summary>
            KEY_UNPROGRAMMED = 4,
            /// <summary>
            /// The key has been programmed
            /// </summary>
            KEY_PROGRAMMED = 8,
            /// <summary>
            /// An error occurred while working with the key
            /// </summary>
            ERROR = 16 };

        /// <summary>
        /// Facilitates passing state back to the main and calling back when the state changes due to
        /// being in the programming loop.
        /// </summary>
        public class StateAndStatus {

            public StateAndStatus() {
                status = new status_st();
                state = States.NONE;
                // Indexed by slot number 1 or 2; index 0 is never written and keeps
                // YKLIB_INVALID_PARAMETER.
                slot = new YKLIB_RC[3] {
                    YKLIB_RC.YKLIB_INVALID_PARAMETER,
                    YKLIB_RC.YKLIB_INVALID_PARAMETER,
                    YKLIB_RC.YKLIB_INVALID_PARAMETER
                };
            }
            public States state;
            public YKLIB_RC[] slot;
            public status_st status;

        }


        /// <summary>
        /// Key port arguments and program configuration.
        /// </summary>
        public class Arguments {

            public SaveKey sk;

            public KeyOperation slot1Operation;
            public KeyOperation slot2Operation;
            /// <summary>
            /// Length in bytes of the public ID; it is also cast to byte for fixedSize, so values
            /// above 255 wrap there.
            /// </summary>
            public UInt32 publicIdBytes;
            public bool randomPublicId;
            /// <summary>
            /// Called once per DrasaVioOtp slot, and only when randomPublicId is false.
            /// </summary>
            public GetNextPublicID getID;
            /// <summary>
            /// Each port counts as holding one unit when its loop starts. It releases that unit
            /// after a key is finished and waits for it again once the key is removed.
            /// </summary>
            public Semaphore sem;
            public int totalPorts;

            /// <summary>
            /// Both codes are used only when exactly 6 bytes long; other lengths write without an
            /// old code or leave the new one unset. Neither may be null, since Length is read.
            /// </summary>
            public byte[] accessCodeOld;
            public byte[] accessCodeNew;

            public int otpConfigFlags;
            public int postOTPAction;

            /// <summary>
            /// null leaves that interface unchanged, and true or false turns it on or off. When
            /// both are null no USB mode write happens.
            /// </summary>
            public bool? u2fEnabled;
            public bool? scEnabled;

        }

        public delegate ulong GetNextPublicID();
        public delegate void SaveKey(
            Melvator.DrasaVio.DataStore.DrasaVioKey newKey);
        /// <summary>
        /// state is the port's shared StateAndStatus object, not a copy; ProgramLoop replaces or edits
        /// it later.
        /// </summary>
        public delegate void StateChanged(object context, StateAndStatus state, string message);

        private string portName;
        /// <summary>
        /// Bits of status.touchLevel. The FIRST/SECOND slot values below only feed that check; slot
        /// writes use the numbers 1 and 2.
        /// </summary>
        private const UInt16 CONFIG1_VALID      = 0x01;   /* Config 1 (slot 1) is valid */
        private const UInt16 CONFIG2_VALID      = 0x02;     /* Config 2 (slot 2) is valid */
        private const UInt16 YKLIB_FIRST_SLOT   = 0x00;
        private const UInt16 YKLIB_SECOND_SLOT  = 0x01;


        /// <summary>
        /// Use to wrap every YubiKey operation call. If there is a result error, then it will throw an exception,
        /// else it will pass through the result.
        /// </summary>
        /// 
        /// <exception cref="System.Exception">Thrown when the result indicates an error.</exception>
        /// 
        /// <param name="rc">The YubiKey operation result.</param>
        /// <param name="unsupportedMeansNoKey">This parameter is a bit of a hack. When we are inserting new keys
        /// one of our checks is to look at the firmware version to see how to read from the key and in doing so
        /// it will return YKLIB_RC.YKLIB_UNSUPPORTED_FEATURE for all earlier keys. If the result is 
        /// YKLIB_RC.YKLIB_UNSUPPORTED_FEATURE and this flag is true, it will be converted to YKLIB_RC.YKLIB_NO_DEVICE
        /// because when the key detection detects a key it will actually do all the wrong protocol commands until it
        /// finds one that works with the key that is present and it will skip over this as an error and try again.</param>
        /// <returns></returns>
        private YKLIB_RC continueUnlessError(YKLIB_RC rc, bool unsupportedMeansNoKey = false)
        {
            string error = "(Unknown result)";
            switch (rc)
            {
                case YKLIB_RC.YKLIB_OK: return rc;
                case YKLIB_RC.YKLIB_PROCESSING: return rc;
                case YKLIB_RC.YKLIB_FAILURE: error = "YKLIB_FAILURE"; break;
                case YKLIB_RC.YKLIB_NOT_OPENED: error = "YKLIB_NOT_OPENED"; break;
                case YKLIB_RC.YKLIB_INVALID_PARAMETER: error = "YKLIB_INVALID_PARAMETER"; break;
                case YKLIB_RC.YKLIB_NO_DEVICE: error = "YKLIB_NO_DEVICE"; break;
                case YKLIB_RC.YKLIB_MORE_THAN_ONE: error = "YKLIB_MORE_THAN_ONE"; break;
                case YKLIB_RC.YKLIB_WRITE_ERROR: error = "YKLIB_WRITE_ERROR"; break;
                case YKLIB_RC.YKLIB_INVALID_RESPONSE: error = "YKLIB_INVALID_RESPONSE"; break;
                case YKLIB_RC.YKLIB_NOT_COMPLETED: error = "YKLIB_NOT_COMPLETED"; break;
                case YKLIB_RC.YKLIB_NOT_CONFIGURED: error = "YKLIB_NOT_CONFIGURED"; break;
                case YKLIB_RC.YKLIB_NOT_READY: error = "YKLIB_NOT_READY"; break;
                case YKLIB_RC.YKLIB_TIMER_WAIT: error = "YKLIB_TIMER_WAIT"; break;
                case YKLIB_RC.YKLIB_UNSUPPORTED_FEATURE:
                    // Returns instead of throwing, so the caller gets YKLIB_UNSUPPORTED_FEATURE
                    // back and decides.
                    if (unsupportedMeansNoKey) {
                        error = "YKLIB_NO_DEVICE";
                        return rc;
                    }
                    error = "YKLIB_UNSUPPORTED_FEATURE"; break;
            }
            // Every other value, including ones not listed, throws; ProgramLoop's catch turns the
            // message into the port's ERROR state.
            throw new Exception("Error result: " + error);
        }

        /// <summary>
        /// Same as the above, but for non-YKLIB operations that still need to be wrapped, such as key detection
        /// or slot management. 0 indicates an error, in which case it will read the ykpers errno to describe
        /// the error in the exception.
        /// </summary>
        private int continueUnlessError(int rc)
        {
            // For these calls 0 means failure; any nonzero result is passed back unchanged.
            if (rc == 0)
            {
                int errno = ykpersDLL.intp_value(ykpersDLL._yk_errno_location());
                throw new Exception("Error result: " + ykpersDLL.yk_strerror(errno));
            }
            return rc;
        }

        /// <summary>
        /// Auto-reset: the loop's WaitOne(0) consumes the signal, so one request ends one run.
        /// </summary>
        private AutoResetEvent stop = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset so Stop sees it on every poll; Program resets it before each run.
        /// </summary>
        private ManualResetEvent stopped = new ManualResetEvent(false);
        private BackgroundWorker bw;

        public const int YUBIKEY_PID = 0x0010;
        public const int NEO_OTP_PID = 0x0110;       /* OTP interface fixed */
        public const int NEO_OTP_CCID_PID = 0x0111;  /* OTP+CCID interface fixed */
        public const int NEO_CCID_PID = 0x0112;      /* class CCID fixed */
        public const int NEO_U2F_PID = 0x0113;       /* FIDO interface fixed */
        public const int NEO_OTP_U2F_PID = 0x0114;   /* OTP+FIDO interface fixed */
        public const int NEO_U2F_CCID_PID = 0x0115;  /* FIDO+CCID interface fixed */
        public const int NEO_OTP_U2F_CCID_PID = 0x0116; /* OTP+FIDO+CCID interface fixed */
        public const int YK4_OTP_PID = 0x0401;       /* OTP interface fixed */
        public const int YK4_U2F_PID = 0x0402;       /* FIDO interface fixed */
        public const int YK4_OTP_U2F_PID = 0x0403;   /* OTP+FIDO interface fixed */
        public const int YK4_CCID_PID = 0x0404;      /* class CCID fixed */
        public const int YK4_OTP_CCID_PID = 0x0405;  /* OTP+CCID interface fixed */
        public const int YK4_U2F_CCID_PID = 0x0406;  /* FIDO+CCID interface fixed */
        public const int YK4_OTP_U2F_CCID_PID = 0x0407; /* OTP+FIDO+CCID interface fixed */
        public const int PLUS_U2F_OTP_PID = 0x0410;  /* OTP+FIDO interface fixed */

        /// <summary>
        /// Used for UI notifications
        /// </summary>
        private KeyPort.StateAndStatus state;
        /// <summary>
        /// Read and written under lock(this) together with state.
        /// </summary>
        private string message = "";
        private KeyPort.StateChanged stateChanged;
        private object context;
        private Arguments args;

        public KeyPort(string portName, KeyPort.StateChanged stateChanged, object context, Arguments args) {
            this.args = args;
            this.portName = portName;
            this.stateChanged = stateChanged;
            this.context = context;
            this.state = new KeyPort.StateAndStatus();
            // READY is the only state from which Program starts a worker.
            state.state = States.READY;
        }

        /// <summary>
        /// Start the programming loop
        /// </summary>
        public void Program() {
            if (state.state == States.READY) {
                lock (this) {
                    // Leaving READY at once means a second Program call does nothing while this
                    // run is active.
                    state.state = States.NO_KEY;
                }
                if (bw != null) {
                    bw.Dispose();
                }
                bw = new BackgroundWorker();
                bw.WorkerReportsProgress = true;
                bw.DoWork += new DoWorkEventHandler(ProgramLoop);
                bw.ProgressChanged += new ProgressChangedEventHandler(ProgressChanged);
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Stopped);
                // Reset before starting, so Stop waits for this run's completion.
                stopped.Reset();
                bw.RunWorkerAsync(args);
            }
        }

        /// <summary>
        /// Request to stop the programming loop
        /// </summary>
        public void Stop() {
            stop.Set();
            // Keeps pumping messages while waiting. When the worker was started from the UI
            // thread, Stopped runs on that thread, so blocking it without DoEvents would never let
            // stopped be set.
            while (!stopped.WaitOne(50, false)) {
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Progress changed event
        /// </summary>
        void ProgressChanged(object sender, ProgressChangedEventArgs e) {
            StateAndStatus s;
            String msg;
            object ctx;
            lock (this) {
                // Copies are taken under the lock and the callback runs outside it, so the lock is
                // not held while UI code runs.
                s = this.state;
                msg = this.message;
                ctx = this.context;
            }
            this.stateChanged(ctx, s, msg);
        }

        /// <summary>
        /// Worker stopped event
        /// </summary>
        void Stopped(object sender, RunWorkerCompletedEventArgs e) {
            lock (this) {
                // Back to READY so Program can start a new run.
                this.state.state = States.READY;
            }
            stopped.Set();
        }


        /// <summary>
        /// Figure out if a slot within a YubiKey is configured
        /// </summary>
        private YKLIB_RC isSlotConfigured(ushort slot, status_st status) {

            // version 1.x doesn't know what a level is
            if ((status.versionMajor < 2) ||
                ((status.versionMajor == 2) && (status.versionMinor < 1)))
            {
                // Firmware below 2.1 is not checked: 2.0 returns here, while 2.1 and later go on
                // to the bit test.
                return YKLIB_RC.YKLIB_UNSUPPORTED_FEATURE;
            }
            // Slot value 0 tests CONFIG1_VALID (0x01); any other value tests CONFIG2_VALID (0x02).
            if ((status.touchLevel & (slot == YKLIB_FIRST_SLOT ? CONFIG1_VALID : CONFIG2_VALID)) == 0)
            {
                return YKLIB_RC.YKLIB_NOT_CONFIGURED;
            }
            return YKLIB_RC.YKLIB_OK;
        }

        /// <summary>
        /// Get the state of the key that is currently connected to this port. Although a
        /// KeyPort implies that this might represent a port of the computer, it actually represents
        /// one key in a port and is only valid while the key is connected. So if the key is connected
        /// to a different port the next time GetKeyState is called the same KeyPort will represent that
        /// other port.
        /// </summary>
        private StateAndStatus GetKeyState() {
            StateAndStatus ret = new StateAndStatus();

            // Opens whichever key is found first; no key gives NO_KEY without checking anything
            // else.
            SWIGTYPE_p_yubikey_st key = ykpersDLL.yk_open_first_key();
            if (key == null) {
                ret.state = States.NO_KEY;
                return ret;
            }

            StateAndStatus cur;
            lock (this) {
                cur = this.state;
            }
            // With any key present ERROR is repeated. The port therefore stays in ERROR until the
            // key is removed and NO_KEY is returned above.
            if (cur.state == States.ERROR) {
                // Else, the programmer loop goes nuts invoking state changes and resetting messages
                ykpersDLL.yk_close_key(key);
                ret.state = cur.state;
                return ret;
            }

            try
            {
                // A failed status read is treated like an absent key.
                if (ykpersDLL.yk_get_status(key, ret.status) == 0)
                {
                    ret.state = States.NO_KEY;
                    return ret;
                }

                // for YubiKey 1.x I don't know how to determine if a slot is programmed:
                ret.slot[1] = isSlotConfigured(YKLIB_FIRST_SLOT, ret.status);
                ret.slot[2] = isSlotConfigured(YKLIB_SECOND_SLOT, ret.status);
                if ((ret.slot[1] == YKLIB_RC.YKLIB_UNSUPPORTED_FEATURE) ||
                    (ret.slot[2] == YKLIB_RC.YKLIB_UNSUPPORTED_FEATURE))
                {
                    // Always throws, so keys with firmware below 2.1 end in ERROR.
                    continueUnlessError(YKLIB_RC.YKLIB_UNSUPPORTED_FEATURE);
                }

                // if it had a configuration for any slot we consider the key programmed
                if ((ret.slot[1] == YKLIB_RC.YKLIB_OK) || (ret.slot[2] == YKLIB_RC.YKLIB_OK))
                {
                    ret.state = States.KEY_PROGRAMMED;
                    return ret;
                }

                // At least one slot is unprogrammed, so we will consider the key as unprogrammed
                if ((ret.slot[1] == YKLIB_RC.YKLIB_NOT_CONFIGURED) || (ret.slot[2] == YKLIB_RC.YKLIB_NOT_CONFIGURED))
                {
                    ret.state = States.KEY_UNPROGRAMMED;
                    return ret;
                }
                // Any other pair of results throws; the last call throws even if both slots
                // passed.
                continueUnlessError(ret.slot[1]);
                continueUnlessError(ret.slot[2]);
                continueUnlessError(YKLIB_RC.YKLIB_INVALID_RESPONSE);
            }
            finally {
                // Runs on every path through the try, including the throws above.
                ykpersDLL.yk_close_key(key);
            }
            // weird combination, so we'll fall back to the ready state
            ret.state = States.READY;
            return ret;
        }

        /// <summary>
        /// Used when programming a key - after reprogramming it, we need to wait until it supports a new status
        /// call before we will know that the reprogramming was completed.
        /// </summary>
        private status_st WaitForReady(SWIGTYPE_p_yubikey_st key, out YKLIB_RC rc)
        {
            status_st status = new status_st();
            rc = YKLIB_RC.YKLIB_NOT_READY;
            // Polls every 50 ms until a status read succeeds, for at most 2 s: a key pulled right
            // after its write never answers again, and rc then stays YKLIB_NOT_READY.
            for (int tries = 0; ykpersDLL.yk_get_status(key, status) == 0; tries++)
            {
                if (tries == 40) return status;
                Thread.Sleep(50);
            }
            rc = YKLIB_RC.YKLIB_OK;
            return status;
        }

        /// <summary>
        /// Poll for the capabilities. 
        /// </summary>
        private byte[] getCaps(SWIGTYPE_p_yubikey_st key)
        {
            byte[] buffer = new byte[1024];
            // Passed by ref so the loop below stops at the returned length.
            uint buffer_size = (uint)buffer.Length;
            continueUnlessError(ykpersDLL.yk_get_capabilities(key, 0, 0, buffer, ref buffer_size));
            byte length = 0;
            // Walks entries starting at index 1. Each entry is a tag byte, a length byte and that
            // many data bytes. Example: 01 02 AA BB 03 01 CC from index 1
            // skips the tag-1 entry and returns { CC }.
            for (int i = 1; i < buffer_size; )
            {
                int tag = buffer[i];
                length = buffer[i + 1];
                IEnumerable<byte> data = buffer.Skip(i+2).Take(length);
                if (tag == 3)
                {
                    return data.ToArray();
                }
                i = i + 2 + length;
            }
            // null when no tag-3 entry is present.
            return null;
        }


        /// <summary>
        /// The worker body; it loops until Stop is signalled. Any exception in a pass leaves the
        /// port in ERROR with the exception message, and the loop then waits for the key to be
        /// removed.
        /// </summary>
        private void ProgramLoop(object sender, DoWorkEventArgs e)
        {
            Arguments args = e.Argument as Arguments;
            SaveKey sk = args.sk;
            BackgroundWorker worker = sender as BackgroundWorker;

            // Keep performing the programming loop until we switch the next thing to the DONE state
            States till = States.KEY_UNPROGRAMMED | States.KEY_PROGRAMMED;
            string lastMessage = "";
            // Starts true, matching the unit each port is counted as holding before its first key.
            bool acquired = true;
            do
            {
                try
                {
                    StateAndStatus shown;
                    string msg = "";

                    // Check to see if we should notify the progress changed event because something has changed since the last time.
                    // This will cause the UI owner to get a callback with the state and message so it can update what the user sees.
                    lock (this)
                    {
                        shown = state;
                        msg = message;
                    }

                    StateAndStatus current = GetKeyState();
                    // Any change in key state, or in the message the loop wants shown, is
                    // published first. Programming waits for a pass where nothing changed.
                    if ((current.state != shown.state) || (lastMessage != msg))
                    {
                        lock (this)
                        {
                            state = current;
                            // The shared message becomes the loop's own lastMessage. "DONE" or an
                            // error text is shown this way and later cleared when lastMessage is
                            // reset.
                            message = lastMessage;
                        }
                        worker.ReportProgress(0);
                        // In a do-while, continue jumps to the stop check and skips the 200 ms
                        // sleep, so the next pass follows at once.
                        continue;
                    }

                    // We can program UNPROGRAMMED and PROGRAMMED keys, so if the key is in either of those states we program it;
                    // otherwise, we just either wait for a state change, or try again to get a good key state.
                    if ((current.state & till) != 0)
                    {
                        // NO_KEY only matches after a key was finished or failed, when till is
                        // NO_KEY; this rearms the loop for the next key.
                        if (current.state == States.NO_KEY)
                        {
                            // no key in the port, so go back to waiting for an unprogrammed key
                            till = States.KEY_UNPROGRAMMED | States.KEY_PROGRAMMED;
                            lastMessage = "";
                            if (!acquired)
                            {
                                // Takes back the unit released after a successful key; blocks
                                // while the semaphore count is zero.
                                args.sem.WaitOne();
                                acquired = true;
                            }
                            continue;
                        }
                        else if (current.state == States.KEY_UNPROGRAMMED || current.state == States.KEY_PROGRAMMED)
                        {
                            SWIGTYPE_p_yubikey_st key = ykpersDLL.yk_open_first_key();
                            if (key == null)
                            {
                                continueUnlessError(YKLIB_RC.YKLIB_NO_DEVICE);
                            }
                            try
                            {
                                bool isOtp = false;
                                bool isOtpSlotProgrammed = false;
                                // entries[0] is always saved for a written key; entries[1] exists
                                // only when both slots get DrasaVioOtp.
                                Melvator.DrasaVio.DataStore.DrasaVioKey[] entries = new Melvator.DrasaVio.DataStore.DrasaVioKey[2] {
                                    new Melvator.DrasaVio.DataStore.DrasaVioKey(),
                                    null 
                                };

                                // slotNumber runs 1 then 2; it also indexes current.slot.
                                for (uint slotNumber = 1; slotNumber <= 2; slotNumber++)
                                {
                                    KeyOperation slotop = (slotNumber == 1) ? (args.slot1Operation) : (args.slot2Operation);
                                    ushort whichSlot = (ushort)slotNumber;

                                    config_st config = null;
                                    bool needsProgram = true;
                                    // KeyOperation.Clear and any value without a case leave config
                                    // null with needsProgram true, so the slot is written with a
                                    // null config.
                                    switch (slotop)
                                    {
                                        case KeyOperation.Nothing:
                                            needsProgram = false;
                                            break;
                                        case KeyOperation.DrasaVioOtp:
                                            ushort whichEntry = 0;

                                            // The first OTP slot fills entries[0]. A second OTP
                                            // slot gets its own entry only if slot 1 was OTP too;
                                            // otherwise it also uses entries[0], which may already
                                            // hold slot 1's ChallengeSecret.
                                            if (slotNumber == 1)
                                                isOtpSlotProgrammed = true;
                                            else if (isOtpSlotProgrammed)
                                            {
                                                whichEntry = 1;
                                                entries[1] = new Melvator.DrasaVio.DataStore.DrasaVioKey();
                                            }

                                            config = new config_st();
                                            if (args.accessCodeNew.Length == ykpersDLL.ACC_CODE_SIZE)
                                            {
                                                config.accCode = args.accessCodeNew;
                                            }
                                            // 16 random bytes (KEY_SIZE) become the slot's AES
                                            // key; only the wrapped form is saved.
                                            byte[] aesKeyPayload = Melvator.Security.CryptoUtil.GetRandomBytes(ykpersDLL.KEY_SIZE);
                                            config.key = aesKeyPayload;
                                            byte[] publicId;
                                            if (args.randomPublicId)
                                            {
                                                publicId = Melvator.Security.CryptoUtil.GetRandomBytes((int)args.publicIdBytes);
                                            } else {
                                                publicId = Melvator.Util.ByteUtil.CloneAndResize(
                                                    Melvator.Util.ByteUtil.GetBytes(args.getID()), (int)args.publicIdBytes);
                                            }
                                            config.fixedSize = (byte)args.publicIdBytes;
                                            config.fixed_ = publicId;
                                            byte[] secretName = Melvator.Security.CryptoUtil.GetRandomBytes(ykpersDLL.UID_SIZE);
                                            config.uid = secretName;
                                            config.tktFlags = (byte)args.postOTPAction;
                                            config.cfgFlags = (byte)args.otpConfigFlags;
                                            config.extFlags = (byte)(ykpersDLL.EXTFLAG_SERIAL_API_VISIBLE | ykpersDLL.EXTFLAG_SERIAL_BTN_VISIBLE);
                                            // The wrapping key is the public ID resized to 16
                                            // bytes; the same resized bytes are hashed into
                                            // PublicId.
                                            Melvator.Security.AesKey wrapWith = new Melvator.Security.AesKey(Melvator.Util.ByteUtil.CloneAndResize(publicId, ykpersDLL.KEY_SIZE));

                                            entries[whichEntry].AesKey = Melvator.Util.ByteUtil.ToSafeHexString(
                                                Melvator.Security.CryptoUtil.WrapAes128KeyWithAes128(aesKeyPayload, wrapWith));
                                            entries[whichEntry].PublicIdReadable = Melvator.Util.ByteUtil.ToSafeHexString(publicId);
                                            entries[whichEntry].PublicId = Melvator.Security.CryptoUtil.GetPublicIDHash(
                                                Melvator.Util.ByteUtil.CloneAndResize(publicId, ykpersDLL.KEY_SIZE));
                                            entries[whichEntry].SecretId = Melvator.Util.ByteUtil.ToSafeHexString(secretName);
                                            // A new entry starts with zero counter and timestamp.
                                            entries[whichEntry].Timestamp = 0;
                                            entries[whichEntry].OtpCounter = 0;
                                            break;
                                        case KeyOperation.DrasaVioCR:

                                            config = new config_st();
                                            if (args.accessCodeNew.Length == ykpersDLL.ACC_CODE_SIZE)
                                            {
                                                config.accCode = args.accessCodeNew;
                                            }
                                            // Takes 20 random bytes: the first 16 form config.key,
                                            // the last 4 fill uid[0..3], and uid[4..5] stay zero.
                                            // All 20 are saved as ChallengeSecret.
                                            byte[] challengeSecret = Melvator.Security.CryptoUtil.GetRandomBytes(20);
                                            byte[] resvd = new byte[2];
                                            byte[] hmacKey = new byte[ykpersDLL.KEY_SIZE];
                                            Array.Copy(challengeSecret, hmacKey, ykpersDLL.KEY_SIZE);
                                            config.key = hmacKey;
                                            byte[] hmacChallengeName = new byte[ykpersDLL.UID_SIZE];
                                            Array.Copy(challengeSecret, ykpersDLL.KEY_SIZE, hmacChallengeName, 0, 4);
                                            Array.Copy(resvd, 0, hmacChallengeName, 4, 2);
                                            config.uid = hmacChallengeName;
                                            config.tktFlags = (byte)ykpersDLL.TKTFLAG_CHAL_RESP;
                                            config.cfgFlags = (byte)(ykpersDLL.CFGFLAG_CHAL_HMAC | ykpersDLL.CFGFLAG_HMAC_LT64);
                                            config.extFlags = (byte)(ykpersDLL.EXTFLAG_SERIAL_API_VISIBLE | ykpersDLL.EXTFLAG_SERIAL_BTN_VISIBLE);
                                            entries[0].ChallengeSecret = Melvator.Util.ByteUtil.ToSafeHexString(challengeSecret);
                                            break;

                                        case KeyOperation.YubicoOtp:
                                            // Thrown inside the try, so this port shows the
                                            // exception message in ERROR state.
                                            throw new NotSupportedException();

                                        case KeyOperation.ScanCode:
                                            config = new config_st();
                                            if (args.accessCodeNew.Length == ykpersDLL.ACC_CODE_SIZE)
                                            {
                                                config.accCode = args.accessCodeNew;
                                            }
                                            // Send a fixed 1 byte ID 0x19, which translates to '(' for scan code emulation
                                            config.fixed_ = Melvator.YubiAuth.Hex.Decode("19");
                                            config.fixedSize = 1;
                                            config.cfgFlags = (byte)ykpersDLL.CFGFLAG_SHORT_TICKET; // this makes the fixed=19 twice, which makes the key send ((
                                            config.extFlags = (byte)(ykpersDLL.EXTFLAG_SERIAL_API_VISIBLE | ykpersDLL.EXTFLAG_SERIAL_BTN_VISIBLE);
                                            break;
                                    }

                                    if (needsProgram)
                                    {
                                        YKLIB_RC slotRes;
                                        bool wasConfigured = false;

                                        // now do the reprogramming and wait for it to finish, unless there was an error in which case
                                        // we don't know if it finished or not, but it doesn't matter becuase we won't try to read the key again
                                        // without detecting that it was unplugged and plugged in (because we had an error).
                                        if (config != null)
                                        {
                                            // Set for every written config, not only OTP ones, so
                                            // any such write leads to entries being saved.
                                            isOtp = true;
                                            wasConfigured = true;
                                            if (args.accessCodeOld.Length == ykpersDLL.ACC_CODE_SIZE)
                                            {
                                                continueUnlessError(ykpersDLL.yk_write_config(key, config, whichSlot, args.accessCodeOld));
                                            }
                                            else {
                                                continueUnlessError(ykpersDLL.yk_write_config(key, config, whichSlot, null));
                                            }
                                        }
                                        else
                                        {
                                            // For a null write, only a slot that was configured
                                            // must show a new pgmSeq afterwards.
                                            if (current.slot[slotNumber] != YKLIB_RC.YKLIB_NOT_CONFIGURED)
                                            {
                                                wasConfigured = true;
                                            }
                                            if (args.accessCodeOld.Length == ykpersDLL.ACC_CODE_SIZE)
                                            {
                                                continueUnlessError(ykpersDLL.yk_write_config(key, null, whichSlot, args.accessCodeOld));
                                            }
                                            else
                                            {
                                                continueUnlessError(ykpersDLL.yk_write_config(key, null, whichSlot, null));
                                            }
                                        }
                                        status_st newSt = WaitForReady(key, out slotRes);
                                        continueUnlessError(slotRes);

                                        // check to make sure it did something
                                        if (wasConfigured && (newSt.pgmSeq == current.status.pgmSeq))
                                        {
                                            throw new Exception("Programming failure");
                                        }

                                        // Stored so slot 2's check compares against the sequence
                                        // after slot 1's write.
                                        current.status = newSt;
                                    }
                                }

                                if (isOtp)
                                {
                                    uint serial = 0;
                                    continueUnlessError(ykpersDLL.yk_get_serial(key, 0, 0, out serial));
                                    entries[0].SerialNumber = (int)serial;
                                    // Entries are saved only after both slot writes succeeded and
                                    // before any USB mode change, so a later mode failure still
                                    // leaves them saved.
                                    sk(entries[0]);
                                    if (entries[1] != null)
                                    {
                                        entries[1].SerialNumber = (int)serial;
                                        sk(entries[1]);
                                    }
                                }

                                if (args.u2fEnabled.HasValue || args.scEnabled.HasValue)
                                {
                                    // Firmware below 5 takes a whole mode byte; 5 and later get an
                                    // edit of the current capability bytes.
                                    if (current.status.versionMajor < 5)
                                    {
                                        /* We don't know how to read current capabilities for these versions of keys so we just set defaults here: OTP only, unless u2fEnabled or scEnabled
                                         * are set, or are already in OTP/u2f or OTP/CCID modes. We can't set MODE_OTP_U2F/OTP_CCID and then unset u2f/CCID as reading that state may fail in some cases.
                                         * On the other hand if you set just u2fEnabled.value, scEnabled.value or both and subsequently turn one or the other off, it will be 
                                         * remembered in subsequent attempts to set MODE_OTP_U2F/OTP_CCID.*/
                                        byte mode = (byte)ykpersDLL.MODE_OTP;
                                        bool hasU2F = false;
                                        bool hasCCID = false;

                                        // The current PID is read only when one setting is null,
                                        // so that interface keeps the state implied by the PID.
                                        if (!args.u2fEnabled.HasValue || !args.scEnabled.HasValue)
                                        {
                                            int vid;
                                            int pid;
                                            continueUnlessError(ykpersDLL.yk_get_key_vid_pid(key, out vid, out pid));

                                            switch (pid)
                                            {
                                                case NEO_OTP_U2F_PID:
                                                case NEO_OTP_U2F_CCID_PID:
                                                case YK4_OTP_U2F_PID:
                                                case YK4_OTP_U2F_CCID_PID:
                                                    hasU2F = true;
                                                    break;
                                            }

                                            switch (pid)
                                            {
                                                case NEO_OTP_CCID_PID:
                                                case NEO_OTP_U2F_CCID_PID:
                                                case YK4_OTP_CCID_PID:
                                                case YK4_OTP_U2F_CCID_PID:
                                                    hasCCID = true;
                                                    break;
                                            }
                                        }

                                        // 4 is ORed in for U2F and 2 for CCID; both together give
                                        // MODE_OTP | 6.
                                        if (args.u2fEnabled.HasValue)
                                        {
                                            if (args.u2fEnabled.Value)
                                            {
                                                mode |= 4;
                                            }
                                        } else if (hasU2F) {
                                            mode |= 4;
                                        }

                                        if (args.scEnabled.HasValue)
                                        {
                                            if (args.scEnabled.Value)
                                            {
                                                mode |= 2;
                                            }

                                        } else if (hasCCID) {
                                            mode |= 2; 
                                        } 

                                        device_config_st cfg = new device_config_st();
                                        cfg.mode = mode;
                                        continueUnlessError(ykpersDLL.yk_write_device_config(key, cfg));
                                    }
                                    else
                                    {
                                        // Read the current cpabilities, and only change the bits that we're supposed to change given the arguments.
                                        byte[] caps = getCaps(key);

                                        if (args.u2fEnabled.HasValue)
                                        {
                                            // Bit 0x02 of both bytes follows u2fEnabled; all other
                                            // bits keep their read value.
                                            caps[0] &= 253;                // 11111101
                                            caps[1] &= 253;                // 11111101
                                            caps[0] |= (byte)(args.u2fEnabled.Value ? 2 : 0);
                                            caps[1] |= (byte)(args.u2fEnabled.Value ? 2 : 0);
                                        }

                                        if (args.scEnabled.HasValue)
                                        {
                                            // Bits 0x38 (56) of caps[1] are set or cleared
                                            // together by scEnabled; 199 is the complement mask.
                                            caps[1] &= 199;                // 11000111
                                            caps[1] |= (byte)(args.scEnabled.Value ? 56 : 0);
                                        }

                                        // Bytes 1 and 2 repeat tag 3, the entry getCaps returns,
                                        // and its length 2, followed by the two edited bytes.
                                        byte[] deviceInfoConfig = new byte[5];
                                        deviceInfoConfig[0] = 4;
                                        deviceInfoConfig[1] = 3;
                                        deviceInfoConfig[2] = 2;
                                        deviceInfoConfig[3] = caps[0];
                                        deviceInfoConfig[4] = caps[1];
                                        continueUnlessError(ykpersDLL.yk_write_device_info(key, deviceInfoConfig, 5));
                                    }

                                    YKLIB_RC slotRes;
                                    status_st newSt = WaitForReady(key, out slotRes);
                                    continueUnlessError(slotRes);

                                    // check to make sure it did something
                                    if (newSt.pgmSeq == current.status.pgmSeq)
                                    {
                                        throw new Exception("USB mode setting failure");
                                    }
                                }

                                // Release returns the count before it. Seeing totalPorts - 1, for
                                // example 3 with 4 ports, means this port was the last to finish,
                                // and a beep is played.
                                int left = args.sem.Release();
                                acquired = false;
                                if (left == args.totalPorts - 1)
                                {
                                    System.Media.SystemSounds.Beep.Play();
                                }
                            }
                            finally {
                                ykpersDLL.yk_close_key(key);
                            }
                            // Only key removal now matches till, so a finished key is not
                            // programmed again while it stays plugged in.
                            till = States.NO_KEY;
                            lastMessage = "DONE (remove key)";
                        }
                    }

                }
                catch (Exception ex)
                {
                    // After an error the loop also waits for removal. The same text goes into
                    // lastMessage, so the next pass sees no change and keeps it shown.
                    till = States.NO_KEY;
                    lock (this)
                    {
                        this.message = ex.Message;
                        lastMessage = this.message;
                        this.state.state = States.ERROR;
                    }
                    worker.ReportProgress(0);
                }

                // Paces polling to one pass per 200 ms when nothing changed.
                Thread.Sleep(200);
            }
            while (!stop.WaitOne(0, false));    // repeat if we were not asked to stop

            e.Result = true;
        }

    }
}
