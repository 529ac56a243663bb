using System;
using System.DirectoryServices;
using Melvator.Util;

namespace Melvator.DrasaVio.DataStore.ActiveDirectory
{
    /// <summary>
    /// IDirectoryEntry over System.DirectoryServices. Entries reached through Children share the
    /// connection of the entry they came from (Mono's LDAP implementation closes it when any of
    /// them is disposed), so only an entry the caller opened itself (owned) is disposed.
    /// </summary>
    class DirectoryEntryWrapper : IDirectoryEntry
    {
        private readonly DirectoryEntry entry;
        private readonly bool owned;

        public DirectoryEntryWrapper(DirectoryEntry entry, bool owned)
        {
            this.entry = entry;
            this.owned = owned;
        }

        internal DirectoryEntry Entry
        {
            get { return entry; }
        }

        public IPropertyCollection Properties
        {
            get { return new PropertyCollectionWrapper(entry.Properties); }
        }

        public IDirectoryEntries Children
        {
            get { return new DirectoryEntriesWrapper(entry.Children); }
        }

        public String Name
        {
            get { return entry.Name; }
        }

        public void RefreshCache(String[] propertyNames)
        {
            entry.RefreshCache(propertyNames);
        }

        public void CommitChanges()
        {
            entry.CommitChanges();
        }

        /// <summary>
        /// Mono's client can fail while it disconnects; that is logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            if (owned)
                DisposeUtil.SafeDispose(entry);
        }
    }
}
