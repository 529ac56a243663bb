/*
 * Builds a KERB_INTERACTIVE_LOGON message in one block of unmanaged memory and passes it to
 * LsaLogonUser over an untrusted LSA connection. The block holds the fixed header, followed by the
 * domain, user and secret as UTF-16 text, and the header's UNICODE_STRING fields point into that
 * tail. Logon connects, looks up the package, fills the block through Append, logs on and turns
 * the token into a WindowsIdentity. Once connected, the finally block zeroes and frees the block
 * and closes the connection on every path.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Melvator.DrasaVio.Common
{
    /// <summary>
    /// An interactive logon through the LSA (the Negotiate package), as Windows' own logon does,
    /// so that the DrasaVio logon package sees the secret ("password" or "password-OTP").
    /// </summary>
    public static class Authentication
    {
        [StructLayout(LayoutKind.Sequential)]
        struct LSA_STRING
        {
            /// <summary>
            /// The counts are in bytes and exclude any terminator.
            /// </summary>
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct UNICODE_STRING
        {
            /// <summary>
            /// Length and MaximumLength are byte counts, twice the character count.
            /// </summary>
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct KERB_INTERACTIVE_LOGON
        {
            public int MessageType;
            public UNICODE_STRING LogonDomainName;
            public UNICODE_STRING UserName;
            public UNICODE_STRING Password;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct TOKEN_SOURCE
        {
            /// <summary>
            /// Exactly eight bytes, fixed in the layout by SizeConst.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] SourceName;
            public long SourceIdentifier;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct QUOTA_LIMITS
        {
            public IntPtr PagedPoolLimit, NonPagedPoolLimit, MinimumWorkingSetSize, MaximumWorkingSetSize, PagefileLimit;
            public long TimeLimit;
        }

        /// <summary>
        /// Interactive is the logon type and KerbInteractiveLogon is the message type; each is 2 in
        /// its own Windows enumeration.
        /// </summary>
        const int Interactive = 2;
        const int KerbInteractiveLogon = 2;

        [DllImport("secur32.dll")]
        static extern uint LsaConnectUntrusted(out IntPtr lsaHandle);

        [DllImport("secur32.dll")]
        static extern uint LsaLookupAuthenticationPackage(IntPtr lsaHandle, ref LSA_STRING packageName, out uint package);

        [DllImport("secur32.dll")]
        static extern uint LsaLogonUser(IntPtr lsaHandle, ref LSA_STRING originName, int logonType, uint package,
            IntPtr authenticationInformation, int authenticationInformationLength, IntPtr localGroups,
            ref TOKEN_SOURCE sourceContext, out IntPtr profileBuffer, out int profileBufferLength, out long logonId,
            out IntPtr token, out QUOTA_LIMITS quotas, out uint subStatus);

        [DllImport("secur32.dll")]
        static extern uint LsaFreeReturnBuffer(IntPtr buffer);

        [DllImport("secur32.dll")]
        static extern uint LsaDeregisterLogonProcess(IntPtr lsaHandle);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Logs "DOMAIN\user" on with the secret: the new logon's identity, or null with the
        /// NTSTATUS and sub-status of the refusal in status and substatus.
        /// </summary>
        public static WindowsIdentity Logon(string domainAndUser, string password, out uint status, out uint substatus, out long logonId)
        {
            substatus = 0;
            logonId = 0;
            // The name must contain a backslash, or names[1] throws IndexOutOfRangeException; only
            // the first two parts are used.
            string[] names = domainAndUser.Split('\\');
            IntPtr lsa;
            if ((status = LsaConnectUntrusted(out lsa)) != 0)
                return null;
            int header = Marshal.SizeOf(typeof(KERB_INTERACTIVE_LOGON));
            int length = header + 2 * (names[0].Length + names[1].Length + password.Length);
            IntPtr logon = Marshal.AllocHGlobal(length);
            IntPtr origin = Marshal.StringToHGlobalAnsi("DrasaVio");
            IntPtr package = Marshal.StringToHGlobalAnsi("Negotiate");
            try
            {
                // 9 is the byte length of "Negotiate" without its terminator; the 8 below is that
                // of "DrasaVio".
                var packageName = new LSA_STRING { Length = 9, MaximumLength = 9, Buffer = package };
                uint packageId;
                if ((status = LsaLookupAuthenticationPackage(lsa, ref packageName, out packageId)) != 0)
                    return null;
                // The three strings are written right after the header in initializer order, and
                // each Append moves next on.
                IntPtr next = logon + header;
                // The header is written last, with its Buffer pointers already aimed at the text
                // behind it.
                Marshal.StructureToPtr(new KERB_INTERACTIVE_LOGON
                {
                    MessageType = KerbInteractiveLogon,
                    LogonDomainName = Append(names[0], ref next),
                    UserName = Append(names[1], ref next),
                    Password = Append(password, ref next),
                }, logon, false);
                var originName = new LSA_STRING { Length = 8, MaximumLength = 8, Buffer = origin };
                var source = new TOKEN_SOURCE { SourceName = Encoding.ASCII.GetBytes("DrasaVio") };
                IntPtr profile, token;
                int profileLength;
                QUOTA_LIMITS quotas;
                status = LsaLogonUser(lsa, ref originName, Interactive, packageId, logon, length, IntPtr.Zero, ref source,
                    out profile, out profileLength, out logonId, out token, out quotas, out substatus);
                if (status != 0)
                    return null;
                // The profile buffer is not used, so it is freed at once.
                LsaFreeReturnBuffer(profile);
                try
                {
                    // WindowsIdentity takes its own duplicate of the token, so the original handle
                    // can be closed right after.
                    return new WindowsIdentity(token);
                }
                finally
                {
                    CloseHandle(token);
                }
            }
            finally
            {
                // Zeroing first keeps the secret from lingering in freed memory. This also runs
                // after the early return when the package lookup fails.
                Marshal.Copy(new byte[length], 0, logon, length);
                Marshal.FreeHGlobal(logon);
                Marshal.FreeHGlobal(origin);
                Marshal.FreeHGlobal(package);
                // Closes the handle opened by LsaConnectUntrusted.
                LsaDeregisterLogonProcess(lsa);
            }
        }

        /// <summary>
        /// Copies the text (UTF-16, no terminator) to next, moves next past it, and describes it.
        /// </summary>
        static UNICODE_STRING Append(string text, ref IntPtr next)
        {
            // For "user", 8 bytes are written, Length and MaximumLength are both 8, and next moves
            // on by 8.
            Marshal.Copy(text.ToCharArray(), 0, next, text.Length);
            var described = new UNICODE_STRING { Length = (ushort)(2 * text.Length), MaximumLength = (ushort)(2 * text.Length), Buffer = next };
            next += 2 * text.Length;
            return described;
        }
    }
}
