/*
 * Records that a computer name was seen at an IP address. Names are lowercased before lookup and
 * storage, so "PC-01" and "pc-01" refer to the same record. A known computer gets the address
 * added to its set and is stored again, while an unknown one is created with that address as its
 * only entry. The reply is always an empty message.
 */
using System;
using System.Collections.Generic;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Auth;
using log4net;
using Melvator.Util;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    /// <summary>
    /// Factory class for making SetComputerLocationMessageHandlers.
    /// </summary>
    /// <seealso cref="MessageHandler"/>
    public class SetComputerLocationMessageHandlerFactory : SimpleMessageHandlerFactory<SetComputerLocationMessageHandler>
    {
    }

    /// <summary>
    /// Handles SetComputerLocation reqeusts from the DrasaVio Service.
    /// </summary>
    public class SetComputerLocationMessageHandler : MessageHandlerBase
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SetComputerLocationMessageHandler));

        /// <summary>
        /// Holds the context passed to the current HandleMessage call; all data store access in
        /// this class goes through it.
        /// </summary>
        private IAuthContext context;

        /// <inheritdoc />
        public override DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context)
        {
            this.context = context;
            DrasaVioSetComputerLocation request = message.SetComputerLocationMessage;

            log.InfoFormat("Setting computer name {0} for IP address {1}.", request.ComputerName.ToLower(), ByteUtil.ToSafeHexString(request.IPAddress));
            DrasaVioComputer computer = this.context.DataStore.RetrieveComputer(request.ComputerName.ToLower());
            if (computer != null)
            {
                computer.ComputerName = request.ComputerName.ToLower();
                computer.IPAddresses.Add(request.IPAddress);

                this.context.DataStore.StoreComputer(computer);
            }
            else
            {
                computer = new DrasaVioComputer();
                computer.ComputerName = request.ComputerName.ToLower();
                computer.IPAddresses = new HashSet<byte[]>(new byte[][] { request.IPAddress });

                this.context.DataStore.CreateComputer(computer);
            }

            return new DrasaVioMessage();
        }
    }
}
