/*
 * Declares the advapi32 calls and the marshaled structures used to change the extended settings of
 * an installed Windows service, such as its description, failure actions and preshutdown timeout.
 * A caller opens the service control manager, opens the service with change-config rights, and
 * passes ChangeServiceConfig2 a pointer to the struct that matches the chosen info level. It then
 * closes both handles with CloseServiceHandle. SetLastError lets Marshal.GetLastWin32Error report
 * why a call returned zero or a null handle.
 */
using System;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.ServiceProcess;
using Melvator.DrasaVio.Common;

using Melvator.DrasaVio.Settings;
using Melvator.DrasaVio.Audit;

namespace Melvator.DrasaVio.Service.Install
{
	/// <summary>
	/// Matches the native layout of two 32-bit fields; an unmanaged array of these is what
	/// lpsaActions points to.
	/// </summary>
	struct SC_ACTION
	{
		[MarshalAs(UnmanagedType.U4)]
		public SC_ACTION_TYPE Type;
		[MarshalAs(UnmanagedType.U4)]
		public UInt32 Delay;
	}

	internal enum SC_ACTION_TYPE : uint
	{
		SC_ACTION_NONE = 0,
		SC_ACTION_RESTART = 1,
		SC_ACTION_REBOOT = 2,
		SC_ACTION_RUN_COMMAND = 3,
	}

	public struct SERVICE_PRESHUTDOWN_INFO
	{
		public uint dwPreshutdownTimeout; // Time-out interval(milliseconds)
	}

	/// <summary>
	/// lpsaActions must point to an unmanaged block holding cActions SC_ACTION entries. The strings
	/// are marshaled as ANSI, which matches the ANSI entry point that the default character set
	/// binds to.
	/// </summary>
	internal struct SERVICE_FAILURE_ACTIONS
	{
		[MarshalAs(UnmanagedType.U4)]
		public UInt32 dwResetPeriod;
		[MarshalAs(UnmanagedType.LPStr)]
		public string lpRebootMsg;
		[MarshalAs(UnmanagedType.LPStr)]
		public string lpCommand;
		[MarshalAs(UnmanagedType.U4)]
		public UInt32 cActions;
		public IntPtr lpsaActions;
	}
	internal enum ServiceConfig2InfoLevel
	{
		SERVICE_CONFIG_DESCRIPTION = 1,
		SERVICE_CONFIG_FAILURE_ACTIONS = 2,
		SERVICE_CONFIG_PRESHUTDOWN_INFO = 7
	}

	[Flags]
	internal enum ServiceControlAccessRights
	{
		SC_MANAGER_CONNECT = 0x00001,
		SC_MANAGER_CREATE_SERVICE = 0x00002,
		SC_MANAGER_ENUMERATE_SERVICE = 0x00004,
		SC_MANAGER_LOCK = 0x00008,
		SC_MANAGER_QUERY_LOCK_STATUS = 0x00010,
		SC_MANAGER_MODIFY_BOOT_CONFIG = 0x00020,
		SC_MANAGER_ALL_ACCESS = 0xF003F
	}

	[Flags]
	internal enum ServiceAccessRights
	{
		SERVICE_QUERY_CONFIG = 0x00001,
		SERVICE_CHANGE_CONFIG = 0x00002,
		SERVICE_QUERY_STATUS = 0x00004,
		SERVICE_ENUMERATE_DEPENDENTS = 0x00008,
		SERVICE_START = 0x00010,
		SERVICE_STOP = 0x00020,
		SERVICE_PAUSE_CONTINUE = 0x00040,
		SERVICE_INTERROGATE = 0x00080,
		SERVICE_USER_DEFINED_CONTROL = 0x00100,
		SERVICE_ALL_ACCESS = (0xF0000 | 0x00001 | 0x00002 | 0x00004 | 0x00008 | 0x00010 | 0x00020 | 0x00040 | 0x00080 | 0x00100)
	}

	internal static class ServiceNative
	{
		[DllImport("advapi32.dll", EntryPoint = "OpenSCManager", SetLastError = true)]
		public static extern IntPtr OpenSCManager(string machineName, string databaseName, ServiceControlAccessRights desiredAccess);

		[DllImport("advapi32.dll", EntryPoint = "OpenService", SetLastError = true)]
		public static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, ServiceAccessRights desiredAccess);

		[DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true)]
		public static extern int ChangeServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, IntPtr lpInfo);

		[DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
		public static extern int CloseServiceHandle(IntPtr hSCObject);
	}
}
