/*
 * Checks the encrypting file appender end to end. Each run configures a fresh log4net repository
 * from XML, logs, and shuts it down. The files are then read back through the reverse of the
 * writing pipeline: sealed-box decryption with the test's key pair, then deflate decompression,
 * then text. xUnit makes a new instance per test, so each test gets its own temporary directory
 * and key pair, and Dispose deletes the directory.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml;
using log4net;
using log4net.Config;
using log4net.Ext.ECFileStream;
using Xunit;

namespace Security.Tests.Log4netExt
{
    public class UniqueFileAppenderTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "ecfs_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The public half goes into the configuration as hex; the whole pair stays here for
        /// Decrypt.
        /// </summary>
        readonly Sodium.KeyPair keys = Sodium.PublicKeyBox.GenerateKeyPair();

        public UniqueFileAppenderTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // One run of a program: configure from XML as a caller does, log through the buffer in
        // front of the appender (as the service does) or straight to it, shut down.
        void LogRun(string rootAppender, params string[] messages)
        {
            var xml = new XmlDocument();
            // The placeholders take the file pattern, the hex public key and the root's appender.
            // "Buffer" goes through a 100-event BufferingForwardingAppender, while "Primary"
            // writes straight to the file. Each event is written as level, message and a closing
            // "|".
            xml.LoadXml(string.Format(@"<log4net>
  <appender name='Buffer' type='log4net.Appender.BufferingForwardingAppender'>
    <bufferSize value='100' />
    <appender-ref ref='Primary' />
  </appender>
  <appender name='Primary' type='log4net.Ext.ECFileStream.UniqueFileAppender, log4net.Ext.ECFileStream'>
    <FilePattern value='{0}' />
    <PublicKey value='{1}' />
    <layout type='log4net.Ext.ECFileStream.CRLFPatternLayout'>
      <conversionPattern value='%level %crlfmessage|' />
    </layout>
  </appender>
  <root><level value='ALL' /><appender-ref ref='{2}' /></root>
</log4net>", Path.Combine(dir, "service.elog"), Sodium.Utilities.BinaryToHex(keys.PublicKey), rootAppender));
            // A repository with a random name per run, so two runs in one test never share
            // appenders.
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            XmlConfigurator.Configure(repository, xml.DocumentElement);
            var log = LogManager.GetLogger(repository.Name, "test");
            foreach (var message in messages)
                log.Info(message);
            // Shutdown flushes the buffer and closes the file; the files are read only after it.
            repository.Shutdown();
        }

        string Decrypt(string file)
        {
            using (var input = File.OpenRead(file))
            using (var crypto = new CryptoStream(input, new SealedBoxTransform(keys, SealedBoxTransform.Direction.Decrypt), CryptoStreamMode.Read))
            using (var deflate = new DeflateStream(crypto, CompressionMode.Decompress))
            using (var reader = new StreamReader(deflate))
                return reader.ReadToEnd();
        }

        [Fact]
        public void LoggedTextIsSealedAndReadsBackWithCrlfLineBreaks()
        {
            LogRun("Buffer", "first line\nsecond part", "plain", "a\r\nb");

            var file = Assert.Single(Directory.GetFiles(dir));
            Assert.Equal("service.elog", Path.GetFileName(file));
            // A logged message's text does not appear in the written bytes.
            Assert.DoesNotContain("plain", File.ReadAllText(file));
            // A bare "\n" comes back as "\r\n", an existing "\r\n" is kept as it is, and the three
            // buffered events share one file.
            Assert.Equal("INFO first line\r\nsecond part|INFO plain|INFO a\r\nb|", Decrypt(file));
        }

        /// <summary>
        /// Events appended one at a time, with no buffer in front, each go into a file of their
        /// own that reads back through the Decrypt transform.
        /// </summary>
        [Fact]
        public void EventsAppendedOneByOneEachReadBackFromTheirOwnFile()
        {
            LogRun("Primary", "one", "two", "three");

            var texts = Array.ConvertAll(Directory.GetFiles(dir), Decrypt);
            // Sorted because the order of Directory.GetFiles is not defined; the texts sort as
            // one, three, two.
            Array.Sort(texts);
            Assert.Equal(new[] { "INFO one|", "INFO three|", "INFO two|" }, texts);
        }

        [Fact]
        public void SecondRunToTheSamePatternMakesANewUniqueFileBesideTheFirst()
        {
            LogRun("Buffer", "one", "two");
            var first = Path.Combine(dir, "service.elog");
            var firstBytes = File.ReadAllBytes(first);

            LogRun("Buffer", "three", "four");

            var files = Directory.GetFiles(dir);
            Assert.Equal(2, files.Length);
            // The first file is left byte for byte as it was, and the second is named service_
            // plus a 36-character GUID.
            Assert.Equal(firstBytes, File.ReadAllBytes(first));
            var second = Array.Find(files, f => f != first);
            Assert.Matches(@"^service_[0-9a-f-]{36}\.elog$", Path.GetFileName(second));
            Assert.Equal("INFO three|INFO four|", Decrypt(second));
        }
    }
}
