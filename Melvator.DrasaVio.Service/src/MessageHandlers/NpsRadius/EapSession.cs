/*
 * Holds the domain and user name of an EAP session with an expiry time set twenty seconds after
 * construction, and reports whether the local clock has reached that time.
 */
using System;

namespace Melvator.DrasaVio.Service.MessageHandlers.NpsRadius
{
    /// <summary>
    /// Encapsulates the state of an in-flight EAP REST session.
    /// </summary>
    class EapSession
    {
        string domain;
        string username;
        DateTime expiration;

        public string Domain
        {
            get { return domain; }
            set { domain = value; }
        }

        public string Username
        {
            get { return username; }
            set { username = value; }
        }

        public DateTime Expiration
        {
            get { return expiration; }
            set { expiration = value; }
        }

        /// <summary>
        /// Uses local time, like the constructor; the &gt;= makes a session count as expired at the
        /// exact expiry instant.
        /// </summary>
        public bool IsExpired { get { return DateTime.Now >= expiration; } }

        /// <summary>
        /// Default ctor
        /// </summary>
        /// <param name="domain">Domain</param>
        /// <param name="username">User name</param>
        public EapSession(string domain, string username)
        {
            this.domain = domain;
            this.username = username;
            // The lifetime is fixed at 20 seconds from creation, and assigning Expiration later
            // can move it.
            this.expiration = DateTime.Now + TimeSpan.FromSeconds(20d);
        }
    }
}
