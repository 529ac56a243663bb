using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Permissions;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace Melvator.DrasaVio.Service.Install
{
	public class NonDumbServiceInstaller : ServiceInstaller
	{
		public NonDumbServiceInstaller()
		{
			//wire up our event handlers
			BeforeInstall += new InstallEventHandler(UpdateEventLogInstaller);
			// The log installer is swapped before install, since by AfterInstall the base one
			// would already have run.
			AfterInstall += new InstallEventHandler(SetEventLogSize);
		}

		public String EventLogFile { get; set; }
		public int? EventLogSize  { get; set; }

		private void SetEventLogSize(object sender, InstallEventArgs args)
		{
			if (EventLogSize.HasValue)
			{
				EventLog eventLog = new EventLog();
				eventLog.Source = this.ServiceName;

				// Only raises the size when it is at or below 512 KB, so a larger size set by an
				// administrator is kept.
				if (eventLog.MaximumKilobytes <= 512)
				{
					eventLog.MaximumKilobytes = EventLogSize.Value;
				}
			}
		}

		private void UpdateEventLogInstaller(object sender, InstallEventArgs args)
		{
			// Without a target log file, the stock event log installer is left unchanged.
			if (EventLogFile != null && EventLogFile != "")
			{
				for (int i = 0; i < Installers.Count; i++)
				{
					if (Installers[i] is EventLogInstaller)
					{
						EventLogInstaller logInstaller = Installers[i] as EventLogInstaller;
						// Only the installer for this service's own source is replaced; other
						// event log installers are left as they are.
						if (logInstaller.Source == this.ServiceName)
						{
							if (!(logInstaller is NonDumbEventLogInstaller))
							{
								// OK, this is a dumb one; replace it with a smart one
								this.Context.LogMessage("Updating Event Log installer");
								NonDumbEventLogInstaller newInstaller = new NonDumbEventLogInstaller();
								newInstaller.Source = logInstaller.Source;
								newInstaller.Log = EventLogFile;
								newInstaller.UninstallAction = logInstaller.UninstallAction;

								Installers[i] = newInstaller;
							}
						}
					}
				}
			}
		}

		public override void Install(IDictionary stateSaver)
		{
			try
			{
				try
				{
					// Let the project installer do its job
					base.Install(stateSaver);
				}

				catch (Win32Exception w32ex)
				{
					// Catch Error 1073, ERROR_SERVICE_EXISTS ("The specified service already exists")
					// and treat it as a no-op.  We don't want to punish the service for being reinstalled
					// when it's already there.
					if (w32ex.NativeErrorCode == 1073)
					{
						this.Context.LogMessage("Service was already installed.");
					}
					else
					{
						throw;
					}
				}

			}

			catch (Exception e)
			{
				// Every other failure is logged to the install context before being rethrown, so
				// install logs show it.
				this.Context.LogMessage(e.ToString());
				throw;
			}

		}
	}

}
