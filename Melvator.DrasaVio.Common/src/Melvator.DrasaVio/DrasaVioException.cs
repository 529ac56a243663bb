/*
 * An Exception subclass with nothing of its own: its three constructors pass the message and inner
 * exception straight to Exception.
 */
using System;

namespace Melvator.DrasaVio
{
    public class DrasaVioException : Exception
    {
        public DrasaVioException() { }
        public DrasaVioException(string message) : base(message) { }
        public DrasaVioException(string message, Exception inner) : base(message, inner) { }
    }
}
