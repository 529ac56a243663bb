using System.Configuration.Install;
using System.DirectoryServices.ActiveDirectory;

namespace Melvator.DrasaVio.Common
{
    /// <summary>
    /// Base of the DrasaVio installers that work on the directory. The domain controller and the
    /// account come from the install parameters (/dcname, /dcusername, /dcpassword); without a
    /// domain controller the machine's own forest is used.
    /// </summary>
    public abstract class InstallerBase : Installer
    {
        public const string PARAM_DC_NAME = "dcname";
        public const string PARAM_DC_USERNAME = "dcusername";
        public const string PARAM_DC_PASSWORD = "dcpassword";
        public const string PARAM_DC_PARTITION = "partition";

        /// <summary>
        /// Set by the installer that chains this one to leave its work out.
        /// </summary>
        public bool Skip { get; set; }

        /// <summary>
        /// The domain naming master, where application partitions are created.
        /// </summary>
        protected DirectoryContext GetNamingContext()
        {
            return GetServerContext(GetNamingMaster());
        }

        /// <summary>
        /// The domain naming master's name, lower-cased.
        /// </summary>
        protected string GetNamingMaster()
        {
            using (Forest forest = GetForest())
            {
                return forest.NamingRoleOwner.Name.ToLower();
            }
        }

        /// <summary>
        /// The schema master.
        /// </summary>
        protected DirectoryContext GetSchemaContext()
        {
            using (Forest forest = GetForest())
            {
                return GetServerContext(forest.SchemaRoleOwner.Name);
            }
        }

        private Forest GetForest()
        {
            string dcName = Context.Parameters[PARAM_DC_NAME];
            return string.IsNullOrEmpty(dcName) ? Forest.GetCurrentForest() : Forest.GetForest(GetServerContext(dcName));
        }

        private DirectoryContext GetServerContext(string server)
        {
            return new DirectoryContext(DirectoryContextType.DirectoryServer, server,
                Context.Parameters[PARAM_DC_USERNAME], Context.Parameters[PARAM_DC_PASSWORD]);
        }
    }
}
