using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using log4net;
using Melvator.Util;
using Melvator.DrasaVio.Protocol;

namespace Melvator.DrasaVio.CSALnetClient {
    /// <summary>
    /// Talks to the DrasaVioAP package through an untrusted LSA connection and wraps the native
    /// token library; both are set up lazily by Initialize on first use.
    /// </summary>
    public class Client : IInfrastructureClient {
        private static readonly ILog log = LogManager.GetLogger(typeof(Client));

        /// <summary>
        /// Create a handle to be used to communicate with the LSA
        /// </summary>
        /// <param name="LsaHandle">A handle by which the connection is uniquely identified</param>
        /// <returns>The error returned by LSA</returns>
        [DllImport("secur32.dll")]
        public static extern uint LsaConnectUntrusted(out IntPtr LsaHandle);

        private const uint STATUS_SUCCESS = (0);

        private const string DRASAVIOAP_PKG_NAME = "DrasaVioAP";

        private IntPtr lsa = IntPtr.Zero;

        private uint authPackageId;

        private LSA_STRING authPackageName;

        /// <summary>
        /// Disconnects an application from the LSA server.
        /// </summary>
        [DllImport("secur32.dll")]
        public static extern uint LsaDeregisterLogonProcess([In] IntPtr LsaHandle);

        /// <summary>
        /// Counted ANSI string passed to the LSA functions.
        /// </summary>
        public struct LSA_STRING {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Retrieves the unique identifier for a specified authentication package.
        /// </summary>
        /// <param name="LsaHandle">Handle by which the application is recognized by the LSA.</param>
        /// <param name="PackageName">The address of an LSA_STRING structure that contains the full package name of an authentication package. </param>
        [DllImport("secur32.dll")]
        public static extern uint LsaLookupAuthenticationPackage([In] IntPtr LsaHandle,
           [In] ref LSA_STRING PackageName,
           out uint AuthenticationPackage);

        /// <summary>
        /// Calls a custom function of an authentication package through the Local Security Authority (LSA)
        /// </summary>
        /// <param name="LsaHandle">LSA Handle</param>
        /// <param name="AuthenticationPackage">Identifier of the authentication package.</param>
        /// <param name="ProtocolSubmitBuffer">Authentication information.</param>
        /// <param name="SubmitBufferLength">Length, in bytes, of the authentication information.</param>
        /// <param name="ProtocolReturnBuffer">Address of a pointer variable that receives a pointer to the buffer containing the returned authentication information.</param>
        /// <param name="ReturnBufferLength">Address of a variable that receives the length, in bytes, of the buffer containing the returned authentication information.</param>
        /// <param name="ProtocolStatus">Receives the authentication package's return value for the call if the call returns STATUS_SUCCESS or STATUS_BUFFER_TOO_SMALL. If the call returns any other status value, the content of ProtocolStatus is undefined and should be ignored.</param>
        [DllImport("Secur32.dll", SetLastError=true)]
        internal static extern uint LsaCallAuthenticationPackage(
            IntPtr LsaHandle,
            uint AuthenticationPackage,
            [In, MarshalAs(UnmanagedType.LPArray)]
             byte[] ProtocolSubmitBuffer,
            int SubmitBufferLength,
            out IntPtr ProtocolReturnBuffer,
            out uint ReturnBufferLength,
            out uint ProtocolStatus
        );

        [DllImport("secur32.dll")]
        public static extern uint LsaFreeReturnBuffer([In] IntPtr buffer);

        private Protocol.DrasaVioProtocol<DrasaVioInfrastructureRequest> requestProtocol =
            new DrasaVioProtocol<DrasaVioInfrastructureRequest>();
        private Protocol.DrasaVioProtocol<DrasaVioInfrastructureResponse> responseProtocol =
            new DrasaVioProtocol<DrasaVioInfrastructureResponse>();

        public Client() {
            // The ANSI copy lives in unmanaged memory until Cleanup frees it. Length counts bytes
            // without a terminator, so "DrasaVioAP" gives Length 10 and MaximumLength 10.
            authPackageName.Buffer = Marshal.StringToHGlobalAnsi(DRASAVIOAP_PKG_NAME);
            authPackageName.Length = (UInt16)(DRASAVIOAP_PKG_NAME.Length);
            authPackageName.MaximumLength = authPackageName.Length;
        }

        private bool _initialized = false;

