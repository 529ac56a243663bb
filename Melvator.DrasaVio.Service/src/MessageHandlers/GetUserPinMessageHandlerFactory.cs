/*
 * Hands out GetUserPinMessageHandler instances through IMessageHandlerFactory; Configure stores
 * nothing, so handler creation is the same whether or not configuration was applied.
 */
using log4net;

using Melvator.Configuration;
using Melvator.DrasaVio.Auth;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
  public class GetUserPinMessageHandlerFactory : IMessageHandlerFactory, IConfigurable
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(GetUserPinMessageHandlerFactory));

    public GetUserPinMessageHandlerFactory() { }

    ~GetUserPinMessageHandlerFactory() { }

    public void Configure(IConfiguration config) { }

    /// <summary>
    /// The context is not consulted; every call returns a freshly allocated handler rather than a
    /// cached one.
    /// </summary>
    public IMessageHandler CreateNewMessageHandler(IAuthContext context)
    {
      return new GetUserPinMessageHandler();
    }
  }
}
