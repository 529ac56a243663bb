/*
 * Saves a PIN hash and its length for a domain and user, then writes a success audit entry. The
 * record is created on first use and overwritten after that. The reply is always an empty message.
 */
using Melvator.DrasaVio.Auth;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using log4net;

namespace Melvator.DrasaVio.Service.MessageHandlers {
    public class SetUserPinMessageHandler : MessageHandlerBase {
        private static readonly ILog log = LogManager.GetLogger(typeof (SetUserPinMessageHandler));
        private const string AUDIT_SUBSYSTEM = "SetUserPin";

        public override void Dispose () {
            base.Dispose ();
        }

        /// <summary>
        /// Base handling runs before the PIN is saved. The empty reply carries no status, so a
        /// data-store failure surfaces only as an exception.
        /// </summary>
        public override DrasaVioMessage HandleMessage (DrasaVioMessage message, IAuthContext context) {
            base.HandleMessage (message, context);

            DrasaVioSetUserPinRequest request = message.SetUserPinRequestMessage;

            SetUserPinRequest (request);

            return new DrasaVioMessage ();
        }

        private void SetUserPinRequest (DrasaVioSetUserPinRequest request) {
            log.InfoFormat ("Request: {0}\\{1}", request.Domain, request.Username);

            DrasaVioUserPin loadedPin = this.Context.DataStore.RetrieveUserPin (request.Domain, request.Username);
            // A null lookup means no PIN is stored for this domain and user, so a new record is
            // built from the request. Otherwise only the hash and length change on the loaded
            // record.
            if (loadedPin == null) {
                loadedPin = new DrasaVioUserPin ();
                loadedPin.Domain = request.Domain;
                loadedPin.Username = request.Username;
                loadedPin.Hash = request.Hash;
                loadedPin.Length = request.Length;
                Context.DataStore.CreateUserPin (loadedPin);
                Audit.AuditLog.Success (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Successfully created user pin hash.");
            } else {
                loadedPin.Hash = request.Hash;
                loadedPin.Length = request.Length;
                Context.DataStore.StoreUserPin (loadedPin);
                Audit.AuditLog.Success (Context, AUDIT_SUBSYSTEM, request.Username, request.Domain, "Successfully stored user pin hash.");
            }
        }
    }
}
