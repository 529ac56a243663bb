using System.Collections.Generic;

namespace Melvator.DrasaVio.Common
{
    public static class Constants
    {
        /// <summary>
        /// Service-user names that the LDAP connector looks up with an anonymous bind; none by
        /// default.
        /// </summary>
        public static readonly IEnumerable<string> ALLOWED_LDAP_USERNAMES = new string[0];
    }
}
