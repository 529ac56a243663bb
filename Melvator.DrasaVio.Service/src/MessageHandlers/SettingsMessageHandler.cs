/*
 * Answers settings requests in one of four ways, tried in order. First comes a not-modified check
 * against the caller's hash or revision, then a full dump of every stored setting, then an IP
 * range check against a named setting, and last a single setting lookup. The full dump is cached
 * in static fields shared by all instances, keyed on the store's revision hash and guarded by a
 * reader-writer lock. It may carry a gzip copy of itself, which EditCachedResponse keeps or drops
 * for each caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Util;
using Melvator.Util;
using log4net;
using ProtoBuf;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
	/// <summary>
	/// Settings message handler.   Actually doesn't deal with messages direcly, since
	/// we just use the parts of the protocol the underlying message handler base
	/// recognizes.
	/// </summary>
	public class SettingsMessageHandler : SettingsMessageHandlerBase
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(SettingsMessageHandler));

		public const string REVISION_NUMBER = "RevisionNumber";
		public const string REVISION_HASH = "RevisionHash";
		/// <summary>
		/// Static, so one lock protects CachedHash and CachedResponse for all handler instances.
		/// </summary>
		private static ReaderWriterLockSlim CacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
		private static String CachedHash = String.Empty;
		private static DrasaVioSettingsResponse CachedResponse = new DrasaVioSettingsResponse();

		public override void Dispose ()
		{
			base.Dispose ();
		}

		/// <summary>
		/// Processes the request.
		/// </summary>
		/// <returns>The request.</returns>
		/// <param name="request">Request.</param>
		protected override DrasaVioSettingsResponse SettingsRequested(
			DrasaVioSettingsRequest request
		) {
			// Our response object
			DrasaVioSettingsResponse response = new DrasaVioSettingsResponse();
			// Error remains the status when no branch sets another, for example a request with no
			// setting name and none of the other options.
			response.Status = DrasaVioSettingsResponseStatus.Error;

			// First compare the request's if not hash (or revision if not hash is not specified)
			// then compare to the the current settings to see if they're the same
			if (!String.IsNullOrEmpty (request.IfNotHash)) {
				// The hash test takes precedence over the revision test. It is a prefix match, so
				// a caller that sends only the first characters of the current hash still gets
				// NotModified.
				var myHash = Context.DataStore.GetSettingsRevisionHash ();
				log.DebugFormat ("Compare my hash {0} to (startswith) {1}", myHash, request.IfNotHash);
				if (myHash.StartsWith(request.IfNotHash)) {
					response.Status = DrasaVioSettingsResponseStatus.NotModified;
					return response;
				}
			} else if (request.IfNotRevision != null) {
				var myRevision = Context.DataStore.GetSettingsLocalCommitNumber ();
				log.DebugFormat ("Compare my revision {0} to {1}", myRevision, request.IfNotRevision.Value);
				if (myRevision == request.IfNotRevision.Value) {
					response.Status = DrasaVioSettingsResponseStatus.NotModified;
					return response;
				}
			}

			// Next, we check if the request was for all settings
			if (request.AllSettings != null && request.AllSettings.Value) {
				// Both revision and hash are read before the cache test, but the revision is used
				// only when the dump is rebuilt.
				var currentRevision = Context.DataStore.GetSettingsLocalCommitNumber();
				log.DebugFormat("Retrieve all settings");
				

				// Query the data store for its revision hash
				String currentHash = Context.DataStore.GetSettingsRevisionHash();

				// Use a cached version if we can.
				using (Locker l = Locker.ReadLock(CacheLock)) {
					// A hit clones the cached response and trims it for this caller without
					// reading settings from the store again.
					if (currentHash == CachedHash) {
						response = CachedResponse.Clone();
						return EditCachedResponse(request, response);
					}
				}
				// Our status
				response.Status = DrasaVioSettingsResponseStatus.Ok;

				// Retrieve the list of settings.
				IList < String > settings = Context.DataStore.ListSettings();
				// Each entry is itself a response object, used as a name/value pair.
				response.SettingPairs = new List < DrasaVioSettingsResponse >();

				// Now for each, retrieve their value from the data store, and add it to the response
				foreach (String s in settings) {
					// skip the revision number, it is appended below
					if (s != REVISION_NUMBER) {
						// RevisionNumber is skipped in this loop because its value comes from
						// GetSettingsLocalCommitNumber and is appended once after the loop.
						DrasaVioSettingsResponse setResponse = new DrasaVioSettingsResponse();
						setResponse.SettingName = s;
						setResponse.SettingValue = Context.DataStore.RetrieveSetting(s).Value;
						response.SettingPairs.Add(setResponse);
					}
				}

				var revisionResponse = new DrasaVioSettingsResponse();
				revisionResponse.SettingName = REVISION_NUMBER;
				revisionResponse.SettingValue = currentRevision.ToString();
				response.SettingPairs.Add(revisionResponse);

				var tagResponse = new DrasaVioSettingsResponse();
				tagResponse.SettingName = REVISION_HASH;
				tagResponse.SettingValue = currentHash;
				response.SettingPairs.Add(tagResponse);

				// Find out if the compressed version is smaller.
				using (var compressed = new MemoryStream()) {
					using (var gzip = new GZipStream(compressed, CompressionLevel.Optimal)) {
						using (var uncompressed = new MemoryStream()) {
							// The whole response, pairs included, is serialized with protobuf and
							// then gzipped.
							Serializer.Serialize(uncompressed, response);
							var uncomressedBytes = uncompressed.ToArray();
							uncompressed.Position = 0;
							uncompressed.CopyTo(gzip);
							// Closing the gzip stream writes its remaining data into compressed,
							// and MemoryStream.ToArray still works after the stream is closed;
							// SettingPairsGZ is filled only when the compressed bytes are no
							// longer than the plain ones.
							gzip.Close();
							if (compressed.ToArray().Length <= uncomressedBytes.Length) {
								response.SettingPairsGZ = compressed.ToArray();
							}
						}
					}
				}

				// Add to cache
				using (var l = Locker.WriteLock(CacheLock)) {
					// Published under the write lock; two requests that miss at the same time both
					// rebuild, and the later write wins.
					CachedHash = currentHash;
					CachedResponse = response.Clone();
				}

				// The per-caller trim is applied after the cache has been written.
				return EditCachedResponse(request, response);
				
			}

			// Check if caller wants to check something else against our local settings...
			if (request.IPAddressCheck != null && request.IPAddressCheck.Length > 0) {
				log.DebugFormat("Check cached setting {0} to see if IP {1} is within its ranges", request.SettingName, ByteUtil.ToSafeHexString(request.IPAddressCheck));
				// IPAddress(byte[]) accepts only 4- or 16-byte arrays and throws ArgumentException
				// otherwise, which is not caught here.
				if (Context.Settings.MatchesIPAddressRangeList(request.SettingName, new IPAddress(request.IPAddressCheck))) {
					response.Status = DrasaVioSettingsResponseStatus.Matched;
				} else {
					response.Status = DrasaVioSettingsResponseStatus.Missing;
				}
				return response;
			}

			log.DebugFormat("Retrieving setting from cache: {0}", request.SettingName);

			// Our setting name
			response.SettingName = request.SettingName;

			// Retrieve the setting
			if (request.SettingName != null && request.SettingName.Length > 0) {
				// A missing setting raises KeyNotFoundException, which becomes NotFound with a
				// null value; a null or empty name skips the lookup and keeps status Error.
				try {
					response.SettingValue = Context.Settings.GetString(request.SettingName);
					response.Status = DrasaVioSettingsResponseStatus.Ok;

				} catch(KeyNotFoundException) {
					response.SettingValue = null;
					response.Status = DrasaVioSettingsResponseStatus.NotFound;
				}
			}

			return response;
		}

		/// <summary>
		/// Sends only one form of the pairs: the gzip bytes when the caller set SupportGZ true and
		/// they exist, otherwise the plain list. Example: if SupportGZ is true but compression was
		/// not smaller, SettingPairsGZ is null and the plain list is kept.
		/// </summary>
		private DrasaVioSettingsResponse EditCachedResponse(DrasaVioSettingsRequest request, DrasaVioSettingsResponse response) {
			if (request.SupportGZ.HasValue && request.SupportGZ.Value && response.SettingPairsGZ != null) {
				response.SettingPairs = null;
			} else {
				response.SettingPairsGZ = null;
			}

			return response;
		}
	}
}
