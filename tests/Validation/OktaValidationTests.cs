/*
 * Sends OTPs for the Okta token type straight to a handler from a
 * StandardValidationHandlerFactory, not through the service's dispatch, with an OktaStandIn server
 * on a free local port behind it. The constructor writes that server's data file (an API key, one
 * user, one TOTP factor), loads the settings cache from the shared fixture's store, and adds the
 * URL and key secure settings that point the handler at that server. Validate builds a fresh
 * Context and handler for each call, so only the store and the server carry state between calls.
 * The test shows that a factor becomes a stored key on first use, even with a wrong code, and that
 * its right code is accepted only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melvator.DrasaVio;
using Melvator.DrasaVio.AccessControl;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Service.MessageHandlers;
using Melvator.DrasaVio.Service.Settings;
using Melvator.DrasaVio.Settings;
using OktaServer;
using Xunit;

namespace Security.Tests.Validation
{
    /// <summary>
    /// Okta tokens through the validation handler and the Okta stand-in. The shipped member-server
    /// settings serve no secure strings, so these settings add the two Okta API ones.
    /// </summary>
    [Collection("Service")]
    public class OktaValidationTests : IDisposable
    {
        /// <summary>
        /// TOTP secret in hex; it goes into the factor line and is decoded with Hex.Decode to
        /// compute the expected code, so both sides share one value.
        /// </summary>
        const string Secret = "3132333435363738393031323334353637383930";
        readonly string dataFile = Path.GetTempFileName();
        readonly int port = TestEnvironment.FreePort();
        readonly OktaStandIn okta;
        readonly ServiceFixture service;
        readonly OktaSettings settings = new OktaSettings();
        readonly StandardValidationHandlerFactory factory = new StandardValidationHandlerFactory();
        /// <summary>
        /// A fresh login per instance keeps this test's key apart from keys other tests leave in
        /// the shared store, so the single-key assertions hold.
        /// </summary>
        readonly string login = "okta-" + Guid.NewGuid().ToString("N");

        sealed class OktaSettings : DataStoreCachingSettings
        {
            public readonly Dictionary<string, string> Secure = new Dictionary<string, string>();

            /// <summary>
            /// Serves only names put into Secure; any other name throws KeyNotFoundException.
            /// </summary>
            public override string GetSecureString(string name)
            {
                if (!Secure.ContainsKey(name))
                    throw new KeyNotFoundException();
                return Secure[name];
            }
        }

        /// <summary>
        /// The minimal context the factory and handler need; ProcessMessage throws
        /// NotSupportedException, so a handler that tries to forward a message fails the test.
        /// </summary>
        sealed class Context : IAuthContext
        {
            public IDataStore DataStore { get; set; }
            public ISecurity Security { get; set; }
            public string PrimaryDomainName { get; set; }
            public ISettings Settings { get; set; }

            public DrasaVioMessage ProcessMessage(DrasaVioMessage request)
            {
                throw new NotSupportedException();
            }
        }

        public OktaValidationTests(ServiceFixture service)
        {
            this.service = service;
            // The apikey value must equal the OktaApiKey secure setting set below; the user line
            // ties login to user id 00u9, the factor line ties that id to factor uft9 and the
            // Secret, and the two ids come back joined as the stored key's DescriptiveID.
            File.WriteAllLines(dataFile, new[] { "apikey key123", "user " + login + " 00u9", "factor 00u9 uft9 token:software:totp ACTIVE " + Secret });
            okta = new OktaStandIn(dataFile, port);
            settings.DataStore = service.Store;
            settings.AcquireWriteLock();
            settings.LoadCache();
            settings.ReleaseWriteLock();
            // The URL must use the same port OktaStandIn was started on.
            settings.Secure["OktaApiUrl"] = "http://127.0.0.1:" + port + "/";
            settings.Secure["OktaApiKey"] = "key123";
        }

        public void Dispose()
        {
            factory.Dispose();
            settings.Dispose();
            okta.Dispose();
            File.Delete(dataFile);
        }

        DrasaVioValidationStatus Validate(string code)
        {
            var context = new Context { DataStore = service.Store, Settings = settings, PrimaryDomainName = settings.GetDomainInfo().DomainNameFlat };
            // The OtpString takes the user-name-dash-code form, and the handler is disposed after
            // each request.
            using (var handler = factory.CreateNewMessageHandler(context))
                return handler.HandleMessage(new DrasaVioMessage { ValidationRequestMessage = new DrasaVioValidationRequest { OtpString = login + "-" + code } }, context)
                    .ValidationResponseMessage.Status;
        }

        [Fact]
        public void AnOktaFactorIsAddedOnFirstUseAndItsCodeIsAcceptedOnce()
        {
            byte[] secret = Melvator.YubiAuth.Hex.Decode(Secret);
            string code = OktaStandIn.Totp(secret, OktaStandIn.CurrentStep());
            // One more than the right code, wrapped to six digits: 999999 gives 000000, so it
            // never equals the right code.
            string wrong = ((int.Parse(code) + 1) % 1000000).ToString("D6");

            // Though the code is refused, this first use already adds the factor as a key for
            // login.
            Assert.Equal(DrasaVioValidationStatus.InvalidOtpSuppliedClientError, Validate(wrong));
            var added = Assert.Single(service.Store.RetrieveDrasaVioKeys(login, null, DrasaVioKey.Fields.All));
            Assert.Equal((DrasaVioKey.TokenTypes?)DrasaVioKey.TokenTypes.Okta, added.TokenType);
            Assert.Equal("00u9|uft9", added.DescriptiveID);
            Assert.Equal(DrasaVioValidationStatus.Success, Validate(code));
            // The accepted code is stored as LastValidOtp, and the same code is refused on the
            // next call.
            Assert.Equal(code, service.Store.RetrieveDrasaVioKey(added.PublicId, DrasaVioKey.Fields.LastValidOtp).LastValidOtp);
            Assert.Equal(DrasaVioValidationStatus.InvalidOtpSuppliedClientError, Validate(code));
            // The later uses add no second key.
            Assert.Single(service.Store.RetrieveDrasaVioKeys(login, null, DrasaVioKey.Fields.All));
        }
    }
}
