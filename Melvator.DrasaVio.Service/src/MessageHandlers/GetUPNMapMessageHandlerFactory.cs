/*
 * Hands out GetUPNMapMessageHandler instances through IMessageHandlerFactory; Configure keeps
 * nothing from its configuration, so it need not be called before creating handlers.
 */
using log4net;

using Melvator.Configuration;
using Melvator.DrasaVio.Auth;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
  public class GetUPNMapMessageHandlerFactory : IMessageHandlerFactory, IConfigurable
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(GetUPNMapMessageHandlerFactory));

    public GetUPNMapMessageHandlerFactory() { }

    ~GetUPNMapMessageHandlerFactory() { }

    public void Configure(IConfiguration config) { }

    /// <summary>
    /// The context goes unread; each call allocates a new handler, so no instance is cached or
    /// shared between callers.
    /// </summary>
    public IMessageHandler CreateNewMessageHandler(IAuthContext context)
    {
      return new GetUPNMapMessageHandler();
    }
  }
}
