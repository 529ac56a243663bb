using System;

namespace Melvator.DrasaVio.DataStore.ActiveDirectory
{
    /// <summary>
    /// The child entries of an IDirectoryEntry, for creating, looking up, listing (as
    /// IDirectoryEntry) and removing children. Find gives null for a missing child.
    /// </summary>
    interface IDirectoryEntries : System.Collections.IEnumerable
    {
        IDirectoryEntry Add(String name, String schemaClassName);
        IDirectoryEntry Find(String name);
        void Remove(IDirectoryEntry entry);
    }
}
