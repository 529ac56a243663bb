using System;
using System.Collections;
using log4net;

namespace Melvator.Util
{
    public static class DisposeUtil
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DisposeUtil));

        /// <summary>
        /// Releases what it is given without throwing: a byte array is zeroed, an IDisposable is
        /// disposed, and each item of any other collection is released this way. Null and other
        /// objects are left alone.
        /// </summary>
        public static void SafeDispose(object o)
        {
            try
            {
                byte[] bytes = o as byte[];
                IDisposable disposable = o as IDisposable;
                IEnumerable items = o as IEnumerable;
                if (bytes != null)
                    Array.Clear(bytes, 0, bytes.Length);
                else if (disposable != null)
                    disposable.Dispose();
                else if (items != null && !(o is string))
                {
                    foreach (object item in items)
                        SafeDispose(item);
                }
            }
            catch (Exception e)
            {
                log.Warn("Ignoring a failure to dispose " + o.GetType(), e);
            }
        }
    }
}
