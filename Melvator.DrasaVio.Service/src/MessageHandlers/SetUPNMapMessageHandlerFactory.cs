/*
 * Produces handlers for setting a UPN map: each CreateNewMessageHandler call builds a new
 * SetUPNMapMessageHandler, with nothing taken from configuration or the caller's context.
 */
using Melvator.DrasaVio.Auth;
using Melvator.Configuration;

using log4net;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    public class SetUPNMapMessageHandlerFactory : IMessageHandlerFactory, IConfigurable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SetUPNMapMessageHandlerFactory));
        public SetUPNMapMessageHandlerFactory() { }
        ~SetUPNMapMessageHandlerFactory() { }

        public  void Configure(IConfiguration config)
        {
        }

        public IMessageHandler CreateNewMessageHandler(IAuthContext context)
        {
            // The context argument is not passed to the handler, so a handler built here carries
            // no per-caller state.
            return new SetUPNMapMessageHandler();
        }

    }
}
