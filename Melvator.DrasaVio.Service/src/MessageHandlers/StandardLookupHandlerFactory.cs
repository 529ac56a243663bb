/*
 * Hands out StandardLookupHandler instances through IMessageHandlerFactory; Configure retains
 * nothing from its configuration, so it need not run before handlers are requested.
 */
using log4net;
using Melvator.Configuration;
using Melvator.DrasaVio.Auth;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
  public class StandardLookupHandlerFactory : IMessageHandlerFactory, IConfigurable
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(StandardLookupHandlerFactory));

    public StandardLookupHandlerFactory() { }

    ~StandardLookupHandlerFactory() { }

    public void Configure(IConfiguration config) { }

    /// <summary>
    /// The context is not used; each call constructs a new, unshared handler.
    /// </summary>
    public IMessageHandler CreateNewMessageHandler(IAuthContext context)
    {
      return new StandardLookupHandler();
    }
  }
}
