/*
 * Gives CSALnet-based message handlers a shared Client that subclasses read through CsalNetClient;
 * the only assignment shown is SetCsalNetClientObject, so the property returns null until that
 * method has been called.
 */
using Melvator.DrasaVio.Protocol;
using Melvator.DrasaVio.Auth;
using log4net;
using Melvator.DrasaVio.Settings;
using Melvator.DrasaVio.CSALnetClient;
using Melvator.Util;

namespace Melvator.DrasaVio.Service.MessageHandlers
{
    /// <summary>
    /// Abstract class that handles common elements to the CsalNetClient message handlers. 
    /// </summary>
    public abstract class CsalNetClientMessageHandlerBase : MessageHandlerBase
    {
        private Client csalNetClient;

        /// <summary>
        /// Gets CSALnetClient object.
        /// </summary>
        protected Client CsalNetClient
        {
            get { return csalNetClient; }
        }

        /// <summary>
        /// Sets the CSALnetClient object.  This function is intended for testing.
        /// </summary>
        /// <param name="csalNetClient"></param>
        internal void SetCsalNetClientObject(Client csalNetClient)
        {
            // Replaces any earlier client, and every later read of CsalNetClient sees the new one.
            this.csalNetClient = csalNetClient;
        }
    }
}
