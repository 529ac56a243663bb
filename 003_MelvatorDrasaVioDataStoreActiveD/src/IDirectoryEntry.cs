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
        /// Changes to Properties are only saved by this call.
        /// </summary>
        void CommitChanges();
    }
}
