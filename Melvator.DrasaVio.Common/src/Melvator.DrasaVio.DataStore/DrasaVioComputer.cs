using System;
using System.Collections.Generic;

namespace Melvator.DrasaVio.DataStore
{
    /// <summary>
    /// A computer and the raw bytes of its IP addresses.
    /// </summary>
    public class DrasaVioComputer
    {
        private HashSet<byte[]> ipAddresses = new HashSet<byte[]>(new ByteArrayComparer());

        public string ComputerName { get; set; }
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Addresses compare by their bytes. An assigned set is copied into such a set, so Add,
        /// Contains and SetEquals work on the bytes whatever comparer the given set had.
        /// </summary>
        public HashSet<byte[]> IPAddresses
        {
            get { return ipAddresses; }
            set { ipAddresses = new HashSet<byte[]>(value, new ByteArrayComparer()); }
        }

        private class ByteArrayComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] x, byte[] y)
            {
                if (x == null || y == null)
                    return x == y;
                if (x.Length != y.Length)
                    return false;
                for (int i = 0; i < x.Length; i++)
                {
                    if (x[i] != y[i])
                        return false;
                }
                return true;
            }

            public int GetHashCode(byte[] bytes)
            {
                int hash = 17;
                if (bytes != null)
                {
                    foreach (byte b in bytes)
                        hash = hash * 31 + b;
                }
                return hash;
            }
        }
    }
}
