using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.ServiceProcess;

namespace Melvator.DrasaVio.Service.Install
{
	public class NonDumbServiceProcessInstaller : ServiceProcessInstaller
	{
		public override void Uninstall(IDictionary savedState)
		{
			try
			{
				try
				{
					// let everyone else do their uninstall job
					base.Uninstall(savedState);
				}
				catch (Win32Exception w32ex)
				{
					this.Context.LogMessage("Caught win32exception " + w32ex.NativeErrorCode.ToString());

					// Catch Error 1060, ERROR_SERVICE_DOES_NOT_EXIST ("The specified service does not exist as an installed
					// service") and treat it as a no-op.  We don't want to punish the service for being uninstalled
					// twice.
					if (w32ex.NativeErrorCode == 1060)
					{
						this.Context.LogMessage("Service is not installed.");
					}
					else
					{
						throw;
					}
				}
			}
			catch (Exception e)
			{
				this.Context.LogMessage("Caught exception " + e.ToString());
				throw;
			}
		}
	}

}