        public void Initialize() {
            // The lock makes concurrent first calls connect only once.
            lock (this) {
                if (!_initialized) {
                    uint rc = 0;

                    if ((rc = LsaConnectUntrusted(out lsa)) != STATUS_SUCCESS) {
                        throw new LsaOperationException("LsaConnectUntrusted", rc);
                    }
                    if ((rc = LsaLookupAuthenticationPackage(lsa, ref authPackageName, out authPackageId)) != STATUS_SUCCESS) {
                        throw new LsaOperationException("LsaLookupAuthenticationPackage", rc);
                    }
                    // A zero package id is rejected even when the lookup itself reports success.
                    if (authPackageId == 0) {
                        throw new LsaOperationException(
                            "Wrong auth package id 0",
                            0
                        );
                    }

                    // The native token library is started only after the LSA setup succeeds, and
                    // Cleanup finalizes it.
                    CSALcClientInitialize("netclient_csalcclient");
                    _initialized = true;
                }
            }
        }

        /// <summary>
        /// Frees the package name and any LSA connection; the native library is finalized only if
        /// Initialize finished.
        /// </summary>
        private void Cleanup(bool disposing) {
            bool initialized;
            lock (this) {
                initialized = _initialized;
            }

            _initialized = false;

            if (lsa != IntPtr.Zero) {
                LsaDeregisterLogonProcess(lsa);
                lsa = IntPtr.Zero;
            }
            if (authPackageName.Buffer != IntPtr.Zero) {
                Marshal.FreeHGlobal(authPackageName.Buffer);
                authPackageName.Buffer = IntPtr.Zero;
            }

            if (initialized) {
                CSALcClientFinalize();
            }

            // Only the Dispose path suppresses the finalizer, so a disposed client is not cleaned
            // up a second time.
            if (disposing) {
                GC.SuppressFinalize(this);
            }
        }

        public void Dispose() {
            Cleanup(true);
        }

        ~Client() {
            Cleanup(false);
        }

        private uint _operationId = 0;

        public DrasaVioInfrastructureResponse ProcessRequest(DrasaVioInfrastructureRequest request) {
            Initialize();
            uint opId = 0;
            // Post-increment, so the first request carries 0; the uint wraps back to 0 after
            // 4294967295.
            lock (this) {
                opId = _operationId++;
            }
            // Machine name and process id, for example "WS01:4120". Together with opId this tags
            // each request so it can be matched in the logs.
            string connId = string.Format("{0}:{1}", Environment.MachineName, System.Diagnostics.Process.GetCurrentProcess().Id);
            request.OperationId = new Protocol.DrasaVioOperationIds();
            request.OperationId.OperationId = opId;
            request.OperationId.ConnectionId = connId;

            log.DebugFormat("Outbound infra operation ID for this request: {0}:{1}", connId, opId);

            /*
             * serialize request
             */

            byte[] bufferS;
            using (var ms = new MemoryStream()) {
                requestProtocol.WriteMessage(ms, request);
                bufferS = ms.ToArray();
            }

            IntPtr bufferR;
            uint bufferLengthR;
            uint protocolStatusR;
            uint clientError = 0;

            // The return value is the LSA status for the call itself; protocolStatusR is the value
            // the package reports, defined only when the call itself succeeded.
            clientError = LsaCallAuthenticationPackage(lsa, authPackageId, bufferS, bufferS.Length, out bufferR, out bufferLengthR, out protocolStatusR);

            try {
                // Only a successful call with a package status of 2 is accepted. The exception
                // carries the LSA status, or the package status when the call itself succeeded.
                if (clientError != STATUS_SUCCESS || protocolStatusR != 2) {
                    // The request bytes are logged in hex so that a failing message can be inspected.
                    log.DebugFormat("Failing proto buffer was {0} bytes: {1}", bufferS.Length, ByteUtil.ToSafeHexString(bufferS));
                    throw new LsaOperationException("LsaCallAuthenticationPackage", clientError != STATUS_SUCCESS ? clientError : protocolStatusR);
                }

                // If the package returns no buffer or a zero length, an empty response object is
                // returned, never null.
                byte[] bufferArr = new byte[bufferLengthR];
                DrasaVioInfrastructureResponse response = new DrasaVioInfrastructureResponse();
                if (bufferR != IntPtr.Zero && bufferLengthR > 0) {
                    Marshal.Copy(bufferR, bufferArr, 0, (int)bufferLengthR);
                    // The stream reads a managed copy of the reply, so parsing does not touch LSA
                    // memory.
                    using (MemoryStream ms = new MemoryStream(bufferArr, 0, bufferArr.Length, false, true)) {
                        response = responseProtocol.ReadMessage(ms);
                        if (response.OperationId != null) {
                            log.DebugFormat("Returned infra operation ID for this request: {0}:{1}", response.OperationId.ConnectionId, response.OperationId.OperationId);
                        }
                    }
                }
                return response;
            } finally {
                if (bufferR != IntPtr.Zero) {
                    LsaFreeReturnBuffer(bufferR);
                    bufferR = IntPtr.Zero;
                }
            }
        }

