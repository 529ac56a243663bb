/*
 * Handlers turn one DrasaVio message into its reply within an auth context. The factory makes a
 * handler per context, and AuthenticationException reports a failed authentication.
 */
using System;
using Melvator.DrasaVio.Protocol;

namespace Melvator.DrasaVio.Auth
{
    public interface IMessageHandler : IDisposable
    {
        DrasaVioMessage HandleMessage(DrasaVioMessage message, IAuthContext context);
    }

    public interface IMessageHandlerFactory
    {
        IMessageHandler CreateNewMessageHandler(IAuthContext context);
    }

    public class AuthenticationException : DrasaVioException
    {
        public AuthenticationException(string message) : base(message) { }
    }
}
