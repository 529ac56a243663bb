/*
 * Writes the event's rendered message with every line break normalized to CRLF; any state that is
 * not a logging event writes nothing.
 */
using System;
using log4net.Util;
using System.IO;

namespace log4net.Ext.ECFileStream
{
    public class CRLFMessagePatternConvertor : PatternConverter
    {
        protected override void Convert( TextWriter writer, object state )
        {
            log4net.Core.LoggingEvent loggingEvent = state as log4net.Core.LoggingEvent;
            if ( loggingEvent == null )
            {
                // no event; nothing to do
                return;
            }
            // CRLF is first collapsed to LF so it is not doubled: "a\r\nb\nc" becomes "a\nb\nc",
            // then "a\r\nb\r\nc".
            string renderedMessage = loggingEvent.RenderedMessage.Replace( "\r\n", "\n" ).Replace( "\n", "\r\n" );

            writer.Write( renderedMessage );
        }
    }
}
