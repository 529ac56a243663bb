/*
 * A log4net locking model that writes the appender's output compressed with Deflate and then
 * sealed to a public key with libsodium sealed boxes. OpenFile only records the name and append
 * flag. The stream chain is built lazily on the first AcquireLock, and each ReleaseLock tears it
 * down, which flushes the compressor and the final sealed block. The appender writes into the
 * Deflate stream, whose output passes through a CryptoStream using SealedBoxTransform into the
 * FileStream. CloseFile also deletes the file if nothing reached it.
 */
using System;
using System.Linq;
using System.Text;
using log4net.Appender;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace log4net.Ext.ECFileStream
{
    public class ECStreamLock : FileAppender.LockingModelBase
    {
        /// <summary>
        /// This key pair is handed to each new SealedBoxTransform; UniqueFileAppender's PublicKey
        /// property replaces it.
        /// </summary>
        public Sodium.KeyPair publicKey
            = new Sodium.KeyPair( Sodium.Utilities.HexToBinary( "8091be356a1790f69b3868730e4e57989d9b1f13494133f82f449fb2c9aedd2d" ),
                                  new byte[32] );

        string m_filename;
        bool m_append;
        private FileStream m_fileStream;
        private DeflateStream m_deflateStream;
        private CryptoStream m_cryptoStream;
        private SealedBoxTransform m_encryptor;

        public override void OpenFile( string filename, bool append, System.Text.Encoding encoding )
        {
            m_filename = filename;
            // Nothing is opened here; AcquireLock creates the stream on demand from these values.
            m_append = append;
        }

        public override void CloseFile()
        {
            FinalizeStream();
            log4net.Util.LogLog.Debug( typeof( ECStreamLock ), "CloseFile " + m_filename );

            // see if the FileInfo class can finally open and examine the file. If zero length, delete it
            try
            {
                FileInfo fi = new FileInfo( m_filename );
                if ( fi.Length == 0 )
                {
                    log4net.Util.LogLog.Debug( typeof( ECStreamLock ), "File is zero length; delete" );
                    File.Delete( m_filename );
                }
            }
            catch ( Exception e )
            {
                log4net.Util.LogLog.Error( typeof( ECStreamLock ), "Exception " + e.ToString() );
            }
        }

        protected void CreateECStream( String filename, Boolean append, FileShare fileShare )
        {
            // Force the file to be opened as appropriate user
            // as we might be running on thread pool thread, which
            // could be running as a different user from start up.
            using ( CurrentAppender.SecurityContext.Impersonate( this ) )
            {
                // Create the directory if it does not exist
                var dir = Path.GetDirectoryName( filename );
                if ( !Directory.Exists( dir ) )
                {
                    Directory.CreateDirectory( dir );
                }

                m_encryptor = new SealedBoxTransform( this.publicKey, SealedBoxTransform.Direction.Encrypt );

                // Create truncates an existing file, so only the first acquisition after OpenFile
                // can use it; AcquireLock forces Append afterwards.
                FileMode mode = append ? FileMode.Append : FileMode.Create;
                m_fileStream = new FileStream( filename, mode, FileAccess.Write, fileShare );

                // With this wrapping order, bytes written to the Deflate stream are compressed,
                // then encrypted, then written to disk.
                m_cryptoStream = new CryptoStream( m_fileStream, m_encryptor, CryptoStreamMode.Write );
                m_deflateStream = new DeflateStream( m_cryptoStream, CompressionMode.Compress );
            }
        }

        protected void FinalizeStream()
        {
            // Disposal runs outermost first: the Deflate stream flushes its tail into the
            // CryptoStream, whose disposal seals the final block before the file closes. Disposing
            // the inner streams first would cut off the end of the data.
            if ( m_deflateStream != null )
            {
                m_deflateStream.Dispose();
                m_deflateStream = null;
            }
            if ( m_cryptoStream != null )
            {
                m_cryptoStream.Dispose();
                m_cryptoStream = null;
            }
            if ( m_fileStream != null )
            {
                m_fileStream.Dispose();
                m_fileStream = null;
            }
            if ( m_encryptor != null )
            {
                m_encryptor.Dispose();
                m_encryptor = null;
            }
        }

        public override Stream AcquireLock()
        {
            // Nothing to do if the stream is already open
            if ( m_deflateStream == null )
            {
                try
                {
                    CreateECStream( m_filename, m_append, FileShare.Read );
                    // Later acquisitions must append, or each release and reacquire cycle would
                    // truncate what was already written.
                    m_append = true;
                }
                catch ( Exception e )
                {
                    // The Deflate stream is created last, so after a failure it is still null and
                    // null is returned to the caller.
                    CurrentAppender.ErrorHandler.Error( "Unable to acquire lock on file " + m_filename + ". " + e.Message );
                }
            }

            return m_deflateStream;
        }

        public override void ReleaseLock()
        {
            // Each release finishes the current compressed and sealed stream, so the file holds
            // one complete stream per lock cycle.
            FinalizeStream();
        }

        public override void ActivateOptions()
        {
        }

        public override void OnClose()
        {
        }

    }
}
