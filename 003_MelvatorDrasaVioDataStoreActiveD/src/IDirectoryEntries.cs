using System;

namespace Melvator.DrasaVio.DataStore.ActiveDirectory
{
    /// <summary>
    /// The child entries of an IDirectoryEntry, for creating and looking up children.
    /// </summary>
    interface IDirectoryEntries
    {
        IDirectoryEntry Add(String name, String schemaClassName);
        IDirectoryEntry Find(String name);
    }
}
