/*
 * Supplies the factory for ProvisionTokenMessageHandler, taking all its behavior from
 * SimpleMessageHandlerFactory without adding members.
 */
using log4net;

using Melvator.DrasaVio;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Service;
using Melvator.Util;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    public class ProvisionTokenMessageHandlerFactory : SimpleMessageHandlerFactory<ProvisionTokenMessageHandler>
    {}
}
