namespace Melvator.DrasaVio.Common
{
    /// <summary>
    /// The service refused to set up a token; the message names its status.
    /// </summary>
    public class ProvisionTokenException : DrasaVioException
    {
        public ProvisionTokenException(string message) : base(message) { }
    }
}
