using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Melvator.DrasaVio.DataStore;
using Melvator.DrasaVio.DataStore.WindowsRegistry;
using Melvator.DrasaVio.Protocol;

namespace Security.Tests.Handlers
{
    /// <summary>
    /// Data for the handler tests: tokens seeded in the service's store, fresh names, and the log
    /// events a request leaves.
    /// </summary>
    static class HandlerTestKit
    {
        /// <summary>A fresh 32-character lower-case hex name (a public ID hash).</summary>
        public static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static string Seed(this RegistryDataStore store, DrasaVioKey key)
        {
            string id = NewId();
            store.CreateDrasaVioKey(id, key, DrasaVioKey.Fields.All);
            return id;
        }

        public static string ModHexOf(byte[] bytes)
        {
            const string digits = "cbdefghijklnrtuv";
            return string.Concat(bytes.Select(b => digits[b >> 4].ToString() + digits[b & 15]));
        }

        public static byte[] RandomBytes(int count)
        {
            return Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).Take(count).ToArray();
        }

        public static LoggingEvent[] Logged(Action action)
        {
            var memory = new MemoryAppender();
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Configured = true;
            hierarchy.Root.AddAppender(memory);
            try
            {
                action();
            }
            finally
            {
                hierarchy.Root.RemoveAppender(memory);
            }
            return memory.GetEvents();
        }

        /// <summary>
        /// Sends one request on the service's socket, framed as the clients do.
        /// </summary>
        public static DrasaVioMessage SendOnSocket(DrasaVioMessage request)
        {
            using (var client = new TcpClient("127.0.0.1", 7455))
            {
                var stream = client.GetStream();
                return ServiceFixture.SendFramed(new BinaryWriter(stream), new BinaryReader(stream), ServiceFixture.Serialize(request));
            }
        }
    }
}
