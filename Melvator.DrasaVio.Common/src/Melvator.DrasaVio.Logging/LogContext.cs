using System;
using log4net;

namespace Melvator.DrasaVio.Logging
{
    /// <summary>
    /// The connection and operation that the current thread serves. Init makes them available to
    /// log4net layouts as %property{ConnectionId} and %property{OperationId}.
    /// </summary>
    public static class LogContext
    {
        [ThreadStatic] private static string connectionId;
        [ThreadStatic] private static long operationId;

        public static string ConnectionId
        {
            get { return connectionId; }
        }

        public static long OperationId
        {
            get { return operationId; }
        }

        public static void Init()
        {
            GlobalContext.Properties["ConnectionId"] = new Current(() => connectionId);
            GlobalContext.Properties["OperationId"] = new Current(() => operationId.ToString());
        }

        public static void EnterConnection(string id)
        {
            connectionId = id;
            operationId = 0;
        }

        public static void ExitConnection()
        {
            connectionId = null;
            operationId = 0;
        }

        public static void IncrementOperation()
        {
            operationId++;
        }

        /// <summary>
        /// A property whose value log4net reads, on the logging thread, when it fixes an event.
        /// </summary>
        private sealed class Current : log4net.Core.IFixingRequired
        {
            private readonly Func<string> value;

            public Current(Func<string> value)
            {
                this.value = value;
            }

            public override string ToString()
            {
                return value() ?? "";
            }

            public object GetFixedObject()
            {
                return ToString();
            }
        }
    }
}
