using Melvator.DrasaVio.AccessControl;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Settings;

namespace Melvator.DrasaVio
{
    /// <summary>
    /// What a message handler may use while it handles one request.
    /// </summary>
    public interface IAuthContext
    {
        IDataStore DataStore { get; }
        ISecurity Security { get; }
        string PrimaryDomainName { get; }
        ISettings Settings { get; }

        /// <summary>
        /// Handles a nested request with the handler registered for its type.
        /// </summary>
        DrasaVioMessage ProcessMessage(DrasaVioMessage request);
    }
}
