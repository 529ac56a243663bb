using System;
using System.DirectoryServices.ActiveDirectory;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using Melvator.Configuration;
using Melvator.DrasaVio.Interop;
using Melvator.Util;

namespace Melvator.DrasaVio.DataStore.ActiveDirectory.Configuration
{
    /// <summary>
    /// Configuration class used by an <see cref="ActiveDirectoryDataStore"/> to store
    /// configuration information about an Active Directory server
    /// and securely connect to it.</summary>
    public class ActiveDirectoryDataStoreConfiguration : IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ActiveDirectoryDataStoreConfiguration));

        /// <summary>
        /// Construct an Active Directory data store configuration from the configuration.</summary>
        /// <param name="config">Configuration to use.</param>
        public ActiveDirectoryDataStoreConfiguration(IConfiguration config)
        {
            // An invalid or missing hostname is dropped here, so SetDefaults later discovers one
            // from the machine's domain.
            String domainControllerName = config["DomainControllerName"];
            if (StringUtil.IsWellFormattedHostname(domainControllerName))
            {
                this.dcName = domainControllerName;
            }

            this.username = config["DomainControllerUsername"];
            this.password = config["DomainControllerPassword"];
            this.partition = config["DomainControllerPartition"];
            // Sealing is on unless the setting is exactly "false", while SSL and CustomLdapSource
            // are on only when the setting is exactly "true". A missing SSL setting stays unset,
            // so SetDefaults turns SSL on when it has to discover the DC name.
            this.sealing = config["DomainControllerSealing"] != "false";
            this.ssl = config["DomainControllerSSL"] == null ? (bool?)null : config["DomainControllerSSL"] == "true";
            this.customLdapSource = config["CustomLdapSource"] == "true";

            // Hooks are installed before SetDefaults, so any directory lookups made while
            // defaulting already go through the native path.
            if (this.CustomLdapSource)
            {
                DrasaVioNative.SetHooks();
            }

            // Runs last so that explicit settings read above are kept, and only empty fields and
            // unset sealing or SSL are filled.
            SetDefaults();
        }

        /// <summary>
        /// Construct an empty Active Directory data store configuration.  All fields set to defaults.</summary>
        public ActiveDirectoryDataStoreConfiguration()
        {
            SetDefaults();
        }

        /// <summary>
        /// Undoes the hooks installed by the constructor. Clearing the flag makes a second Dispose
        /// call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.CustomLdapSource)
            {
                DrasaVioNative.UnsetHooks();
                this.customLdapSource = false;
            }
        }

        /// <summary>
        /// Domain Controller network name.  If this is set and <see cref="WriteableDomainControllerName"/>
        /// is not, then both will be set to the same value.</summary>
        public String DomainControllerName
        {
            get { return this.dcName; }

            set
            {
                if (StringUtil.IsWellFormattedHostname(value))
                {
                    this.dcName = value;
                }

                // SetDefaults runs even when the value was rejected, so an invalid name leaves the
                // old value or triggers rediscovery.
                this.SetDefaults();
            }
        }

        /// <summary>
        /// Writeable Domain Controller network name.
        /// If not set, it will be set to the same value as the <see cref="DomainControllerName"/>
        /// if that is set.  If that name is a read-only domain controller, this will be
        /// a writable domain controller discovered via the <see cref="LocatorOptions.WriteableRequired"/>
        /// option of <see cref="Domain.FindDomainController(LocatorOptions)"/>.</summary>
        public String WriteableDomainControllerName
        {
            get
            {
                // Resolved on first read, because finding a writable controller may need a network
                // lookup.
                this.LazySetWriteableDC();
                return this.writeableDCName;
            }

            set
            {
                if (StringUtil.IsWellFormattedHostname(value))
                {
                    this.writeableDCName = value;
                }
            }
        }

        /// <summary>
        /// Username to use to connect to the Domain Controller.  This should be in the form of:
        /// SOMEDOMAIN\user or a Distinguished Name.
        /// The DC should allow LDAP essage encryption for this name/password combination.
        /// <see cref="System.DirectoryServices.AuthenticationTypes.Secure"/> is used for authentication.
        /// </summary>
        public String DomainControllerUsername
        {
            get { return this.username; }
            set { this.username = value; this.SetDefaults(); }
        }

        /// <summary>
        /// Password used to connect to Domain Controller. The DC should allow LDAP essage 
        /// encryption for this name/password combination.
        /// <see cref="System.DirectoryServices.AuthenticationTypes.Secure"/> is used for authentication.
        /// </summary>
        public String DomainControllerPassword
        {
            get { return this.password; }
            set { this.password = value; this.SetDefaults(); }
        }

        /// <summary>
        /// Distinguished Name of the root of the DrasaVio application partition of the directory.  
        /// The DC should allow LDAP essage encryption for this partition.
        /// <see cref="System.DirectoryServices.AuthenticationTypes.Secure"/> is used for authentication.
        /// </summary>
        public String PartitionName
        {
            get {
                // An empty partition is resolved from the computer's domain. It stays null when
                // the machine is not joined, and then the getter throws.
                this.LazySetDefaultPartitionName();

                if (this.partition == null)
                {
                    throw new DataStoreException("Unable to determine DrasaVio Active Directory partition name.  Are we connected to a domain?");
                }

                return this.partition; 
            }

            set { this.partition = value; this.SetDefaults(); }
        }

        /// <summary>
        /// Should DrasaVio use message encryption when communicating
        /// with the AD server.  <see cref="System.DirectoryServices.AuthenticationTypes.Sealing"/>
        /// is used in combination with <see cref="System.DirectoryServices.AuthenticationTypes.Secure"/>
        /// if this is true.  If you want Sealing, you should run with
        /// .ssl set on so the password is not passed in clear text.
        /// 
        /// By design, if you are on a machine that is a PrimaryDS or BackupDS, the default for this is 
        /// true.  The default hostname is the machine name for the DC when on a DC, and we want to avoid
        /// any foolishness with an MITM, so we use the security protocol.  If you are not a Primary or
        /// Backup DC, and the DNS of your DC is incorrect, the default behavior is to validate certs
        /// leading to you not being able to connect.  But this is okay, because is known that incorrect DNS
        /// translates to a security problem.  If your DC has the proper certs and DNS, you should be able to connect.  
        /// In all other cases, the user must specify ssl and sealing manually and
        /// set the hostname.</summary>
        public bool Sealing
        {
            // An unset value reads as false. SetDefaults sets it to true only when the DC name had
            // to be discovered.
            get { return this.sealing.HasValue && this.sealing.Value; }

            set { this.sealing = value; }
        }

        /// <summary>
        /// Should DrasaVio use SSL to communicate to the AD server.
        /// <see cref="System.DirectoryServices.AuthenticationTypes.SecureSocketsLayer"/>
        /// is used in combination with <see cref="System.DirectoryServices.AuthenticationTypes.Secure"/>
        /// if this is true. </summary>
        public bool SSL
        {
            get { return this.ssl.HasValue && this.ssl.Value; }

            set { this.ssl = value; }
        }

        /// <summary>
        /// Should DrasaVio bypass ADSI/LDAP and cut straight to the chase?
        /// If this is set to true, the DrasaVio implementation will hook the ADSI/LDAP
        /// calls at the earliest opportunity and redirect them into native code, using
        /// Windows ldap.dll directly for speed and efficiency.  This will result in ADSI/LDAP
        /// policies and params not applying, but may be desirable in certain situations.</summary>
        public bool CustomLdapSource
        {
            get { return this.customLdapSource.HasValue && this.customLdapSource.Value; }

            set { this.customLdapSource = value; }
        }

        public override System.String ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.GetType().Name).Append("[")
              .Append("DomainControllerName=").Append(this.dcName)
              .Append("; PartitionName=").Append(this.partition)
              .Append("; Username=").Append(StringUtil.OutputEscape(this.username))
              .Append("; Password=");
            // The password is never written out, so this string can go to logs.
            sb.Append("*secret*");
            sb.Append("; Sealing=").Append(sealing)
              .Append("; SSL=").Append(ssl)
              .Append("; CustomLdapSource=").Append(customLdapSource)
              .Append("]");

            return sb.ToString();
        }

        /// <summary>
        /// Returns the distinguished name of this computer's domain, or null when the domain cannot
        /// be found. Virtual so it can be overridden.
        /// </summary>
        protected internal virtual String GetDomainDN()
        {
            String domainDN;
            Domain domain;

            try {
                log.Debug("Looking up this machine's domain...");
                domain = Domain.GetComputerDomain();
            } catch (Exception e) {
                log.Warn("Unable to determine this machine's domain.", e);
                domain = null;
            }

            if (domain != null) {
                using (domain) {
                    log.Debug("Computer domain found.  Getting domain entry for domain.");
                    using (System.DirectoryServices.DirectoryEntry entry = domain.GetDirectoryEntry()) {
                        log.Debug("Extract distinguishedName from computer domain entry.");
                        // The domain and its entry are both disposed here, because each holds a
                        // directory connection.
                        domainDN = entry.Properties["distinguishedName"].Value.ToString();
                    }
                }

                // Logs the default partition the caller makes of this domain's distinguished name.
                log.DebugFormat("Application partition defaulted to: {0}", HttpUtility.HtmlEncode("DC=DrasaVio," + domainDN));
            } else {
                domainDN = null;
            }

            return domainDN;            
        }

        private void LazySetDefaultPartitionName()
        {
            // Double-checked locking: the check is repeated under the lock so that two threads do
            // not both query the domain.
            if (partition == null || partition.Length == 0)
            {
                lock (this) {
                    if (partition == null || partition.Length == 0) {
                        log.DebugFormat("No application partition set.  Setting default...");

                        String domainDN = this.GetDomainDN();
                        if (domainDN != null) {
                            // The application partition sits directly under the domain root. For
                            // example, domain "DC=corp,DC=example" gives
                            // "DC=DrasaVio,DC=corp,DC=example".
                            this.partition = "DC=DrasaVio," + domainDN;
                        } else {
                            log.WarnFormat("No default domain found.  No default has been set.");
                            this.partition = null;
                        }

                    }
                }
            }
        }

        private void LazySetWriteableDC()
        {
            if (String.IsNullOrEmpty(this.writeableDCName))
            {
                log.DebugFormat("Checking local DC writeability...");
                DomainConfigUtil.DomainInfo info = DomainConfigUtil.GetDomainInfo();
                // A read-only domain controller cannot take writes, so a writable one is located
                // in the domain instead. If that lookup fails here, the exception reaches the
                // caller.
                if ((info.Flags & (uint)DomainConfigUtil.DSROLE_FLAGS.DS_ROLE_PRIMARY_DS_READONLY_DC) == (uint)DomainConfigUtil.DSROLE_FLAGS.DS_ROLE_PRIMARY_DS_READONLY_DC)
                {
                    log.DebugFormat("Machine role reports {0}", "DSROLE_PRIMARY_DS_READONLY " + info.Flags);
                    String writeableDC;
                    using (Domain domain = Domain.GetComputerDomain())
                    using (DomainController dc = domain.FindDomainController(LocatorOptions.WriteableRequired))
                    {
                        writeableDC = dc.Name;
                    }

                    // If the discovered name is not a valid hostname, the field stays empty and
                    // the lookup is tried again on the next read.
                    if (StringUtil.IsWellFormattedHostname(writeableDC))
                    {
                        this.writeableDCName = writeableDC;
                    }

                    log.DebugFormat("Writeable DC name defaulted to: {0}", HttpUtility.UrlEncode(this.writeableDCName));
                }
                else
                {
                    log.DebugFormat("Machine role flags {0}", info.Flags);
                    // On any other role, writes go to the same controller used for reads.
                    this.writeableDCName = this.dcName;
                }
            }
        }

        private void SetDefaults()
        {
            log.DebugFormat("Setting configuration defaults.");

            if (String.IsNullOrEmpty(this.dcName))
            {
                log.DebugFormat("No DC name set.  Setting default...");
                String dcName;
                DomainConfigUtil.DSROLE_MACHINE_ROLE role = DomainConfigUtil.GetDomainInfo().MachineRole;
                // On a domain controller, the machine's own fully qualified name is used as the DC
                // name.
                if ((role == DomainConfigUtil.DSROLE_MACHINE_ROLE.DSROLE_ROLE_PRIMARY_DC) ||
                    (role == DomainConfigUtil.DSROLE_MACHINE_ROLE.DSROLE_ROLE_BACKUP_DC))
                {
                    dcName = NetUtil.GetFQDN();
                    
                    if (StringUtil.IsWellFormattedHostname(dcName))
                    {
                        this.dcName = dcName;
                    }
                }
                else
                {
                    // A machine outside a domain throws here. The DC name is then left empty and
                    // the error is only logged.
                    try
                    {
                        using (Domain domain = Domain.GetComputerDomain())
                        using (DomainController dc = domain.FindDomainController(LocatorOptions.WriteableRequired))
                        {
                            dcName = dc.Name;
                        }

                        if (StringUtil.IsWellFormattedHostname(dcName))
                        {
                            this.dcName = dcName;
                        }
                    }
                    catch (Exception e) {
                        log.DebugFormat("We are not on a domain; can't set dcName. {0}", e.ToString());
                    }
                }

                log.DebugFormat("DC name defaulted to: {0}", HttpUtility.UrlEncode(this.dcName));

                // If you are looking up the dcName using DNS instead of having it passed in,
                // this represents an additional security vulnerability.  So when we default
                // it, we should also default to use SSL.  When we are a DC, certs should be
                // in place such that our root cert authority will allow us to connect to ourself
                // so security is maintained.
                if (!this.sealing.HasValue)
                {
                    this.sealing = true;
                }

                if (!this.ssl.HasValue)
                {
                    this.ssl = true;
                }
            }
            else
            {
                // An explicitly set writable name is kept; an unset one is filled on first read by
                // LazySetWriteableDC, with this DC or, on a read-only DC machine, a writable one.
                log.DebugFormat("DC is specified in the configuration; writeable DC defaults to it when first read");
            }
            this.LazySetDefaultPartitionName();   

        }

        private String dcName, writeableDCName;
        private String username, password, partition;
        private bool? sealing;
        private bool? ssl;
        private bool? customLdapSource;
    }
}
