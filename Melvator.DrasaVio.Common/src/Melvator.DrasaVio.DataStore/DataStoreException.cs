using System;

namespace Melvator.DrasaVio.DataStore
{
    /// <summary>
    /// A data store operation failed, e.g. on a name that does not exist.
    /// </summary>
    public class DataStoreException : Exception
    {
        public DataStoreException(string message)
            : base(message)
        {
        }

        public DataStoreException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
