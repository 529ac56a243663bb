/*
 * Produces handlers for setting a user PIN; Configure reads nothing from the configuration, so
 * every handler is built the same way.
 */
using Melvator.DrasaVio.Auth;
using Melvator.Configuration;

using log4net;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    public class SetUserPinMessageHandlerFactory : IMessageHandlerFactory, IConfigurable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SetUserPinMessageHandlerFactory));
        public SetUserPinMessageHandlerFactory() { }
        ~SetUserPinMessageHandlerFactory() { }

        public void Configure(IConfiguration config)
        {
        }

        public IMessageHandler CreateNewMessageHandler(IAuthContext context)
        {
            // Each call returns a new instance, and the auth context stops here, so the handler
            // receives nothing from the caller.
            return new SetUserPinMessageHandler();
        }

    }

}
