using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;

namespace Melvator.DrasaVio.Service.Install
{
	public class NonDumbEventLogInstaller : EventLogInstaller
	{
		public override void Install(IDictionary stateSaver)
		{
			// If our Source exists, make sure it's still bound to our Log
			if (EventLog.SourceExists(this.Source))
			{
				// "." means the local machine.
				string ourLog = EventLog.LogNameFromSourceName(this.Source, ".");
				if (ourLog != this.Log)
				{
					String newLog = this.Log;

					this.Context.LogMessage(
						string.Format("Want to move log source from {0} to {1}; uninstall old one", ourLog, newLog));

					// uninstall the "old" one first (after we've saved off enough info to reinstall
					// things)
					stateSaver["RemoveBeforeInstall"] = true;
					stateSaver["OldFile"] = ourLog;

					// The source must be deleted before base.Install can bind it to a different
					// log.
					EventLog.DeleteEventSource(this.Source);
				}
			}

			// install the source & log
			base.Install(stateSaver);
		}
	}
}
