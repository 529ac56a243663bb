using System;
using System.Collections;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace Melvator.DrasaVio.DataStore.ActiveDirectory
{
    /// <summary>
    /// IDirectoryEntries over System.DirectoryServices. ADSI names a new child's class and RDN
    /// itself, Mono's LDAP implementation sends neither, so Add sets both.
    /// </summary>
    class DirectoryEntriesWrapper : IDirectoryEntries
    {
        //from winerror.h
        private const int HRESULT_DS_NO_SUCH_OBJECT = unchecked((int)0x80072030);

        private readonly DirectoryEntries entries;

        public DirectoryEntriesWrapper(DirectoryEntries entries)
        {
            this.entries = entries;
        }

        public IDirectoryEntry Add(String name, String schemaClassName)
        {
            DirectoryEntry child = entries.Add(name, schemaClassName);
            int equals = name.IndexOf('=');
            child.Properties["objectClass"].Value = schemaClassName;
            child.Properties[name.Substring(0, equals)].Value = name.Substring(equals + 1);
            return new DirectoryEntryWrapper(child, false);
        }

        /// <summary>
        /// Mono gives null for a missing child where ADSI throws.
        /// </summary>
        public IDirectoryEntry Find(String name)
        {
            try
            {
                DirectoryEntry child = entries.Find(name);
                return child == null ? null : new DirectoryEntryWrapper(child, false);
            }
            catch (COMException e)
            {
                if (e.ErrorCode != HRESULT_DS_NO_SUCH_OBJECT)
                    throw;
                return null;
            }
        }

        public void Remove(IDirectoryEntry entry)
        {
            entries.Remove(((DirectoryEntryWrapper)entry).Entry);
        }

        public IEnumerator GetEnumerator()
        {
            foreach (DirectoryEntry child in entries)
                yield return new DirectoryEntryWrapper(child, false);
        }
    }
}
