using System;
using System.Linq;
using log4net.Appender;
using log4net.Core;
using log4net.Util;

namespace log4net.Ext.ECFileStream
{
    public class UniqueFileAppender : FileAppender
    {
        public string FilePattern
        {
            get { return m_filePattern; }
            set { m_filePattern = value; }
        }
        private string m_filePattern;
        bool didAnAppendOnThisFileAlready = false;

        public string PublicKey
        {
            get
            {
                // The key is exposed as a hex string of the public half only.
                return Sodium.Utilities.BinaryToHex( m_streamLock.publicKey.PublicKey );
            }
            set
            {
                // Takes effect at the next stream open, because each open creates its transform
                // from this key.
                m_streamLock.publicKey = new Sodium.KeyPair(
                    Sodium.Utilities.HexToBinary( value ),
                    new byte[32] );
            }
        }

        public override void ActivateOptions()
        {
            LockingModel = m_streamLock;

            // Unique file appender should reset every time it's initialized, even by a log4net.Repository.Hierarchy.DefaultRepositorySelector
            AppendToFile = false;
            // call this after replacing the lock model to avoid auto-creation of a minimal lock model
            base.ActivateOptions();
        }

        protected override void Append( LoggingEvent loggingEvent )
        {
            AdjustFileBeforeAppend();
            base.Append( loggingEvent );
            didAnAppendOnThisFileAlready = true;
        }

        protected override void Append( LoggingEvent[] loggingEvents )
        {
            AdjustFileBeforeAppend();
            base.Append( loggingEvents );
            // Either overload marks the file as written, so the next append goes to a new file:
            // each append is sealed as its own stream, and a file holds one stream.
            didAnAppendOnThisFileAlready = true;
        }

        protected override void OpenFile( string fileName, bool append )
        {
            // The fileName argument is ignored, and the name always comes from FilePattern. If the
            // pattern is empty, no file is opened.
            if ( m_filePattern == null || m_filePattern == "" )
            {
                ErrorHandler.Error( "No filename specified, cannot open file" );
                return;
            }
            var source = log4net.Appender.FileAppender.ConvertToFullPath( new PatternString( m_filePattern ).Format() );

            // Impersonate to open the file
            using ( SecurityContext.Impersonate( this ) )
            {
                // given the basename, find an unused name (e.g. .../2011-06-01_1deeec.log)
                //
                if ( System.IO.File.Exists( source ) )
                {
                    // Insert UID
                    string dir = System.IO.Path.GetDirectoryName( source );
                    string basename = System.IO.Path.GetFileNameWithoutExtension( source );
                    string extension = System.IO.Path.GetExtension( source );
                    string id = System.Guid.NewGuid().ToString();

                    source = System.IO.Path.Combine( dir, string.Format( "{0}_{1}{2}", basename, id, extension ) );
                }
            }
            base.OpenFile( source, append );
            // A newly opened file has not been written yet.
            didAnAppendOnThisFileAlready = false;
        }

        private void AdjustFileBeforeAppend()
        {
            if ( didAnAppendOnThisFileAlready )
            {
                // We're into the file now, so multiple appends are allowed
                base.SafeOpenFile( "doesntmatter", AppendToFile );
            }
        }

        /// <summary>
        /// One lock per appender; the PublicKey setter changes this instance.
        /// </summary>
        ECStreamLock m_streamLock = new ECStreamLock();
    }
}
