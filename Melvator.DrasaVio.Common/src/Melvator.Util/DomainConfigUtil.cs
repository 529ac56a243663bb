/*
 * Asks netapi32 for the local machine's basic primary-domain information, copies it out of the
 * native buffer into the managed DomainInfo, and frees that buffer. The native struct keeps the C
 * field order and ends with a domain GUID that DomainInfo leaves out. A nonzero return code
 * becomes a Win32Exception, while a missing library gives a fixed fallback instead.
 */
using System;
using System.Runtime.InteropServices;

namespace Melvator.Util
{
    /// <summary>
    /// This machine's role and domain, from DsRoleGetPrimaryDomainInformation.
    /// </summary>
    public static class DomainConfigUtil
    {
        public enum DSROLE_MACHINE_ROLE
        {
            DsRole_RoleStandaloneWorkstation = 0,
            DsRole_RoleMemberWorkstation = 1,
            DsRole_RoleStandaloneServer = 2,
            DsRole_RoleMemberServer = 3,
            /// <summary>
            /// Each domain controller role has two names that share one value, 4 or 5.
            /// </summary>
            DSROLE_ROLE_BACKUP_DC = 4,
            DsRole_RoleBackupDomainController = 4,
            DSROLE_ROLE_PRIMARY_DC = 5,
            DsRole_RolePrimaryDomainController = 5,
        }

        [Flags]
        public enum DSROLE_FLAGS : uint
        {
            DS_ROLE_PRIMARY_DS_RUNNING = 0x1,
            DS_ROLE_PRIMARY_DS_MIXED_MODE = 0x2,
            DS_ROLE_UPGRADE_IN_PROGRESS = 0x4,
            DS_ROLE_PRIMARY_DS_READONLY_DC = 0x8,
            DS_ROLE_PRIMARY_DOMAIN_GUID_PRESENT = 0x1000000,
        }

        public struct DomainInfo
        {
            public DSROLE_MACHINE_ROLE MachineRole;
            public uint Flags;
            public string DomainNameFlat;
            public string DomainNameDns;
            public string DomainForestName;
        }

        /// <summary>
        /// The strings are marshaled as pointers to UTF-16 text, which PtrToStructure copies into
        /// managed strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DSROLE_PRIMARY_DOMAIN_INFO_BASIC
        {
            public DSROLE_MACHINE_ROLE MachineRole;
            public uint Flags;
            public string DomainNameFlat;
            public string DomainNameDns;
            public string DomainForestName;
            public Guid DomainGuid;
        }

        private const int DsRolePrimaryDomainInfoBasic = 1;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int DsRoleGetPrimaryDomainInformation(string server, int infoLevel, out IntPtr buffer);

        [DllImport("netapi32.dll")]
        private static extern void DsRoleFreeMemory(IntPtr buffer);

        /// <summary>
        /// Where the host has no netapi32 (Mono on Unix), the machine counts as a standalone server
        /// whose flat domain name is the machine's own.
        /// </summary>
        public static DomainInfo GetDomainInfo()
        {
            IntPtr buffer;
            int rc;
            try
            {
                // A null server asks about the local machine.
                rc = DsRoleGetPrimaryDomainInformation(null, DsRolePrimaryDomainInfoBasic, out buffer);
            }
            catch (DllNotFoundException)
            {
                // In this fallback, Flags stays 0 and the DNS and forest names stay null.
                return new DomainInfo
                {
                    MachineRole = DSROLE_MACHINE_ROLE.DsRole_RoleStandaloneServer,
                    DomainNameFlat = Environment.UserDomainName,
                };
            }
            if (rc != 0)
            {
                throw new System.ComponentModel.Win32Exception(rc);
            }
            try
            {
                // The strings are copied here, before the finally block frees the native memory
                // they point into.
                var basic = (DSROLE_PRIMARY_DOMAIN_INFO_BASIC)Marshal.PtrToStructure(buffer, typeof(DSROLE_PRIMARY_DOMAIN_INFO_BASIC));
                return new DomainInfo
                {
                    MachineRole = basic.MachineRole,
                    Flags = basic.Flags,
                    DomainNameFlat = basic.DomainNameFlat,
                    DomainNameDns = basic.DomainNameDns,
                    DomainForestName = basic.DomainForestName,
                };
            }
            finally
            {
                // This runs even if marshaling throws, so after a successful call the buffer is
                // freed once on every path.
                DsRoleFreeMemory(buffer);
            }
        }
    }
}
