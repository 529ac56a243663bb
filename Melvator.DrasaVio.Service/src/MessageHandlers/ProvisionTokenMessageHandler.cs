/*
 * Registers tokens for users. A provisioning request is kept in the request field. If it lacks a
 * public ID, one is taken from its OTP, and the ID is hashed into publicIdHash. The request is
 * then routed by token type: TOTP kinds create an OATH record, while YubiKey requests either
 * create a new record with a wrapped AES key or attach a user to a record that already exists.
 * Every path that stores data also writes an audit entry and, when asked, adds the user to the
 * bootstrap list. The helpers share request, publicIdHash and userData as fields, so HashPublicId
 * must run before any store call.
 */
using System;
using System.Collections.Generic;
using Melvator.DrasaVio;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.Security;
using Melvator.Util;
using Melvator.YubiAuth;
using log4net;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	/// <summary>
	/// The fields below hold the current request's state and are read by the helpers instead of
	/// being passed as arguments; userData is released in Dispose.
	/// </summary>
	public class ProvisionTokenMessageHandler : MessageHandlerBase
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ProvisionTokenMessageHandler));

		/// <summary>
		/// Passed as the subsystem name on every audit entry this handler writes.
		/// </summary>
		protected const string AUDIT_SUBSYSTEM = "ProvisionToken";

		///////////////////////////////////////////////////////////////////////
		// State for this request

		protected DrasaVioProvisionTokenRequest request;
		/// <summary>
		/// Hash of the normalized public ID, used both as the store key and as userData.PublicId.
		/// </summary>
		protected String publicIdHash;
		protected DrasaVioKey userData;
		protected DrasaVioHash hashData;

		//////////////////////////////////////////////////////////////////////
		// Encoding and decoding
		public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
		{
			base.HandleMessage(message, context);
			DrasaVioProvisionTokenRequest request = message.ProvisionTokenRequestMessage;
			DrasaVioProvisionTokenResponse response = ProvisionTokenRequest(request);
			return new DrasaVioMessage { ProvisionTokenResponseMessage = response };
		}

		public override void Dispose()
		{
			DisposeUtil.SafeDispose(userData);
			base.Dispose();
		}

		////////////////////////////////////////////////////////////////////
		// Protected methods
		protected DrasaVioProvisionTokenResponse ProvisionTokenRequest(DrasaVioProvisionTokenRequest request)
		{
			this.request = request;
			log.Debug(request);
			
			// The OTP is used only when no public ID was sent, so an explicit PublicId always
			// wins; a null or empty OTP leaves PublicId null.
			if (this.request.PublicId == null && this.request.Otp != null && this.request.Otp != "")
			{
				this.request.PublicId = GetPublicIdFromOtp(this.request.Otp);
			}

			HashPublicId();

			// Unspecified is folded into None, so later code only has to test for Add.
			if (this.request.BootstrapOperation == DrasaVioBootstrapOperation.Unspecified) {
				this.request.BootstrapOperation = DrasaVioBootstrapOperation.None;
			}


			// Example: TokenType Yubi with ProvisionType NextAvailable goes to SetUpNewYubiToken.
			// Yubi with any other provision type leaves the inner switch and, like an unlisted
			// token type, gets BadParameter.
			switch (request.TokenType) {
				case DrasaVioTokenType.TOTP:
				case DrasaVioTokenType.TOTP_GLOBAL:
				case DrasaVioTokenType.TOTP_OANDA:
				case DrasaVioTokenType.TOTP_RECOVERY:
					return SetUpNewOathToken();
				case DrasaVioTokenType.Yubi:
					switch (request.ProvisionType) {
						case DrasaVioProvisionTokenType.NextAvailable:
							return SetUpNewYubiToken ();
						case DrasaVioProvisionTokenType.AssociateExisting:
							return AssociateExistingYubiKey ();
					}
					break;
			}

			return new DrasaVioProvisionTokenResponse { Status = DrasaVioProvisionStatus.BadParameter };
		}

		////////////////////////////////////////////////////////////////////
		// Helper methods
		private void RetrieveUserData()
		{
			log.DebugFormat ("Retrieving user data for public ID: {0}", publicIdHash);
			// Leaves userData null when the hash has no record; AssociateExistingYubiKey checks
			// for that.
			userData = Context.DataStore.RetrieveDrasaVioKey(
				publicIdHash,
				DrasaVioKey.Fields.Domain |DrasaVioKey.Fields.Username |DrasaVioKey.Fields.AesKey);
		}
		private void CreateUserData()
		{
			log.DebugFormat ("Creating new user data for public ID: {0}", userData.PublicId);
			// The complement mask stores every field except Timestamp and OathCounter, so this
			// create never writes those two.
			Context.DataStore.CreateDrasaVioKey(userData.PublicId, userData,
				~(DrasaVioKey.Fields.Timestamp |
				DrasaVioKey.Fields.OathCounter));
		}
		protected void StoreUserData(DrasaVioKey.Fields fieldsToStore)
		{
			log.DebugFormat ("Storing user data for public ID: {0}", userData.PublicId);
			// Writes only the fields in the mask, keyed by userData.PublicId, which the caller
			// must already have set to publicIdHash.
			Context.DataStore.StoreDrasaVioKey(
				userData.PublicId, userData, fieldsToStore
				);
		}

		private byte[] GetPublicIdFromOtp(string otp)
		{
			log.DebugFormat ("Splitting OTP string.");
			// ModHex.Decode returns an array of byte arrays and only the first is used;
			// SplitYubiString separates its public ID from the remaining data, which is discarded.
			byte[][] otpBytes = ModHex.Decode(otp);

			byte[] publicId;
			byte[] data;

			YubiTokenDecoder.SplitYubiString(otpBytes[0], out publicId, out data);
			return publicId;
		}

		private void HashPublicId()
		{
			String publicIdHex = Hex.Encode (request.PublicId);
			
			if (log.IsDebugEnabled) {
				log.DebugFormat ("Hashing public ID: {0}", publicIdHex);
			}

			// The hex form is normalized for the HotpFiveBytePublic class and decoded back before
			// hashing, so the hash is taken over the normalized bytes rather than over the bytes
			// as sent.
			publicIdHash = CryptoUtil.GetPublicIDHash (Hex.Decode (YubiTokenDecoder.NormalizePublicId (publicIdHex, ModHexClass.HotpFiveBytePublic)));
			log.DebugFormat ("Computed public ID hash: {0}", publicIdHash);
		}


		/**********************************************************************/
		/* Protected methods that may be overriden in subclasses.             */
		/**********************************************************************/

		protected AesKey GetAesProtectionKey()
		{
			// Built from the request's public ID; callers own the returned key and dispose it.
			return new ProtectedAesKey (request.PublicId, false);
		}

		protected virtual DrasaVioProvisionTokenResponse AssociateExistingYubiKey()
		{
			// First we need to retrieve user data so we can tell whether this
			// key is associated with another user already.
			RetrieveUserData ();

			if (userData == null) {
				// That's weird.  The client wants to associate with a key that doesn't
				// even exist in our data store.  Don't do this.
				log.Error("Asked to associate an existing YubiKey that didn't exist");
				// A missing record means there is nothing to associate, so BadParameter is
				// returned and nothing is stored.
				return new DrasaVioProvisionTokenResponse {Status = DrasaVioProvisionStatus.BadParameter};
			}

			// Ensure the public ID is part of the data, otherwise the store operation
			// will fail.
			userData.PublicId = publicIdHash;

			// RetrieveUserData does not request the PublicId field, hence the assignment just
			// before this block; StoreUserData keys its write on that value.
			try
			{
				// Check if this token already has an associated user.
				if (userData.Username != null || userData.Domain != null) {
					// Any username or domain on the record counts as taken, even one equal to the
					// requester's. The audit entry carries the ModHex public ID in the username
					// slot, and the catch below turns the thrown exception into AlreadyAssociated.
					AuditLog.Failure(Context, AUDIT_SUBSYSTEM, ModHex.Encode(request.PublicId),
						request.Domain, "This key is already associated to a user");

					log.DebugFormat ("User {0}/{1} tried to associate to key {2} which is already associated to user {3}/{4}",
						request.Domain, request.Username, ModHex.Encode(request.PublicId),
						userData.Domain, userData.Username);

					throw new AuthenticationException ("Tried to associate to an already associated key");
				}

				// Set the user name and domain.
				userData.Domain = request.Domain;
				userData.Username = request.Username;

				// Store the new association.
				this.StoreUserData(DrasaVioKey.Fields.Username | DrasaVioKey.Fields.Domain);

				// And release the response.
				DrasaVioProvisionTokenResponse response = new DrasaVioProvisionTokenResponse ();
				response.Status = DrasaVioProvisionStatus.Ok;

				AuditLog.Success(Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Token associated.");

				// The bootstrap add runs only after the association is stored, so
				// BootstrapMultiple reports a failed add while the token stays associated.
				if (request.BootstrapOperation == DrasaVioBootstrapOperation.Add && !Context.DataStore.AddUserToBootstrap (request.Username, request.Domain)) {
					response.Status = DrasaVioProvisionStatus.BootstrapMultiple;
				}
				return response;
			}
			catch (AuthenticationException) {
				// Any AuthenticationException raised in the try block becomes AlreadyAssociated;
				// other exceptions leave the method.
				return new DrasaVioProvisionTokenResponse { Status = DrasaVioProvisionStatus.AlreadyAssociated };

			}
		}

		protected virtual DrasaVioProvisionTokenResponse SetUpNewYubiToken()
		{
			log.Info("Setting up new token.");

			// So the user data is brand new.  We just need to fill it in with our values.
			using (AesKey key = GetAesProtectionKey ()) {
				// The record is built inside the using block, so the protection key from
				// GetAesProtectionKey is disposed as soon as the token key has been wrapped.
				userData = new DrasaVioKey ();
				userData.PublicId = publicIdHash;

				// We wrap the AES key so that it's protected with a static key before
				// we store it.  This makes sure that the actual token AES key never
				// sits around in plaintext in our data store.
				userData.AesKey = Hex.Encode (CryptoUtil.WrapAes128KeyWithAes128 (
						request.AesKey, key));
				userData.Username = request.Username;
				userData.Domain = request.Domain;
				userData.OtpCounter = 0;
				userData.Timestamp = 0;

				// A null or empty secret leaves ChallengeSecret unset rather than storing an empty
				// hex string.
				if (request.ChallengeResponseSecret != null && request.ChallengeResponseSecret.Length > 0) {
					userData.ChallengeSecret = Hex.Encode (request.ChallengeResponseSecret);
				} 

				// Zero is treated as no serial number, so the field stays unset.
				if (request.SerialNumber != 0) {
					userData.SerialNumber = (int)request.SerialNumber;
				}
			}

			// And commit it to the data store.
			CreateUserData ();

			// The audit and the response follow CreateUserData, so an exception from the create
			// produces neither.
			AuditLog.Success(Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "New token provisioned.");

			DrasaVioProvisionTokenResponse response = new DrasaVioProvisionTokenResponse ();
			response.Status = DrasaVioProvisionStatus.Ok;

			if (request.BootstrapOperation == DrasaVioBootstrapOperation.Add && !Context.DataStore.AddUserToBootstrap (request.Username, request.Domain)) {
				response.Status = DrasaVioProvisionStatus.BootstrapMultiple;
			}
			return response;
		}
		protected virtual DrasaVioProvisionTokenResponse SetUpNewOathToken()
		{
			log.Info("Setting up new oath token.");

			DrasaVioProvisionTokenResponse resp = new DrasaVioProvisionTokenResponse ();
			// userData is replaced at once, so Dispose releases this new object even when an
			// existing record stops the create.
			userData = new DrasaVioKey ();

			// First check if we already have an association for this token - that means
			// we cannot create a new one.
			DrasaVioKey userDataExisting = Context.DataStore.RetrieveDrasaVioKey (publicIdHash,
				DrasaVioKey.Fields.Username|DrasaVioKey.Fields.Domain);

			// Applies only to a recovery token whose hash is not yet stored. Every key of the same
			// username and domain that is also a recovery token with an equal DescriptiveID is
			// removed first.
			if (userDataExisting == null && request.TokenType == DrasaVioTokenType.TOTP_RECOVERY) {
				// Check for old recovery tokens, after users have used a token to recover their password, or recovered
				// their ADSI, their old token should be removed from the DrasaVio database.
				// This implementation is to support the old offline recovery protocol, when removal did not happen like this.
				// This query doesn't catch everything, as a unique constraint doesn't exist in the database.
				IList<DrasaVioKey> allKeys = Context.DataStore.RetrieveDrasaVioKeys (request.Username, request.Domain, DrasaVioKey.Fields.PublicId
					| DrasaVioKey.Fields.TokenType
					| DrasaVioKey.Fields.DescriptiveID);
				if (allKeys != null) {
					foreach (DrasaVioKey data in allKeys) {
						// DescriptiveID is compared with ==, so a null DescriptiveID in the
						// request matches a stored null.
						if (data.TokenType.HasValue && data.TokenType.Value == DrasaVioKey.TokenTypes.TOTP_RECOVERY && data.DescriptiveID == request.DescriptiveID) {
							log.DebugFormat ("Removing stale recovery token {0}\\{1}: {2}", 
								data.Domain, data.Username, data.DescriptiveID);
							// Removal is keyed by each listed key's PublicId, which is why
							// PublicId is among the requested fields.
							Context.DataStore.RemoveDrasaVioKey (data.PublicId);
						}
					}
				}
			}

			if (userDataExisting != null) {
				log.InfoFormat ("Oath token already exists {0}\\{1}", userDataExisting.Domain, userDataExisting.Username);

				// Worked case: a TOTP_GLOBAL hash stored for bob/CORP and requested by alice/CORP
				// is removed and re-created for alice. That ends with Ok, because the create block
				// below overwrites the AlreadyAssociated status. If bob requests it again as
				// BOB/corp, the names match ignoring case, nothing is stored, and the reply is
				// AlreadyAssociated with no audit entry.
				if (request.TokenType == DrasaVioTokenType.TOTP_GLOBAL) {
					// This is fine, we're going to ignore that we've already bound it to another user because global sharable key is special
					if (!userDataExisting.Domain.Equals (request.Domain, StringComparison.InvariantCultureIgnoreCase) ||
						!userDataExisting.Username.Equals (request.Username, StringComparison.InvariantCultureIgnoreCase)) {
						// We're going to bind it to a new user now and forget the old associatin - this will overwrite the association.
						log.InfoFormat ("Global offline token used to be assigned to another user. Forget that record and set it up again");
						Context.DataStore.RemoveDrasaVioKey (publicIdHash);
						userDataExisting = null;
					}
				} else {
					// Other token types never replace an existing record, and only they get a
					// failure audit here.
					AuditLog.Failure (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain,  "Key already associated.");
				}

				resp.Status = DrasaVioProvisionStatus.AlreadyAssociated;
			}
			
			if (userDataExisting == null) {
				// Fill in our values
				userData.PublicId = publicIdHash;

				// NO AES key
				userData.AesKey = "00000000000000000000000000000000";

				userData.Username = request.Username;
				userData.Domain = request.Domain;
				userData.OtpCounter = 0;
				userData.Timestamp = 0;

				userData.OathSecret = Hex.Encode(request.OathSecret);
				userData.OathDrift = request.OathDrift;

				userData.TokenType = request.TokenType;
				userData.TokenAlgorithm = request.TokenAlgorithm;

				// Timestamp is set above but is not in this mask, so it is not written; the
				// optional fields are OR-ed in only when the request carries them.
				DrasaVioKey.Fields fieldsToStore = (
					DrasaVioKey.Fields.AesKey |
					DrasaVioKey.Fields.Domain |
					DrasaVioKey.Fields.OathDrift |
					DrasaVioKey.Fields.OathSecret |
					DrasaVioKey.Fields.OtpCounter |
					DrasaVioKey.Fields.TokenType |
					DrasaVioKey.Fields.TokenAlgorithm |
					DrasaVioKey.Fields.Username);

				// Optional values
				if (request.DescriptiveID != null) {
					userData.DescriptiveID = request.DescriptiveID;
					fieldsToStore |= DrasaVioKey.Fields.DescriptiveID;
				} 

				if (request.OathInterval.HasValue) {
					userData.OathInterval = request.OathInterval.Value;
					fieldsToStore |= DrasaVioKey.Fields.OathInterval;
				}


				// Store it
				Context.DataStore.CreateDrasaVioKey(userData.PublicId, userData, fieldsToStore);

				AuditLog.Success (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, String.Format("New {0} token provisioned.", request.TokenType.ToString()));

				resp.Status = DrasaVioProvisionStatus.Ok;

				// As with YubiKeys, the record is already created when a failed bootstrap add
				// turns the status into BootstrapMultiple.
				if (request.BootstrapOperation == DrasaVioBootstrapOperation.Add && !Context.DataStore.AddUserToBootstrap (request.Username, request.Domain)) {
					resp.Status = DrasaVioProvisionStatus.BootstrapMultiple;
				}
			}
			return resp;
		}
	}
}
