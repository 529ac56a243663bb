using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Melvator.Util
{
    /// <summary>
    /// Secrets to wipe when a block ends: on Dispose each byte array is zeroed and each
    /// IDisposable disposed (DisposeUtil.SafeDispose), then each pinning handle freed, in the
    /// order they were added.
    /// </summary>
    public class DisposeList : System.IDisposable
    {
        private readonly List<object> items = new List<object>();

        public void Add(object item)
        {
            items.Add(item);
        }

        public void Dispose()
        {
            foreach (object item in items)
            {
                if (item is GCHandle)
                    ((GCHandle)item).Free();
                else
                    DisposeUtil.SafeDispose(item);
            }
            items.Clear();
        }
    }
}