        #region YubiKey API

        /// <summary>
        /// The static imports below do not call Initialize themselves; the *Inst wrappers call it
        /// first.
        /// </summary>
        [DllImport("CSALcClient.dll")]
        public static extern void CSALcClientInitialize([MarshalAs(UnmanagedType.LPWStr)] string logname);
        [DllImport("CSALcClient.dll")]
        public static extern void CSALcClientFinalize();

        /// <summary>
        /// These values must match the integers the native library returns, since the result is
        /// marshalled as a 4-byte int.
        /// </summary>
        public enum KeyState {
            KEY_NOT_FOUND = 0,
            KEY_UNCONFIGURED = 1,
            KEY_CONFIGURED = 2,
            KEY_CANTTELL = 3,
        }

        [DllImport("CSALcClient.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern KeyState GetYubiKeyState();

        /// <summary>
        /// Calls Initialize first so that the native library has been started before it is used.
        /// </summary>
        public KeyState GetYubiKeyStateInst() {
            Initialize();
            return GetYubiKeyState();
        }

        [DllImport("CSALcClient.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern uint GetYubiKeySerial();

        public uint GetYubiKeySerialInst() {
            Initialize();
            return GetYubiKeySerial();
        }

        [DllImport("CSALcClient.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern YKLIB_RC ProgramYubiKey([MarshalAs(UnmanagedType.LPWStr)] string aesHex,
                                                [MarshalAs(UnmanagedType.LPWStr)] string publicidHex,
                                                [MarshalAs(UnmanagedType.LPWStr)] string privateidHex,
                                                [MarshalAs(UnmanagedType.LPWStr)] string crSecretHex,
                                                out uint serialOut);

        /// <summary>
        /// Key material is passed as UTF-16 hex strings. The token serial comes back through
        /// serialOut.
        /// </summary>
        public YKLIB_RC ProgramYubiKeyInst(string aesHex, string publicidHex, string privateidHex, string crSecretHex, out uint serialOut) {
            Initialize();
            return ProgramYubiKey(aesHex, publicidHex, privateidHex, crSecretHex, out serialOut);
        }

        [DllImport("CSALcClient.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern YKLIB_RC UnprogramYubiKey();

        public YKLIB_RC UnprogramYubiKeyInst() {
            Initialize();
            return UnprogramYubiKey();
        }

        /// <summary>
        /// These numeric codes must match the native library's return values one for one.
        /// </summary>
        public enum YKLIB_RC : uint {
            YKLIB_OK = 0x00,
            YKLIB_FAILURE = 0x01,
            YKLIB_NOT_OPENED = 0x02,
            YKLIB_INVALID_PARAMETER = 0x03,
            YKLIB_NO_DEVICE = 0x04,
            YKLIB_MORE_THAN_ONE = 0x05,
            YKLIB_WRITE_ERROR = 0x06,
            YKLIB_INVALID_RESPONSE = 0x07,
            YKLIB_NOT_COMPLETED = 0x08,
            YKLIB_NOT_CONFIGURED = 0x09,
            YKLIB_NOT_READY = 0x0a,
            YKLIB_PROCESSING = 0x0b,
            YKLIB_TIMER_WAIT = 0x0c,
            YKLIB_UNSUPPORTED_FEATURE = 0x0d,
        };

        #endregion YubiKey API
    }

    public class LsaOperationException : DrasaVioException {
        public LsaOperationException() {
        }

        public LsaOperationException(string message)
            : base(message) {
        }

        public LsaOperationException(string message, Exception inner)
            : base(message, inner) {
        }

        /// <summary>
        /// The status is shown in uppercase hex, so 255 becomes "0xFF".
        /// </summary>
        public LsaOperationException(string operation, uint status)
            : base(string.Format("Operation {0} failed, status 0x{1}", operation, status.ToString("X"))) {
        }
    }
}
