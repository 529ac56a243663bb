/*
 * Looks up one user in an LDAP directory and copies selected attributes into a User object. The
 * constructor only stores the server path, bind account, password and a filter template, and no
 * connection is made until retrieveUser. That method opens a DirectoryEntry, puts the escaped
 * username in place of $USERNAME in the template, and reads the first match in the subtree. Each
 * returned attribute is matched by name, ignoring case, against the constants and mapped onto a
 * User field, with computer and role lists parsed from delimited strings. The connector keeps the
 * configured bind account across calls and records the path of the latest found entry in userDN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.DirectoryServices;

using log4net;

using Melvator.DrasaVio.Common;

namespace Melvator.DrasaVio.Service.Connectors
{
    class LdapConnector
    {
        #region constants

        public const String USERNAME_ATT = "sAMAccountName";
        public const String USEREMAIL_ATT = "userPrincipalName";
        public const String USERPHONE_ATT = "telephoneNumber";
        public const String USERMPHONE_ATT = "mobile";
        public const String USERHPHONE_ATT = "homePhone";
        public const String USERCOMPUTERS_ATT = "aeADComputerList";
        public const String USERROLES_ATT = "aeRoles";
        public const String USERVALIDUNTIL_ATT = "accountExpires";
        #endregion

        /// <summary>
        /// Attributes the searcher asks the directory to return; an attribute missing here never
        /// reaches the mapping loop in retrieveUser, so a new mapping needs its name added too.
        /// </summary>
        private String[] props = { USEREMAIL_ATT, USERPHONE_ATT, USERMPHONE_ATT, USERHPHONE_ATT, USERCOMPUTERS_ATT, USERROLES_ATT, USERVALIDUNTIL_ATT };

        #region Members

        private string server;
        private string user;
        private string pw;
        /// <summary>
        /// Search filter template; retrieveUser replaces each $USERNAME in it with the escaped
        /// login name, so "(uid=$USERNAME)" with bob gives "(uid=bob)".
        /// </summary>
        private string filter;

        /// <summary>
        /// Set to the path of the entry found by the latest successful lookup; left unchanged when
        /// no entry matches.
        /// </summary>
        private String userDN;

        private static readonly ILog Log = LogManager.GetLogger
        (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// Only stores the settings; the server and bind user are checked on each retrieveUser
        /// call, not here.
        /// </summary>
        public LdapConnector(string ldapServer, string binduser, string bindpw, string userFilter)
        {
            server = ldapServer;
            user = binduser;
            pw = bindpw;
            filter = userFilter;
        }

        /// <summary>
        /// Replaces backslash, asterisk, parentheses and NUL with a backslash and two hex digits,
        /// so a username cannot change the filter's structure; a*b becomes a\2ab. Each character is
        /// looked at once, so escapes added here are never escaped again. Null is returned
        /// unchanged and empty yields empty.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null) return value;

            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the filled User, or null both when no entry matches and when the directory
        /// raises a DirectoryServicesCOMException, which is logged. Other exceptions reach the
        /// caller, including ArgumentException for a missing server or, outside the listed names, a
        /// missing bind user.
        /// </summary>
        public User retrieveUser(string username)
        {
            if (String.IsNullOrEmpty(this.server))
            {
                throw new ArgumentException("ldap server");
            }

            // The bind account of this lookup only; the configured one stays for later lookups.
            string bindUser = user, bindPw = pw;
            if (Constants.ALLOWED_LDAP_USERNAMES.Where(v => username == v).Any())
            {
                // The user is trying to login as the service user. This can only work
                // if the user is enabled as service user by setting the LdapDomain to
                // an empty string.
                bindUser = "";
                bindPw = "";
            }
            else if (String.IsNullOrEmpty(user))
            {
                throw new ArgumentException("ldap user");
            }

            DirectoryEntry ldapConnection = null;
            try
            {
                ldapConnection = new DirectoryEntry(server, bindUser, bindPw);
                // Escaping before substitution keeps characters such as * in the username from
                // matching many entries.
                String ldapQuery = filter.Replace("$USERNAME", EscapeLdapFilterValue(username));

                DirectorySearcher ldapSearch = new DirectorySearcher(ldapConnection,
                      ldapQuery, props, SearchScope.Subtree);
                // FindOne returns only one entry, so a filter matching several users yields just
                // one of them.
                SearchResult userResult = ldapSearch.FindOne();

                if (userResult == null) return null;

                userDN = userResult.Path;
                User retUser = new User();

                // The name comes from the caller's input, not the directory; sAMAccountName is not
                // among the loaded attributes.
                retUser.Username = username;

                ResultPropertyCollection userProperties
                      = userResult.Properties;
                foreach (String userKey in userProperties.PropertyNames)
                {
                    ResultPropertyValueCollection valueCollection = userProperties[userKey];

                    // An attribute can hold several values; for the single-value fields below a
                    // later value overwrites an earlier one.
                    foreach (Object userValue in valueCollection)
                    {
                        if (USEREMAIL_ATT.Equals(userKey, StringComparison.OrdinalIgnoreCase) && userValue != null)
                        {
                            retUser.Email = (string)userValue;
                        }

                        if (USERPHONE_ATT.Equals(userKey, StringComparison.OrdinalIgnoreCase) && userValue != null)
                        {
                            retUser.Phone = (string)userValue;
                        }

                        if (USERMPHONE_ATT.Equals(userKey, StringComparison.OrdinalIgnoreCase) && userValue != null)
                        {
                            retUser.MobilePhone = (string)userValue;
                        }

                        if (USERHPHONE_ATT.Equals(userKey, StringComparison.OrdinalIgnoreCase) && userValue != null)
                        {
                            retUser.HomePhone = (string)userValue;
                        }

                        if (USERCOMPUTERS_ATT.Equals(userKey, StringComparison.OrdinalIgnoreCase) && userValue != null)
                        {
                            // The value is a colon-separated list of name;value pairs: pc1;a:pc2;b
                            // gives Computers pc1→a and pc2→b. Text after a second ';' in one
                            // entry is dropped.
                            String[] eaColonSplit = ((string)userValue).Split(new char[] { ':' });
                            foreach (String eaColon in eaColonSplit)
                            {
                                String[] eaSemiSplit = eaColon.Split(new char[] { ';' });
                                // Dictionary.Add throws ArgumentException when the same computer
                                // name appears twice, and that exception is not caught below.
                                retUser.addComputer(eaSemiSplit[0], eaSemiSplit[1]);
                            }
                        }

                        if (USERROLES_ATT.Equals(userKey, StringComparison.OrdinalIgnoreCase) && userValue != null)
                        {
                            // Roles are a colon-separated list, each name used as both key and
                            // value: admin:user gives admin→admin and user→user.
                            String[] eaColonSplit = ((string)userValue).Split(new char[] { ':' });
                            foreach (String eaColon in eaColonSplit)
                            {
                                retUser.addRole(eaColon, eaColon);
                            }
                        }

                        if (USERVALIDUNTIL_ATT.Equals(userKey, StringComparison.OrdinalIgnoreCase) && userValue != null)
                        {
                            // The attribute holds a Windows file time as a long in UTC and is
                            // shown in the server's local time. 0 and the largest long mean the
                            // account never expires, and ValidUntil stays null.
                            long fileTime = Convert.ToInt64(userValue);
                            if (fileTime == 0 || fileTime == long.MaxValue) continue;
                            retUser.ValidUntil = DateTime.FromFileTimeUtc(fileTime).ToLocalTime();
                        }
                    }
                }

                return retUser;
            }
            catch (DirectoryServicesCOMException e)
            {
                Log.Error("Failed to authenticate user", e);
                return null;
            }
            finally
            {
                // Runs on every path, including the early null return and exceptions that
                // propagate, so the directory entry is always disposed.
                if (ldapConnection != null)
                {
                    ldapConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Data holder filled by retrieveUser. The computer and role dictionaries start empty, so
        /// the add methods work at once; a setter replaces a whole dictionary, and later add calls
        /// go to the new one.
        /// </summary>
        public class User
        {
            #region properties

            #region Username

            private string _username;
            public String Username
            {
                get { return this._username; }
                set { this._username = value; }
            }
            #endregion

            #region Email

            private string _email;
            public String Email
            {
                get { return this._email; }
                set { this._email = value; }
            }
            #endregion

            #region Phone

            private string _phone;
            public String Phone
            {
                get { return this._phone; }
                set { this._phone = value; }
            }
            #endregion

            #region MobilePhone

            private string _mphone;
            public String MobilePhone
            {
                get { return this._mphone; }
                set { this._mphone = value; }
            }
            #endregion

            #region HomePhone

            private string _hphone;
            public String HomePhone
            {
                get { return this._hphone; }
                set { this._hphone = value; }
            }
            #endregion

            #region validUntil

            /// <summary>
            /// Null means no expiry was read: the attribute was absent, or it held 0 or the largest
            /// long.
            /// </summary>
            private Nullable<DateTime> _validUntil;
            public Nullable<DateTime> ValidUntil
            {
                get { return this._validUntil; }
                set { this._validUntil = value; }
            }
            #endregion

            #region Computers

            private Dictionary<String, String> _computerDict = new Dictionary<string, string>();
            public Dictionary<String, String> Computers
            {
                get { return this._computerDict; }
                set { this._computerDict = value; }
            }
            public void addComputer(string k, string v)
            {
                this._computerDict.Add(k, v);
            }
            #endregion

            #region roles

            private Dictionary<String, String> _roleDict = new Dictionary<string, string>();
            public Dictionary<String, String> Roles
            {
                get { return this._roleDict; }
                set { this._roleDict = value; }
            }
            /// <summary>
            /// A role name repeated in one list makes Add throw, since each name is its own key.
            /// </summary>
            public void addRole(string k, string v)
            {
                this._roleDict.Add(k, v);
            }
            #endregion
            #endregion
        }
    }
}
