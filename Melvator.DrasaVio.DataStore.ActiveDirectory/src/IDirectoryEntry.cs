using System;

namespace Melvator.DrasaVio.DataStore.ActiveDirectory
{
    /// <summary>
    /// Abstraction over a directory object, so the data stores can be backed by something other
    /// than System.DirectoryServices.
    /// </summary>
    interface IDirectoryEntry : IDisposable
    {
        IPropertyCollection Properties { get; }
        IDirectoryEntries Children { get; }

        /// <summary>
        /// The entry's relative name, e.g. "CN=name".
        /// </summary>
        String Name { get; }

        /// <summary>
        /// Loads just these attributes (operational ones such as modifyTimeStamp included).
        /// </summary>
        void RefreshCache(String[] propertyNames);

        /// <summary>
        /// Changes to Properties are only saved by this call.
        /// </summary>
        void CommitChanges();
    }
}
