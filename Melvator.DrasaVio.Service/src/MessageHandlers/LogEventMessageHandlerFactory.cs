/*
 * Hands out LogEventMessageHandler instances through IMessageHandlerFactory; Configure discards
 * its configuration, so creation does not depend on it having been called.
 */
using Melvator.DrasaVio.Auth;
using Melvator.Configuration;
using log4net;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
  public class LogEventMessageHandlerFactory : IMessageHandlerFactory, IConfigurable
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(LogEventMessageHandlerFactory));

    public LogEventMessageHandlerFactory() { }

    ~LogEventMessageHandlerFactory() { }

    public void Configure(IConfiguration config) { }

    /// <summary>
    /// The context is never read; a new handler is allocated for every call, so callers never share
    /// one.
    /// </summary>
    public IMessageHandler CreateNewMessageHandler(IAuthContext context)
    {
      return new LogEventMessageHandler();
    }
  }
}
