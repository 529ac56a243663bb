/*
 * An ICryptoTransform that lets a CryptoStream encrypt or decrypt with libsodium sealed boxes.
 * Each call seals or opens the input it is given as one box using the stored key pair, so sealed
 * output is 48 bytes longer than its plaintext. Block sizes are fixed at construction from the
 * direction: 2 MiB of plaintext in and 2 MiB plus 48 out when encrypting, the reverse when
 * decrypting.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace log4net.Ext.ECFileStream
{
    public class SealedBoxTransform : ICryptoTransform
    {
        Sodium.KeyPair keys;
        public enum Direction { Encrypt, Decrypt }; // operational mode
        private Direction direction;
        /// <summary>
        /// Sealed-box overhead is a 32-byte ephemeral public key plus a 16-byte authentication tag.
        /// </summary>
        private const Int32 CryptoBoxSealbytes = 48;

        private Int32 inputBlockSize;  // size of input stream blocks in bytes
        private Int32 outputBlockSize; // size of encrypted blocks in bytes

        public SealedBoxTransform( Sodium.KeyPair keys, Direction direction )
        {
            this.keys = keys;
            this.direction = direction;
            if ( direction == Direction.Encrypt )
            {
                inputBlockSize = SealedBoxTransform.blocksize;
                // For example, 2,097,152 plaintext bytes seal to 2,097,200.
                outputBlockSize = SealedBoxTransform.blocksize +
                    CryptoBoxSealbytes;
            }
            else
            {
                inputBlockSize = SealedBoxTransform.blocksize +
                    CryptoBoxSealbytes;
                outputBlockSize = SealedBoxTransform.blocksize;
            }
        }

        public bool CanReuseTransform
        {
            // Not reusable; ECStreamLock builds a new transform for every stream it opens.
            get { return false; }
        }

        public bool CanTransformMultipleBlocks
        {
            // CryptoStream may then pass several blocks in one call, and TransformBlock seals that
            // whole span as a single box.
            get { return true; }
        }

        public int InputBlockSize
        {
            get { return inputBlockSize; }
        }

        public int OutputBlockSize
        {
            get { return outputBlockSize; }
        }

        public int TransformBlock( byte[] inputBuffer, int inputOffset,
            int inputCount, byte[] outputBuffer, int outputOffset )
        {
            // The Sodium interface requires a complete array.  Caller may have
            // supplied a larger buffer in which the data is in inputOffset..inputCount
            byte[] inputArr = new byte[inputCount];
            Array.Copy( inputBuffer, inputOffset, inputArr, 0, inputCount );

            if ( direction == Direction.Encrypt )
            {
                log4net.Util.LogLog.Debug( typeof( SealedBoxTransform ), "b input count: " + inputCount.ToString() );
                // Empty input produces no output rather than a 48-byte box holding nothing.
                if ( inputCount == 0 )
                   return 0;

                byte[] transformArr = Sodium.SealedPublicKeyBox.Create(
                    inputArr, this.keys );

                // The caller's output buffer must have room for inputCount plus 48 bytes from
                // outputOffset on.
                Array.Copy( transformArr, 0, outputBuffer, outputOffset,
                    transformArr.Length );
                return transformArr.Length;
            }
            else
            {
                // Opening checks and decrypts the box, so the output is 48 bytes shorter than the
                // input.
                byte[] transformArr = Sodium.SealedPublicKeyBox.Open(
                    inputArr, this.keys );

                Array.Copy( transformArr, 0, outputBuffer, outputOffset,
                    transformArr.Length );
                return transformArr.Length;
            }
        }

        public byte[] TransformFinalBlock( byte[] inputBuffer, int inputOffset,
            int inputCount )
        {
            // The Sodium interface requires a complete array. Caller may have
            // supplied a larger buffer in which the data is in inputOffset..inputCount
            byte[] inputArr = new byte[inputCount];
            Array.Copy( inputBuffer, inputOffset, inputArr, 0, inputCount );

            if ( direction == Direction.Encrypt )
            {
                log4net.Util.LogLog.Debug( typeof( SealedBoxTransform ), "fb input count: " + inputCount.ToString() );
                // Empty final input, as when the data ends exactly on a block boundary, adds no
                // trailing box.
                if ( inputCount == 0 )
                    return new byte[0];

                return Sodium.SealedPublicKeyBox.Create(
                    inputArr, this.keys );
            }
            else
            {
                return Sodium.SealedPublicKeyBox.Open(
                    inputArr, this.keys );
            }
        }

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        ~SealedBoxTransform()
        {
            Dispose( false );
        }

        /// <summary>
        /// There is nothing to release; both Dispose and the finalizer route here.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
        }

        /// <summary>
        /// This is the plaintext size of one sealed block, 2 MiB, and both block sizes are derived
        /// from it.
        /// </summary>
        private static int blocksize = 1024 * 1024 * 2;
    }
}
