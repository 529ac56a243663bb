namespace Melvator.DrasaVio.Auth
{
    /// <summary>
    /// No token in the data store has the public ID (hash) a request names.
    /// </summary>
    public class UnknownPublicIdException : DrasaVioException
    {
        public UnknownPublicIdException() { }
        public UnknownPublicIdException(string message) : base(message) { }
    }

    /// <summary>
    /// An OTP that was already used, outside any replay window.
    /// </summary>
    public class ReplayException : DrasaVioException
    {
        public ReplayException() { }
    }

    /// <summary>
    /// The data store holds no key for the user a request names.
    /// </summary>
    public class UnknownUserException : DrasaVioException
    {
        public UnknownUserException(string message) : base(message) { }
    }

    /// <summary>
    /// An offline HMAC challenge that is missing or longer than a YubiKey takes (63 bytes).
    /// </summary>
    public class InvalidChallengeException : DrasaVioException
    {
        public InvalidChallengeException() { }
    }

    /// <summary>
    /// The token a request names is not of the type the request needs.
    /// </summary>
    public class WrongTokenTypeException : DrasaVioException
    {
        public WrongTokenTypeException() { }
    }
}
