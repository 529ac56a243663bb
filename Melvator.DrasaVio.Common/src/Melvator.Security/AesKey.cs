using System;
using System.Security.Cryptography;

namespace Melvator.Security
{
    /// <summary>
    /// An AES key held in a copy of the given bytes. Protect masks the bytes in memory while the
    /// key is not in use (XOR with a random pad made once per process, as Windows' same-process
    /// memory protection would, which Mono lacks); Unprotect unmasks them for use. Dispose zeroes
    /// them.
    /// </summary>
    public class AesKey : IDisposable
    {
        private static readonly byte[] processPad = NewPad();

        private readonly byte[] keyBytes;
        private bool isProtected;

        public AesKey(byte[] keyBytes)
        {
            this.keyBytes = (byte[])keyBytes.Clone();
        }

        /// <summary>
        /// The key's bytes as they are held: masked while the key is protected.
        /// </summary>
        public byte[] KeyBytes
        {
            get { return keyBytes; }
        }

        public void Protect()
        {
            if (!isProtected)
            {
                Mask(keyBytes);
                isProtected = true;
            }
        }

        public void Unprotect()
        {
            if (isProtected)
            {
                Mask(keyBytes);
                isProtected = false;
            }
        }

        /// <summary>
        /// A clear copy of the key's bytes, whether or not the key is protected.
        /// </summary>
        internal byte[] GetClearBytes()
        {
            byte[] clear = (byte[])keyBytes.Clone();
            if (isProtected)
            {
                Mask(clear);
            }
            return clear;
        }

        public void Dispose()
        {
            Array.Clear(keyBytes, 0, keyBytes.Length);
        }

        private static void Mask(byte[] bytes)
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] ^= processPad[i % processPad.Length];
            }
        }

        private static byte[] NewPad()
        {
            byte[] pad = new byte[64];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(pad);
            }
            return pad;
        }
    }

    /// <summary>
    /// An AES key that is protected from the start: its bytes are masked until Unprotect.
    /// clearSource zeroes the array the key was copied from.
    /// </summary>
    public class ProtectedAesKey : AesKey
    {
        public ProtectedAesKey(byte[] keyBytes, bool clearSource) : base(keyBytes)
        {
            Protect();
            if (clearSource)
            {
                Array.Clear(keyBytes, 0, keyBytes.Length);
            }
        }
    }
}
