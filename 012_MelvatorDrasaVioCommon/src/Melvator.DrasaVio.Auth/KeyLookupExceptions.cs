namespace Melvator.DrasaVio.Auth
{
    /// <summary>
    /// No token in the data store has the public ID (hash) a request names.
    /// </summary>
    public class UnknownPublicIdException : DrasaVioException
    {
        public UnknownPublicIdException(string message) : base(message) { }
    }

    /// <summary>
    /// The token a request names is not of the type the request needs.
    /// </summary>
    public class WrongTokenTypeException : DrasaVioException
    {
        public WrongTokenTypeException() { }
    }
}
