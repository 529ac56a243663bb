/*
 * Hands out ListTokensMessageHandler instances through IMessageHandlerFactory; Configure keeps no
 * settings, so calling it in any order or not at all changes nothing.
 */
using log4net;

using Melvator.Configuration;
using Melvator.DrasaVio.Auth;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
  public class ListTokensMessageHandlerFactory : IMessageHandlerFactory, IConfigurable
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(ListTokensMessageHandlerFactory));

    public ListTokensMessageHandlerFactory() { }

    ~ListTokensMessageHandlerFactory() { }

    public void Configure(IConfiguration config) { }

    /// <summary>
    /// The context argument is ignored; each call builds a separate new handler instance.
    /// </summary>
    public IMessageHandler CreateNewMessageHandler(IAuthContext context)
    {
      return new ListTokensMessageHandler();
    }
  }
}
