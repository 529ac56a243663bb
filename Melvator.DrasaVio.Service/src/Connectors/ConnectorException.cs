/*
 * Exception subclass adding no members; its three constructors pass the message and inner
 * exception straight to Exception.
 */
using System;

namespace Melvator.DrasaVio.Service.Connectors
{
    public class ConnectorException: Exception
    {
        public ConnectorException() : base() { }
        public ConnectorException(string message) : base(message) { }
        public ConnectorException(string message, Exception inner) : base(message, inner) { }
    }
}
