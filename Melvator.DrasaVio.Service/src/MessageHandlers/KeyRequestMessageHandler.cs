/*
 * Returns a token's AES key to a caller who names the token's owner. The public ID is hashed, and
 * the hash selects a stored record. The record's username and domain must match the request, and
 * the stored wrapped key is then unwrapped with a key built from the public ID. The three private
 * steps pass results through the publicIdHash and userData fields, so they must run in that order.
 * An unknown ID becomes status BadKey and an identity mismatch becomes BadIdentity; any other
 * exception leaves the method.
 */
using System;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.Security;
using Melvator.Util;
using Melvator.YubiAuth;
using log4net;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	/// <summary>
	/// Key request message handler.
	/// </summary>
	public class KeyRequestMessageHandler : KeyMessageHandlerBase
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(KeyRequestMessageHandler));
		/// <summary>
		/// Only the wrapped key and the owner's identity are fetched, so the other stored fields
		/// stay unset on userData.
		/// </summary>
		private const DrasaVioKey.Fields RETRIEVE_FIELDS =
			DrasaVioKey.Fields.AesKey |
			DrasaVioKey.Fields.Username |
			DrasaVioKey.Fields.Domain;
		
		private string publicIdHash;
		private DrasaVioKey userData;

		public override void Dispose ()
		{
			// userData is filled from the store during KeyRequested and stays null when no request
			// ran or the public ID was unknown.
			DisposeUtil.SafeDispose (userData);
			base.Dispose ();
		}

		protected override DrasaVioKeyResponse KeyRequested(DrasaVioKeyRequest request)
		{

			try {
				// First convert the public ID to a hashed value so we can query
				// the data store.
				HashPublicId (request.PublicId);

				// Next, retrieve the user data from the data store
				RetrieveUserData ();

				// Now check that the identity matches that associated with the key
				ValidateIdentity (request.Username, request.Domain);

				// Unwrap the stored AES key.
				DrasaVioKeyResponse response = new DrasaVioKeyResponse ();
				// Ok is set before unwrapping; if the unwrap throws, the exception is not caught
				// here and no response is returned.
				response.Status = DrasaVioKeyStatus.Ok;

				AesKey unwrapKey = CryptoUtil.UnwrapAes128KeyWithAes128(Hex.Decode(userData.AesKey), 16, new AesKey(request.PublicId));
				unwrapKey.Unprotect ();
				try {
					// Clone gives the response its own array, so it does not share the one held by
					// unwrapKey, which is re-protected and disposed in the finally block just
					// after.
					response.AesKey = (byte[])unwrapKey.KeyBytes.Clone ();
				} finally {
					unwrapKey.Protect ();
					unwrapKey.Dispose ();
				}
				return response;
			} catch(UnknownPublicIdException) {				
				DrasaVioKeyResponse response = new DrasaVioKeyResponse ();
				response.Status = DrasaVioKeyStatus.BadKey;

				log.InfoFormat ("Unknown public ID for request: {0}", request);
				return response;
			} catch(AuthenticationException) {				
				DrasaVioKeyResponse response = new DrasaVioKeyResponse ();
				response.Status = DrasaVioKeyStatus.BadIdentity;

				log.InfoFormat ("Authentication exception for request: {0}", request);
				return response;
			}
		}

		////////////////////////////////////////////////////////////////////////
		private void HashPublicId(byte[] publicId) {
			if (log.IsDebugEnabled) {
				log.DebugFormat ("Hashing public ID: {0}", Hex.Encode (publicId));
			}
			
			// The public ID bytes are hashed as given, and this hash is the key used for the data
			// store lookup.
			publicIdHash = CryptoUtil.GetPublicIDHash (publicId);
			log.DebugFormat ("Computed public ID hash: {0}", publicIdHash);
		}

		private void RetrieveUserData() {
			log.DebugFormat ("Retrieving user data for public ID: {0}", publicIdHash);

			userData = Context.DataStore.RetrieveDrasaVioKey (publicIdHash, RETRIEVE_FIELDS);

			if (userData == null) {
				throw new UnknownPublicIdException ("Unknown public ID: " + publicIdHash);
			}
		}

		private void ValidateIdentity(string username, string domain) {
			log.DebugFormat ("Checking identity of request against retrieved user data: {0}/{1} vs. {2}/{3}",
			                domain, username,
			                userData.Domain, userData.Username);
			// Both parts must match, compared case-insensitively in the current culture, so a
			// request for alice/CORP matches a record holding Alice/corp. string.Compare treats
			// two nulls as equal, so a missing name in the request matches a missing stored name.
			if (string.Compare (username, userData.Username, StringComparison.CurrentCultureIgnoreCase) != 0 ||
				string.Compare (domain, userData.Domain, StringComparison.CurrentCultureIgnoreCase) != 0) {
				throw new AuthenticationException ("Identity does not match that associated with key.");
			}
		}
	}
}
