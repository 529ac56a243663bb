/*
 * Writes an event sent by a client into an event log under the client-supplied source. The event
 * is written only if its severity meets the effective log threshold in settings. HandleMessage
 * returns an empty message because no response is defined.
 */
using System;
using System.Linq;

using Melvator.DrasaVio;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.Configuration;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service;

using log4net;
using log4net.Ext.EventID;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	public class LogEventMessageHandler : MessageHandlerBase, IMessageHandler, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(LogEventMessageHandler));

		private const string AUDIT_SUBSYSTEM = "LogEvent";

		public override void Dispose()
		{
			base.Dispose();
		}

		public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
		{
			base.HandleMessage(message, context);

			DrasaVioLogEventRequest req = message.LogEventRequestMessage;
			LogEventRequest(req, context); // No response

			return new DrasaVioMessage();
		}

		private void LogEventRequest(DrasaVioLogEventRequest request, IAuthContext context)
		{
			IEventIDLog eventLog = EventIDLogManager.GetLogger(request.EventSource);

			// The threshold is compared with log4net level values, which rise with severity. For
			// example, a threshold equal to Warn's value drops INFO events but writes WARN and
			// ERROR.
			int threshold = Melvator.DrasaVio.Settings.GlobalSettings.GetEffectiveLogThreshold(context.Settings);

			log.DebugFormat("Want to log a {0}, event threshold is {1}", request.EventType, threshold); 

			// Event types other than these three match no case and are dropped silently.
			switch (request.EventType)
			{
			case DrasaVioEventType.INFO:
				if (threshold <= log4net.Core.Level.Info.Value) eventLog.Info((int)request.EventID, request.Message);
				break;
			case DrasaVioEventType.WARN:
				if (threshold <= log4net.Core.Level.Warn.Value) eventLog.Warn((int)request.EventID, request.Message);
				break;
			case DrasaVioEventType.ERROR:
				if (threshold <= log4net.Core.Level.Error.Value) eventLog.Error((int)request.EventID, request.Message);
				break;
			}

			log4net.ThreadContext.Properties["EventID"] = 0; // Stop the eventID being recycled from previous calls
		}
	}
}
