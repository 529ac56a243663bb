using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Melvator.Util;

namespace TPMCommon
{
    public static class Util
    {
        /// <summary>
        /// A task that completes when the token is cancelled.
        /// </summary>
        public static Task WhenCanceled(CancellationToken cancellationToken)
        {
            var canceled = new TaskCompletionSource<bool>();
            cancellationToken.Register(() => canceled.TrySetResult(true));
            return canceled.Task;
        }

        /// <summary>
        /// count cryptographically random bytes, pinned so no copy is left behind; disposeList
        /// zeroes and unpins them.
        /// </summary>
        public static byte[] GetPinnedRandomBytes(int count, DisposeList disposeList)
        {
            var bytes = new byte[count];
            disposeList.Add(bytes);
            disposeList.Add(GCHandle.Alloc(bytes, GCHandleType.Pinned));
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(bytes);
            }
            return bytes;
        }
    }
}
