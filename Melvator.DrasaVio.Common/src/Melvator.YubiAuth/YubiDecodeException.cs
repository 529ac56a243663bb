using System;

namespace Melvator.YubiAuth
{
    /// <summary>
    /// A YubiKey OTP or public ID that cannot be read.
    /// </summary>
    public class YubiDecodeException : Exception
    {
        public YubiDecodeException(string message) : base(message) { }
    }
}
