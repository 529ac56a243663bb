/*
 * A pattern layout that adds the conversion name crlfmessage, so patterns can write messages with
 * CRLF line breaks.
 */
using System;
using log4net.Layout;
using log4net.Core;
using log4net.Util;

namespace log4net.Ext.ECFileStream
{
    public class CRLFPatternLayout : PatternLayout
    {
        public CRLFPatternLayout()
        {
            this.AddConverter( new ConverterInfo
            {
                Name = "crlfmessage",
                Type = typeof( log4net.Ext.ECFileStream.CRLFMessagePatternConvertor )
            } );
        }
    }
}
