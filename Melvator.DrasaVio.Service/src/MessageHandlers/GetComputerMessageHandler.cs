/*
 * Answers which computer names are registered for an IP address. The factory lets the dispatcher
 * create a fresh GetComputerMessageHandler. HandleMessage passes the request to GetComputers,
 * which reads the matching computers from the data store and turns each into a name and timestamp
 * pair. The caller's MayCache flag is copied onto the reply. When nothing matches, the status is
 * ERROR_COMPUTER_NOT_FOUND, but the pair list is still returned empty rather than null.
 */
using System;
using System.Collections.Generic;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.DataStore;
using System.Net;
using Melvator.Util;
using log4net;
using Melvator.DrasaVio.Audit;
using Melvator.DrasaVio.Settings;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    /// <summary>
    /// Factory class for making GetGetComputerMessageHandlers.
    /// </summary>
    /// <seealso cref="MessageHandler"/>
    public class GetGetComputerMessageHandlerFactory : SimpleMessageHandlerFactory<GetComputerMessageHandler>
    {
    }

    /// <summary>
    /// Handles GetComputer reqeusts from the DrasaVio Service.
    /// </summary>
    public class GetComputerMessageHandler : MessageHandlerBase
    {
        private const string AUDIT_SUBSYSTEM = "GetComputer";
        private static readonly ILog log = LogManager.GetLogger(typeof(GetComputerMessageHandler));

        /// <inheritdoc />
        public override void Dispose()
        {
            base.Dispose();
        }

        /// <inheritdoc />
        public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
        {
            base.HandleMessage(message, context);
            DrasaVioGetComputersRequest request = message.GetComputersRequestMessage;

            DrasaVioGetComputersResponse response = GetComputers(request);

            DrasaVioMessage responseMessage = new DrasaVioMessage();
            responseMessage.GetComputersResponseMessage = response;
            // The reply's flag is set only when the request carries it; otherwise it keeps
            // whatever value a new message starts with.
            if (message.MayCache)
            {
                responseMessage.MayCache = true;
            }

            return responseMessage;
        }

        /// <summary>
        /// Execute a get computer request and return a response.
        /// </summary>
        /// <param name="request"></param>
        /// <returns>the computers registered for the requested IP address.</returns>
        protected DrasaVioGetComputersResponse GetComputers(DrasaVioGetComputersRequest request)
        {
            log.InfoFormat("Returning computer name for IP address {0}.", ByteUtil.ToSafeHexString(request.IPAddress));

            IList<DrasaVioComputer> computers = Context.DataStore.RetrieveComputers(request.IPAddress);
            DrasaVioGetComputerStatus status;

            if (computers.Count == 0)
            {
                log.Debug("No matching computers found in data store.");
                // The not-found audit warning is written only when the effective log threshold is
                // Debug or lower, because a lower log4net level value means more verbose logging.
                if (Melvator.DrasaVio.Settings.GlobalSettings.GetEffectiveLogThreshold(Context.Settings) <= log4net.Core.Level.Debug.Value)
                {
                    try
                    {
                        // An address array that the IPAddress constructor rejects, such as one
                        // that is not 4 or 16 bytes long, throws here; the empty catch drops only
                        // the warning, and the not-found status is still returned.
                        AuditLog.Warn(Context, AUDIT_SUBSYSTEM, new IPAddress(request.IPAddress).ToString(), "", "Computer account not found for ip address.");
                    }
                    catch (Exception)
                    { }
                }
                status = DrasaVioGetComputerStatus.ERROR_COMPUTER_NOT_FOUND;
            }
            else
            {
                log.Debug("Matching computers found in data store.");
                status = DrasaVioGetComputerStatus.COMPUTER_FOUND;
            }

            DrasaVioGetComputersResponse response = new DrasaVioGetComputersResponse();
            response.ComputerPairs = new List<DrasaVioComputerPair>();
            response.Status = status;
            foreach (DrasaVioComputer computer in computers)
            {
                // A LastModified of DateTime.MinValue is sent as 0; any other time is sent as the
                // Windows file time from ToFileTime.
                response.ComputerPairs.Add(new DrasaVioComputerPair(computer.ComputerName, computer.LastModified == DateTime.MinValue ? 0 : computer.LastModified.ToFileTime()));
            }

            return response;
        }
    }
}
