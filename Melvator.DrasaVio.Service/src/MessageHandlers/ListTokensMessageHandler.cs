/*
 * Lists a user's enabled and disabled tokens, optionally filtered by token type. Enabled keys are
 * read from the user's domain, and disabled ones from that domain with a "-Disabled" suffix. A key
 * that lacks a token type gets one inferred from its OATH secret. Each key is then checked against
 * the requested types and turned by KeyToToken into a wire token flagged as enabled or not. The
 * status reports whether any token passed the filter.
 */
using System;
using System.Collections;
using System.Collections.Generic;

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
	public class ListTokensMessageHandler : MessageHandlerBase, IMessageHandler, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ListTokensMessageHandler));

		private const string AUDIT_SUBSYSTEM = "ListTokens";
		/// <summary>
		/// Disabled tokens live under the domain name with this suffix, so domain "corp" becomes
		/// "corp-Disabled".
		/// </summary>
		private const string DISABLE_FORMAT = "{0}-Disabled";

		/// <summary>
		/// OATH_SECRET is fetched only so that a missing token type can be inferred from its
		/// length. KeyToToken never copies it out.
		/// </summary>
		private static DrasaVioKey.Fields RETRIEVE_FIELDS =
			DrasaVioKey.Fields.PUBLIC_ID |
			DrasaVioKey.Fields.COUNTER_UPDATE_TIMESTAMP |
			DrasaVioKey.Fields.LAST_MODIFIED |
			DrasaVioKey.Fields.TOKEN_TYPE |
			DrasaVioKey.Fields.SERIAL_NUMBER |
			DrasaVioKey.Fields.DESCRIPTIVE_ID |
			DrasaVioKey.Fields.OATH_SECRET;

		public override void Dispose()
		{
			base.Dispose();
		}

		public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
		{
			base.HandleMessage(message, context);

			DrasaVioListTokensRequest req = message.ListTokensRequestMessage;
			DrasaVioListTokensResponse resp = ListTokensRequest(req);

			DrasaVioMessage ret = new DrasaVioMessage();
			ret.ListTokensResponseMessage = resp;

			return ret;
		}

		/// <summary>
		/// TokenType must already be set, because .Value throws on a null type. ListTokensRequest
		/// infers the type before calling this.
		/// </summary>
		private DrasaVioToken KeyToToken(DrasaVioKey k)
		{
			DrasaVioToken t = new DrasaVioToken();
			t.ID = k.PublicId;
			t.TokenType = k.TokenType.Value;

			// YubiOTP and U2F tokens are described by their serial number, and every other type by
			// its descriptive ID.
			if (k.TokenType == DrasaVioKey.TokenTypes.YubiOTP ||
				k.TokenType == DrasaVioKey.TokenTypes.U2F)
			{
				t.Description = k.SerialNumber.ToString();
			}
			else
			{
				t.Description = k.DescriptiveID;
			}
			
			// The "o" round-trip format keeps the full date, time and offset information.
			t.LastModified = k.LastModified.ToString("o");
			t.LastUsed = k.CounterUpdateTimestamp.ToString("o");

			return t;
		}

		private DrasaVioListTokensResponse ListTokensRequest(DrasaVioListTokensRequest request)
		{
			DrasaVioListTokensResponse response = new DrasaVioListTokensResponse();

			log.InfoFormat("list request: {0}", request);

			// If tokens to restrict to has not been specified, return all token types
			if (request.RestrictToTokenTypes == null || request.RestrictToTokenTypes.Count == 0)
			{
				// The default list is written into the request itself, so the later Exists calls
				// see it. An empty list therefore behaves like one that names these four types.
				request.RestrictToTokenTypes = new List<DrasaVioTokenType>();
				request.RestrictToTokenTypes.Add(DrasaVioTokenType.YubiOTP);
				request.RestrictToTokenTypes.Add(DrasaVioTokenType.OATH);
				request.RestrictToTokenTypes.Add(DrasaVioTokenType.U2F);
				request.RestrictToTokenTypes.Add(DrasaVioTokenType.DuoDevice);
			}

			// Retrieve enabled tokens
			IList<DrasaVioKey> keys = Context.DataStore.RetrieveDrasaVioKeys(request.Username, request.Domain, RETRIEVE_FIELDS);
			
			// Retrieve disabled tokens
			IList<DrasaVioKey> disableKeys = Context.DataStore.RetrieveDrasaVioKeys(request.Username, string.Format(DISABLE_FORMAT, request.Domain), RETRIEVE_FIELDS);

			// Becomes true once any key from either list passes the filter. A user whose keys are
			// all of excluded types still gets NO_SUCH_TOKENS.
			bool foundTokens = false;

			response.Tokens = new List<DrasaVioToken>();
			if (keys != null)
			{
				foreach (DrasaVioKey k in keys)
				{
					// Fill in missing token types by inference
					if (k.TokenType == null)
					{
						// A secret that is absent or shorter than 40 characters means YubiOTP, and
						// anything longer means Oath. For example, a 40-character secret is
						// inferred as Oath and a 32-character one as YubiOTP. The inferred type is
						// set only on the in-memory key.
						if (k.OathSecret == null || k.OathSecret.Length < 40)
						{
							k.TokenType = DrasaVioKey.TokenTypes.YubiOTP;
						}
						else
						{
							k.TokenType = DrasaVioKey.TokenTypes.Oath;
						}
					}
					// Keys whose type is not in the requested list are skipped without notice.
					if (request.RestrictToTokenTypes.Exists(tt => tt == k.TokenType.Value))
					{
						foundTokens = true;
						DrasaVioToken t = KeyToToken(k);
						t.Enabled = true;
						response.Tokens.Add(t);
					}
				}
			}

			// Disabled keys go through the same inference and filter and are appended after the
			// enabled ones with Enabled set to false.
			if (disableKeys != null)
			{
				foreach (DrasaVioKey k in disableKeys)
				{
					// Fill in missing token types by inference
					if (k.TokenType == null)
					{
						if (k.OathSecret == null || k.OathSecret.Length < 40)
						{
							k.TokenType = DrasaVioKey.TokenTypes.YubiOTP;
						}
						else
						{
							k.TokenType = DrasaVioKey.TokenTypes.Oath;
						}
					}

					if (request.RestrictToTokenTypes.Exists(tt => tt == k.TokenType.Value))
					{
						foundTokens = true;
						DrasaVioToken t = KeyToToken(k);
						t.Enabled = false;
						response.Tokens.Add(t);
					}
				}
			}

			// Both outcomes are audited as Success, and only the message differs.
			if (!foundTokens)
			{
				response.Status = DrasaVioListTokensStatus.NO_SUCH_TOKENS;

				// Audit
				AuditLog.Success(Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "No tokens to list for this user.");
			}
			else
			{
				response.Status = DrasaVioListTokensStatus.SUCCESS;

				// Audit
				AuditLog.Success(Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Successfully listed current tokens.");
			}

			log.InfoFormat("Returning response: {0}", response);

			return response;
		}
	}
}
