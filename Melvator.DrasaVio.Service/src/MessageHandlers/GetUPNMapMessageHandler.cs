/*
 * Maps a user principal name to a domain and username pair. The data store's cached mapping is
 * tried first. On a miss, the username normalization in settings serves as a fallback, and its
 * result counts only when it yields a non-empty domain and a username that differs from the UPN.
 * Every outcome is audited, and the handler keeps no state between calls.
 */
using System;
using System.Linq;
using System.Runtime.Caching;

using Melvator.DrasaVio;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.Configuration;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service;

using log4net;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	public class GetUPNMapMessageHandler : MessageHandlerBase, IMessageHandler, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(GetUPNMapMessageHandler));

		private const string AUDIT_SUBSYSTEM = "GetUPNMap";
		
		public override void Dispose()
		{
			base.Dispose();
		}

		public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
		{
			base.HandleMessage(message, context);

			DrasaVioGetUPNMapRequest req = message.GetUPNMapRequest;
			DrasaVioGetUPNMapResponse resp = GetUPNMapRequest(req);

			DrasaVioMessage ret = new DrasaVioMessage();
			ret.GetUPNMapResponse = resp;

			return ret;
		}

		private DrasaVioGetUPNMapResponse GetUPNMapRequest(DrasaVioGetUPNMapRequest request)
		{
			log.InfoFormat("Looking up request: {0}", request);
			
			// Created up front because every branch fills in the same response object.
			DrasaVioGetUPNMapResponse response = new DrasaVioGetUPNMapResponse();

			// Check cache
			string domain; string username;
			// The cache hit comes back through the out parameters. On a miss the same variables
			// are overwritten by normalization.
			if (Context.DataStore.RetrieveCachedUPNMapping(request.Find.UPN, out domain, out username))
			{
				response.Status = DrasaVioLookupStatus.FOUND;
				response.Found = new DrasaVioUPNPair();
				response.Found.Domain = domain;
				response.Found.Username = username;

				// Audit
				AuditLog.Success(Context, AUDIT_SUBSYSTEM, username, domain, "Successfully mapped UPN to username");
			}
			else
			{
				// Try windows cache
				
				// Normalize the UPN, to get a windows username
				string upn; string fqdnDomain;
				Context.Settings.NormalizeUsername(null, request.Find.UPN, out domain, out username, out upn, out fqdnDomain);
				
				// Success, if the normalized username differs from the UPN.
				// Need to check domain here too, because normalization always returns a domain,
				// even when one wasn't found in settings. Hence domain will always be non-empty
				if (domain != null && domain != string.Empty && username != request.Find.UPN)
				{
					response.Status = DrasaVioLookupStatus.FOUND;
					response.Found = new DrasaVioUPNPair();
					response.Found.Domain = domain;
					response.Found.Username = username;
	
					// Audit
					AuditLog.Success(Context, AUDIT_SUBSYSTEM, username, domain, "Successfully mapped UPN to username via windows logon cache");
				}
				else
				{
					// Found stays unset on this path, so callers must check Status before reading
					// it.
					response.Status = DrasaVioLookupStatus.NOT_FOUND;
	
					// Audit
					AuditLog.Failure(Context, AUDIT_SUBSYSTEM, request.Find.UPN, "", "Could not map UPN to username");
				}
			}

			log.InfoFormat("Returning response: {0}", response);

			return response;
		}
	}
}
