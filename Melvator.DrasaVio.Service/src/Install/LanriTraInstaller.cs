/*
 * Installs the service to run as NetworkService with automatic start, registers an audit event log
 * source, and on domain-joined machines makes the service start after netlogon. After the child
 * installers have run, two handlers adjust the result. One scans the stored user keys and writes
 * the local-account strong protection flag to the registry. The other uses the Service Control
 * Manager to set a restart-on-failure action and, on new enough systems, a preshutdown timeout.
 * The Verbose install parameter is read before installation and controls the LogVerbose messages;
 * ServiceRestartDelay supplies the restart delay in seconds.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.WindowsRegistry;
using Melvator.Util;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Melvator.DrasaVio.Service.Install
{
	[RunInstaller(true)]
	public class LanriTraInstaller : Installer
	{
		private const string PARM_VERBOSE = "Verbose";
		private const string PARM_RESTART_DELAY = "ServiceRestartDelay";

		private bool verbose = false;
		/// <summary>
		/// Preshutdown timeout in milliseconds, so the default gives the service 20 seconds; it is
		/// applied only when the OS version check in ConfigureServiceRestart passes.
		/// </summary>
		private int _preshutdownTimeout = 20000;

		private NonDumbServiceInstaller serviceInstaller;
		private ServiceProcessInstaller processInstaller;
		private System.Diagnostics.EventLogInstaller auditLogInstaller;
		private System.Diagnostics.EventLogInstaller eventLogInstaller;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Restart delay in milliseconds, 5 seconds by default, replaced by the ServiceRestartDelay
		/// parameter when one is given.
		/// </summary>
		private uint restartDelay = 5000;

		[DefaultValue(20000)]
		[ServiceProcessDescription("ServiceInstallerPreshutdownTimeout")]
		public int PreshutdownTimeout
		{
			get { return _preshutdownTimeout; }
			set { _preshutdownTimeout = value; }
		}
		
			
		public LanriTraInstaller()
		{
			this.InitializeComponent();

			// SetParameters runs before any child installer, so verbose is known before anything
			// logs. AfterInstall handlers run after the child installers, so the service is
			// already registered when ConfigureServiceRestart opens it. They run in the order they
			// are added.
			this.BeforeInstall += new InstallEventHandler(this.SetParameters);
			this.AfterInstall += new InstallEventHandler(ConfigureStrongProtectionSetting);
			this.AfterInstall += new InstallEventHandler(ConfigureServiceRestart);

			// setup the DrasaVio service installer
			this.processInstaller = new ServiceProcessInstaller();
			this.processInstaller.Account = ServiceAccount.NetworkService;

			this.serviceInstaller = new NonDumbServiceInstaller();
			this.serviceInstaller.ServiceName = "DrasaVio";
			this.serviceInstaller.DisplayName = "DrasaVio OTP Authentication Service";
			this.serviceInstaller.Description = "Processes DrasaVio authentication requests.";
			// Passed to NonDumbServiceInstaller, which sets this many kilobytes as the log maximum
			// only when the current maximum is 512 KB or less; EventLogFile makes it rebind the
			// service's own event source to the audit log.
			this.serviceInstaller.EventLogSize = 65536;
			this.serviceInstaller.EventLogFile = AuditLog.LogName;
			this.serviceInstaller.StartType = ServiceStartMode.Automatic;

			// issue a startup dependency on netlogon for domain members so we wait until the machine's joined the domain
			DomainConfigUtil.DSROLE_MACHINE_ROLE role = DomainConfigUtil.GetDomainInfo().MachineRole;
			// Controllers and member machines get the dependency; standalone roles are left
			// without one.
			if (role == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RolePrimaryDomainController
				|| role == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleBackupDomainController
				|| role == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleMemberServer
				|| role == DomainConfigUtil.DSROLE_MACHINE_ROLE.DsRole_RoleMemberWorkstation)
			{
				this.serviceInstaller.ServicesDependedOn = new string[] { "netlogon" };
			}


			// setup the DrasaVio audit log source installer
			this.auditLogInstaller = new System.Diagnostics.EventLogInstaller();
			// A separate event source bound to the audit log, independent of the source that the
			// service installer creates under the service name.
			this.auditLogInstaller.Source = AuditLog.SourceName;
			this.auditLogInstaller.Log = AuditLog.LogName;			
			

			// add the installers
			Installers.Add(this.serviceInstaller);
			Installers.Add(this.processInstaller);
			Installers.Add(this.auditLogInstaller);
		}

		private void SetParameters(object sender, InstallEventArgs args)
		{
			// Read during BeforeInstall, so LogVerbose stays silent for anything logged earlier.
			verbose = this.Context.IsParameterTrue(PARM_VERBOSE);
		}

		/// <summary>
		/// Set the StrongProtection setting at install time, initially.
		/// </summary>
		private void ConfigureStrongProtectionSetting(object sender, InstallEventArgs args)
		{
			bool strongProtection = false;

			// Get the machine name.
			string machineName = Environment.MachineName;
			LogVerbose("Machine name: {0}", machineName);

			// Determine if strong account protection should be enabled.
			using (DataStore.WindowsRegistry.RegistryDataStore registry = new DataStore.WindowsRegistry.RegistryDataStore())
			{
				registry.Connect();
				// Only the MFA field is fetched for each key, enough to read Domain and Username.
				foreach (string username in registry.ListDrasaVioKeys())
				{
					LogVerbose("Retrieving data: {0}", username);

					DrasaVioKey k = registry.RetrieveDrasaVioKey(username, DrasaVioKey.Fields.MFA);

					// A key counts as a local account when its domain equals the machine name,
					// compared ignoring case; other keys are skipped.
					if (machineName.Equals(k.Domain, StringComparison.InvariantCultureIgnoreCase))
					{
						LogVerbose("Found local user: {0}\\{1}", k.Domain, k.Username);

						// One local account without a stored hash is enough to turn strong
						// protection on, so the scan stops there. When every local account has a
						// hash, or there is none, the flag stays false.
						if (registry.RetrieveHash(k.Username, k.Domain) == null)
						{
							LogVerbose("No hash for local user: {0}\\{1}", k.Domain, k.Username);
							strongProtection = true;
							break;
						}

						LogVerbose("Found hash for local user: {0}\\{1}", k.Domain, k.Username);
					}
				}
			}

			// Set strong protection if changed.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\Melvator Software\\DrasaVio\\Settings", RegistryKeyPermissionCheck.ReadWriteSubTree))
			{
				// A missing value or a value that is not a string becomes null, which
				// Convert.ToBoolean reads as false; a string that is not "true" or "false" makes
				// it throw.
				bool currentSetting = Convert.ToBoolean(key.GetValue("StrongProtectionForLocalAccounts") as String);

				// An existing true is never lowered. Only a false or missing value is rewritten,
				// as lowercase "true" or "false".
				if (currentSetting)
				{
					LogVerbose("StrongProtectionForLocalAccounts already set to true.  Nothing was changed.");
				}
				else
				{
					Context.LogMessage(string.Format("Setting StrongProtectionForLocalAccounts: {0}", strongProtection));
					key.SetValue("StrongProtectionForLocalAccounts", strongProtection.ToString().ToLowerInvariant(), RegistryValueKind.String);
				}
			}
		}

		/// <summary>
		/// Set the service to restart on failure, after installation.
		/// </summary>
		private void ConfigureServiceRestart(object sender, InstallEventArgs args)
		{
			if (this.Context.Parameters.ContainsKey(PARM_RESTART_DELAY))
			{
				// The parameter is in seconds: ServiceRestartDelay=10 gives 10000 ms. A negative
				// or non-numeric value makes uint.Parse throw and fails this step.
				restartDelay = uint.Parse(this.Context.Parameters[PARM_RESTART_DELAY]) * 1000;
			};

			LogVerbose("Opening Service Control Manager...");
			IntPtr mgr = ServiceNative.OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_CONNECT);

			try
			{
				if (mgr == IntPtr.Zero)
				{
					throw new Win32Exception("Unable to open Service Control Manager.");
				}

				LogVerbose("Successfully opened Service Control Manager.  Opening DrasaVio service...");
				// SERVICE_CHANGE_CONFIG is the right that ChangeServiceConfig2 needs on this
				// handle.
				IntPtr service = ServiceNative.OpenService(mgr, this.serviceInstaller.ServiceName, ServiceAccessRights.SERVICE_CHANGE_CONFIG | ServiceAccessRights.SERVICE_START);

				try
				{
					if (service == IntPtr.Zero)
					{
						throw new Win32Exception("Unable to open DrasaVio service.");
					}

					LogVerbose("Successfully opened DrasaVio Service.");

					// SERVICE_FAILURE_ACTIONS points to an array of actions, so the single
					// SC_ACTION has to sit in unmanaged memory of its own.
					IntPtr actionsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SC_ACTION)));
					try
					{
						Marshal.StructureToPtr(new SC_ACTION { Type = SC_ACTION_TYPE.SC_ACTION_RESTART, Delay = this.restartDelay }, actionsPtr, false);

						SERVICE_FAILURE_ACTIONS serviceActions = new SERVICE_FAILURE_ACTIONS();
						serviceActions.dwResetPeriod = 0;
						// One action entry: the service restarts after restartDelay whenever it
						// fails.
						serviceActions.cActions = 1;
						serviceActions.lpsaActions = actionsPtr;

						IntPtr failureActionsPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_FAILURE_ACTIONS)));
						{
							SERVICE_PRESHUTDOWN_INFO preshutdownInfo = new SERVICE_PRESHUTDOWN_INFO();
							IntPtr preshutdownPtr = IntPtr.Zero;
							// On windows 6.0.6001 and later, we want to include the resetting of the preshutdown service
							// For more informaton https://learn.microsoft.com/en-us/windows/win32/api/winsvc/ns-winsvc-service_preshutdown_info
							Version requiredVersion = new Version(6, 0, 6001);
							if (Environment.OSVersion.Platform == PlatformID.Win32NT && !(Environment.OSVersion.Version < requiredVersion))
							{
								preshutdownInfo = new SERVICE_PRESHUTDOWN_INFO();
								preshutdownInfo.dwPreshutdownTimeout = (uint)_preshutdownTimeout;
								preshutdownPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_PRESHUTDOWN_INFO)));
								Marshal.StructureToPtr(preshutdownInfo, preshutdownPtr, false);
							}

							
							try
							{
								// The copied structure holds actionsPtr, so that buffer must stay
								// allocated until both ChangeServiceConfig2 calls are done. That
								// is why it is freed in the outer finally.
								Marshal.StructureToPtr(serviceActions, failureActionsPtr, false);

								LogVerbose("Changing DrasaVio Service configuration to automatically restart on failure...");
								// A zero return means the call failed; the Win32Exception stops
								// the remaining configuration.
								if (ServiceNative.ChangeServiceConfig2(service, ServiceConfig2InfoLevel.SERVICE_CONFIG_FAILURE_ACTIONS, failureActionsPtr) == 0)
								{
									throw new Win32Exception();
								}
								LogVerbose("Successfully changed service configuration to restart on failure.");
								// preshutdownPtr is still zero when the version check failed, so
								// this second call is skipped on older systems.
								if (preshutdownPtr != IntPtr.Zero)
								{
									if (ServiceNative.ChangeServiceConfig2(service, ServiceConfig2InfoLevel.SERVICE_CONFIG_PRESHUTDOWN_INFO, preshutdownPtr) == 0)
									{
										throw new Win32Exception();
									}
									LogVerbose("Successfully set service preshutdown setting.");
								}
							}
							finally
							{
								// Free the memory used for the Failure Actions and Preshutdown if not null
								Marshal.FreeHGlobal(failureActionsPtr);
								// FreeHGlobal does nothing when given IntPtr.Zero, so this is also
								// safe to call when no preshutdown buffer was allocated.
								Marshal.FreeHGlobal(preshutdownPtr);
							}
						}
					}
					finally
					{
						// Freed last, after the failure actions structure that points to it has
						// been used and released.
						Marshal.FreeHGlobal(actionsPtr);
					}
				}
				finally
				{
					// close the handle to the service
					if (service != IntPtr.Zero)
					{
						ServiceNative.CloseServiceHandle(service);
					}
				}
			}
			finally
			{
				// close the SCM
				if (mgr != IntPtr.Zero)
				{
					ServiceNative.CloseServiceHandle(mgr);
				}
			}
		}

		/// <summary>
		/// Removes the service installer from Installers when the service cannot be opened, so
		/// later steps that go through Installers skip it. OpenService returns zero for any failure
		/// to open, not only when the service is missing.
		/// </summary>
		private void DetectIfTheServiceIsThere(object sender, InstallEventArgs args)
		{
			LogVerbose("Opening Service Control Manager...");
			IntPtr mgr = ServiceNative.OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_CONNECT);

			try
			{
				if (mgr != IntPtr.Zero)
				{
					LogVerbose("Successfully opened Service Control Manager.  Opening DrasaVio service...");
					IntPtr service = ServiceNative.OpenService(mgr, this.serviceInstaller.ServiceName, ServiceAccessRights.SERVICE_CHANGE_CONFIG | ServiceAccessRights.SERVICE_START);

					try
					{
						if (service == IntPtr.Zero)
						{
							// Service is not installed, so don't try to remove it.
							LogVerbose("Service is not installed, don't try to remove it");
							Installers.Remove(this.serviceInstaller);
						}
					}
					finally
					{
						// close the handle to the service
						if (service != IntPtr.Zero)
						{
							ServiceNative.CloseServiceHandle(service);
						}
					}
				}
			}
			finally
			{
				// close the SCM
				if (mgr != IntPtr.Zero)
				{
					ServiceNative.CloseServiceHandle(mgr);
				}
			}
		}

		/// <summary>
		/// Formats the message with string.Format and writes it to the install log only when the
		/// Verbose parameter was true.
		/// </summary>
		private void LogVerbose(string message, params object[] args)
		{
			if (verbose)
			{
				Context.LogMessage(string.Format(message, args));
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
	}
}
