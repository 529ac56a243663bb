/*
 * Drives the account request handlers of the running service end to end. Each test wraps one
 * request in a DrasaVioMessage and sends it through the shared ServiceFixture, then checks the
 * reply. Where a handler writes to storage, the test also seeds or reads the fixture's registry
 * store directly. Every user name, UPN and serial comes from NewId or random bytes, so tests
 * sharing the one store never meet each other's data. The Service collection puts these tests in
 * one xUnit collection with the other handler and window tests, so they share the fixture and do
 * not run in parallel with one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.WindowsRegistry;
using Melvator.DrasaVio.Protocol;
using Melvator.Security;
using Melvator.Util;
using Xunit;
using static Security.Tests.Handlers.HandlerTestKit;

namespace Security.Tests.Handlers
{
    [Collection("Service")]
    public class AccountHandlerTests
    {
        readonly ServiceFixture service;
        /// <summary>
        /// The fixture's store itself, used to seed tokens and to see what a handler wrote without
        /// going through another handler.
        /// </summary>
        readonly RegistryDataStore store;

        public AccountHandlerTests(ServiceFixture service)
        {
            this.service = service;
            store = service.Store;
        }

        [Fact]
        public void AStoredUpnMappingIsFoundAndAnUnknownUpnIsNot()
        {
            // The UPN is derived from the fresh user name, so each run maps a UPN that no earlier
            // run stored.
            string user = "upn-" + NewId(), upn = user + "@corp.example";
            Assert.Null(service.Send(new DrasaVioMessage { SetUPNMapRequest = new DrasaVioSetUPNMapRequest { Store = new DrasaVioUPNPair { UPN = upn, Domain = "CORP", Username = user } } }).ErrorMessage);
            // A lookup sends only the UPN in Find; on a hit, the mapped domain and user come back
            // in Found.
            Func<string, DrasaVioGetUPNMapResponse> find = name => service.Send(new DrasaVioMessage { GetUPNMapRequest = new DrasaVioGetUPNMapRequest { Find = new DrasaVioUPNPair { UPN = name } } }).GetUPNMapResponse;

            var found = find(upn);
            Assert.Equal(DrasaVioLookupStatus.FOUND, found.Status);
            Assert.Equal("CORP\\" + user, found.Found.Domain + "\\" + found.Found.Username);
            // Prefixing "x" makes a UPN that was never stored, which comes back as NOT_FOUND
            // rather than as an error.
            Assert.Equal(DrasaVioLookupStatus.NOT_FOUND, find("x" + upn).Status);
        }

        /// <summary>
        /// The registry store keeps no computers or user PINs (the directory store does): these
        /// requests reach their handler and then the store, whose refusal comes back as error 1.
        /// </summary>
        [Fact]
        public void ComputerAndPinRequestsReachTheStore()
        {
            // Each pair names the store method expected to throw. Both PIN requests end in
            // RetrieveUserPin, and the computer-location update ends in RetrieveComputer, so the
            // set handlers reach the store through a retrieve call.
            var requests = new (string, DrasaVioMessage)[]
            {
                ("RetrieveUserPin", new DrasaVioMessage { GetUserPinRequestMessage = new DrasaVioGetUserPinRequest { Domain = "CORP", Username = "pin" } }),
                ("RetrieveUserPin", new DrasaVioMessage { SetUserPinRequestMessage = new DrasaVioSetUserPinRequest { Domain = "CORP", Username = "pin", Hash = "h", Length = 4 } }),
                ("RetrieveComputers", new DrasaVioMessage { GetComputersRequestMessage = new DrasaVioGetComputersRequest { IPAddress = new byte[] { 10, 0, 0, 1 } } }),
                ("RetrieveComputer", new DrasaVioMessage { SetComputerLocationMessage = new DrasaVioSetComputerLocation { ComputerName = "PC1", IPAddress = new byte[] { 10, 0, 0, 1 } } }),
            };
            foreach (var (storeMethod, request) in requests)
            {
                DrasaVioMessage reply = null;
                // Logged returns the events raised while the request runs. Exactly one of them
                // must carry an exception, and its TargetSite is the store method that threw.
                // reply is assigned inside the lambda because Logged takes an action.
                var error = Logged(() => reply = service.Send(request)).Single(e => e.ExceptionObject != null).ExceptionObject;
                // The handler turns the store's exception into an error reply with code 1.
                Assert.Equal(1L, reply.ErrorMessage.Code);
                Assert.IsType<NotImplementedException>(error);
                Assert.Equal(storeMethod, error.TargetSite.Name);
            }
        }

        [Fact]
        public void DpapiKeysAreStoredForAUserAndFoundByUserSerialOrOtp()
        {
            string user = "dp-" + NewId();
            // A random 32-bit serial keeps this test's DPAPI entry apart; serial + 1 below is
            // taken as a serial no entry uses.
            uint serial = BitConverter.ToUInt32(RandomBytes(4), 0);
            byte[] publicId = RandomBytes(6);
            // Two tokens for the same user, one GLOBAL_OATH_TOTP and one Oath, to show which of
            // them ClearOfflineKeys removes.
            string global = store.Seed(new DrasaVioKey { Username = user, Domain = "CORP", TokenType = DrasaVioKey.TokenTypes.GLOBAL_OATH_TOTP });
            string oath = store.Seed(new DrasaVioKey { Username = user, Domain = "CORP", TokenType = DrasaVioKey.TokenTypes.Oath });

            Assert.Null(service.Send(new DrasaVioMessage
            {
                SetDpapiKeysRequestMessage = new DrasaVioSetDpapiKeysRequest
                {
                    Domain = "CORP", Username = user, CommonChallenge = new byte[] { 1, 2, 3 }, ClearOfflineKeys = true,
                    SerialNumbersAndResponses = new List<DrasaVioDpapiKeyPair> { new DrasaVioDpapiKeyPair { SerialNumber = serial, Response = new byte[] { 9, 9 } } },
                    // A 6-byte public ID is stored under the hash of its 16-byte, zero-padded form.
                    PublicIDHashesAndResponses = new List<DrasaVioDpapiKeyPair> { new DrasaVioDpapiKeyPair { PublicIDHash = CryptoUtil.GetPublicIDHash(publicId.Concat(new byte[10]).ToArray()), Response = new byte[] { 8, 8 } } },
                }
            }).ErrorMessage);
            // With ClearOfflineKeys set, the user's GLOBAL_OATH_TOTP token is gone while the Oath
            // token stays.
            Assert.Null(store.RetrieveDrasaVioKey(global, DrasaVioKey.Fields.Username));
            Assert.NotNull(store.RetrieveDrasaVioKey(oath, DrasaVioKey.Fields.Username));

            Func<DrasaVioRetrieveDpapiKeyRequest, DrasaVioRetrieveDpapiKeyResponse> retrieve = r => service.Send(new DrasaVioMessage { RetrieveDpapiKeyRequestMessage = r }).RetrieveDpapiKeyResponseMessage;
            // The user lookup matches an upper-cased user name and a lower-case domain against the
            // stored values.
            var byUser = retrieve(new DrasaVioRetrieveDpapiKeyRequest { Username = user.ToUpperInvariant(), Domain = "corp" });
            Assert.Equal(DrasaVioRetrieveDpapiKeyStatus.KEY_FOUND, byUser.Status);
            // Found by user, only the status comes back; no response is returned.
            Assert.Null(byUser.Response);
            Assert.Equal(DrasaVioRetrieveDpapiKeyStatus.UNKNOWN_KEY, retrieve(new DrasaVioRetrieveDpapiKeyRequest { Username = user + "x", Domain = "CORP" }).Status);

            // By serial, the reply carries the owner's name, the common challenge (bytes 1, 2, 3
            // as "010203") and that serial's own response (9, 9).
            var bySerial = retrieve(new DrasaVioRetrieveDpapiKeyRequest { SerialNumber = serial });
            Assert.Equal(new object[] { DrasaVioRetrieveDpapiKeyStatus.KEY_FOUND, user, "010203", "0909" },
                new object[] { bySerial.Status, bySerial.Username, ByteUtil.ToSafeHexString(bySerial.Challenge), ByteUtil.ToSafeHexString(bySerial.Response) });

            // The OTP starts with the public ID. The service pads it with zeros to 16 bytes and
            // hashes it, the same way the stored hash was made, and returns that entry's response
            // 8, 8. The random tail cannot have been stored, so it plays no part in the match.
            var byOtp = retrieve(new DrasaVioRetrieveDpapiKeyRequest { OtpString = ModHexOf(publicId) + ModHexOf(RandomBytes(16)) });
            Assert.Equal("0808", ByteUtil.ToSafeHexString(byOtp.Response));
            Assert.Equal(DrasaVioRetrieveDpapiKeyStatus.UNKNOWN_KEY, retrieve(new DrasaVioRetrieveDpapiKeyRequest { SerialNumber = serial + 1 }).Status);
        }

        [Fact]
        public void AClientsEventIsLoggedUnderItsSourceWithItsIdAndLevel()
        {
            // A fresh source name, so filtering on LoggerName below picks out only this test's
            // events.
            string source = "Client." + NewId();
            Action<DrasaVioEventType, uint> send = (type, id) => service.Send(new DrasaVioMessage
            {
                LogEventRequestMessage = new DrasaVioLogEventRequest { EventSource = source, EventType = type, EventID = id, Message = "event " + id }
            });

            var logged = Logged(() => { send(DrasaVioEventType.INFO, 101); send(DrasaVioEventType.WARN, 102); send(DrasaVioEventType.ERROR, 103); });
            // Each event is logged under a logger named after its EventSource, at the matching
            // level, with the EventID as a property and the text unchanged. The order of sending
            // is kept.
            Assert.Equal(new[] { "INFO 101 event 101", "WARN 102 event 102", "ERROR 103 event 103" },
                logged.Where(e => e.LoggerName == source).Select(e => string.Join(" ", e.Level, e.Properties["EventID"], e.RenderedMessage)));
        }
    }
}
