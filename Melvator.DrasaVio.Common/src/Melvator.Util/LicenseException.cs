using System;

namespace Melvator.Util
{
    /// <summary>
    /// An operation stopped because the licence does not allow it.
    /// </summary>
    public class LicenseException : OperationCanceledException
    {
    }
}
