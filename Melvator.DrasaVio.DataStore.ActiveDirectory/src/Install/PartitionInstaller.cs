/*
 * Creates or reuses an Active Directory application partition during setup, adds six fixed child
 * containers to it, and rewrites the access rules on its root and on several of those containers.
 * Install first finds which servers already hold a replica and sorts them into this computer, the
 * domain naming master and one other server. It then tries each of those in that order and stops
 * at the first one on which container creation, the permission edits and an emptiness check all
 * succeed. RemoveAccess, GetContainer, AssertContainerIsEmpty and CreateContainerFailSafe are
 * small helpers that each act on a DirectoryEntry passed in by Install. Whether a new partition
 * was saved is recorded in the installer state dictionary, and any failure is logged and rethrown,
 * wrapped with the log file path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using System.Security.AccessControl;
using Melvator.Util;
using System.Text.RegularExpressions;
using System.IO;
using Melvator.DrasaVio.Common;
using Melvator.DrasaVio.DataStore.ActiveDirectory.Configuration;

namespace Melvator.DrasaVio.DataStore.ActiveDirectory.Install
{
    /// <summary>
    /// RunInstaller(false) makes tools that scan an assembly for installers skip this class, so it
    /// runs only when another installer adds it. Parameter names, the Skip flag and the directory
    /// contexts come from InstallerBase.
    /// </summary>
    [RunInstaller(false)]
    public class PartitionInstaller : InstallerBase
    {
        /// <summary>
        /// Key in the installer state dictionary. Install sets it to false on entry and to true
        /// only after a new partition has been saved, so later install phases can tell whether this
        /// run created the partition.
        /// </summary>
        private const string STATE_PARTITION_SUCCESSFULLY_CREATED = "PartitionSuccessfullyCreated";

        //from winerror.h
        private const int HRESULT_OBJECT_ALREADY_EXISTS = unchecked((int)0x80071392);
        /// <summary>
        /// Compared with DirectoryServicesCOMException.ErrorCode when a looked-up container is
        /// absent. Each container step in Install treats it, like
        /// ActiveDirectoryObjectNotFoundException, as a warning rather than a failure.
        /// HRESULT_OBJECT_ALREADY_EXISTS above plays the same role in CreateContainerFailSafe.
        /// </summary>
        private const int HRESULT_DS_NO_SUCH_OBJECT = unchecked((int)0x80072030);

        /// <summary>
        /// Installer parameter read through Context.IsParameterTrue. When it is true, the
        /// enterprise read-only domain controller group gets neither read on the partition nor
        /// write on the counter attributes.
        /// </summary>
        public const string PARAM_PARTITION_NORODC = "NoRODCPermissions";

        public override string HelpText
        {
            get
            {
                // The four placeholders are filled from the base class parameter constants, so the
                // help text follows any rename of those names.
                return string.Format("DrasaVio Partition Installer Options:\r\n/{0}=<dcname>\r\n The name or IP address of the domain controller on which to install the\r\n DrasaVio application partition.\r\n\r\n/{1}=<dcusername>\r\n The username used to log into the domain controller.  The user must have the\r\n permissions necessary to administrate the domain controller.\r\n\r\n/{2}=<dcpassword>\r\n The password of the user logging into the domain controller.\r\n\r\n/{3}=<partition dn>\r\n The full distinguished name of the application to be created.\r\n Example: DC=DrasaVio,DC=example,DC=com\r\n\r\n", PARAM_DC_NAME, PARAM_DC_USERNAME, PARAM_DC_PASSWORD, PARAM_DC_PARTITION);
            }
        }

        /// <summary>
        /// Runs the whole setup in one pass: resolve the partition name, survey existing replicas,
        /// create the partition if absent, then apply containers and permissions on the first
        /// replica that accepts them. The outer try wraps every failure.
        /// UnauthorizedAccessException is rethrown with a hint about Enterprise Admins membership,
        /// and anything else as a plain Exception; both carry the full log file path and keep the
        /// original as the inner exception.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            try
            {
                // Written before base.Install and before any directory work, so the key is in the
                // state even when setup is skipped or fails early.
                stateSaver[STATE_PARTITION_SUCCESSFULLY_CREATED] = false;

                // The base install runs first and decides Skip, so when Skip is true nothing below
                // touches the directory.
                base.Install(stateSaver);
                if (!this.Skip)
                {
                    //make sure the given partition name isn't null or empty
                    string partitionName = Context.Parameters[PARAM_DC_PARTITION];
                    // An absent or empty partition parameter falls back to the name held by a
                    // newly built data store configuration object.
                    if (partitionName == null || partitionName == "")
                    {
                        ActiveDirectoryDataStoreConfiguration conf = new ActiveDirectoryDataStoreConfiguration();
                        partitionName = conf.PartitionName;
                    }

                    // This one context is used both to create a new partition and as the replica
                    // context for the naming master.
                    DirectoryContext configurationNamingContext = GetNamingContext();
                    // Three fixed slots decide the order in which replicas are tried later. Slot 0
                    // is this computer, or the creation context after a new partition is saved;
                    // slot 1 is the naming master; slot 2 is some other server. Unfilled slots
                    // stay null and are skipped.
                    DirectoryContext[] replicaContexts = new DirectoryContext[3];
                    // Compared below against lowercased server names, so a match needs it in the
                    // same lowercase form.
                    string namingMaster = GetNamingMaster();

                    // Lowercased so it can be compared with the lowercased server names from the
                    // partition.
                    string thisDC = NetUtil.GetFQDN().ToLower();
                    Context.LogMessage("This DC name: " + thisDC);
                    // Exact string comparison, so it is true only when the naming master name and
                    // this FQDN agree character for character.
                    bool isOnNamingMaster = (thisDC == namingMaster);

                    // A forest-wide context lets FindByName find the partition whichever server
                    // hosts it.
                    DirectoryContext forestContext = new DirectoryContext(DirectoryContextType.Forest, Forest.GetCurrentForest().Name);
                    // Cleared only when the naming master already holds a replica and this
                    // computer is not the naming master. All ACL work below is then skipped, but
                    // the containers are still created.
                    bool doPermissions = true;

                    // Set only by a successful lookup or by an already-exists error during
                    // creation; it decides whether a new partition is saved.
                    bool partitionAlreadyExists = false;
                    try
                    {
                        // FindByName throws ActiveDirectoryObjectNotFoundException when no
                        // partition has this name, which leaves partitionAlreadyExists false. An
                        // ActiveDirectoryOperationException is logged and rethrown to the outer
                        // handler.
                        using (ApplicationPartition partition = ApplicationPartition.FindByName(forestContext, partitionName))
                        {
                            partitionAlreadyExists = true;

                            Context.LogMessage("found partition " + partition.Name + " with servers:");
                            // Each listed server goes into exactly one slot. If several servers
                            // are neither this computer nor the naming master, each one overwrites
                            // slot 2, so only the last one listed is kept. Example: replicas dc1,
                            // dc2 and dc3, with this computer dc1 and naming master dc2, give
                            // slots [dc1, naming context, dc3].
                            foreach (DirectoryServer s in partition.DirectoryServers)
                            {
                                Context.LogMessage(s.Name);
                                string serverName = s.Name.ToLower();
                                // This computer is checked first, so when it is also the naming
                                // master it fills slot 0 and slot 1 stays empty.
                                if (thisDC == serverName)
                                {
                                    // A server-specific context, so the later FindByName and the
                                    // edits go straight to this computer's copy.
                                    replicaContexts[0] = new DirectoryContext(DirectoryContextType.DirectoryServer, s.Name);
                                }
                                else if (namingMaster == serverName)
                                {
                                    // Reuses the context from GetNamingContext rather than
                                    // building one from s.Name.
                                    replicaContexts[1] = configurationNamingContext;

                                    //if this is not on the naming master, then
                                    //this script will run when the script is run
                                    //on the naming master
                                    if (!isOnNamingMaster)
                                    {
                                        // When this flag is false, a run on this computer only
                                        // makes sure the containers exist and leaves every access
                                        // rule unchanged.
                                        doPermissions = false;
                                        Context.LogMessage("Skipping permission operations becase this is not the naming master, and the naming master already has a replica. These operations will (be/have been) done when the install is run on the naming master.");
                                    }
                                }
                                else
                                {
                                    // A context bound to that one server, tried last.
                                    replicaContexts[2] = new DirectoryContext(DirectoryContextType.DirectoryServer, s.Name);
                                }
                            }
                        }
                    }
                    catch (ActiveDirectoryObjectNotFoundException)
                    {
                        // Expected on a first install; the partition is created below.
                        Context.LogMessage("No existing partition found: " + partitionName);
                    }
                    catch (ActiveDirectoryOperationException)
                    {
                        // Rethrown after logging, so the surrounding handler wraps it with the log
                        // file path.
                        Context.LogMessage("Exception trying to get: " + partitionName);
                        throw;
                    }
                    
                    // Read once and used both for the RODC read grant and in the guard for the
                    // counter-attribute write rules.
                    bool noRODCPermissions = Context.IsParameterTrue(PARAM_PARTITION_NORODC);
                    // Only a log message. When doPermissions is false, every permission step is
                    // skipped later, not just the RODC ones.
                    if (noRODCPermissions || !doPermissions)
                    {
                        Context.LogMessage("Will skip RODC permission setting due to NORODC=1 or !doPermissions");
                    }

                    // Position matters. Index 0 (keys), 2 (secure settings), 3 (hashes) and 5
                    // (user pins) are referenced by index further down, so reordering or inserting
                    // entries changes which container gets which ACL treatment.
                    string[] containers = new string[]{
                        "DrasaVioKeys",
                        "DrasaVioSettings",
                        "DrasaVioSecureSettings",
                        "DrasaVioHashes",
                        "DrasaVioComputers",
                        "DrasaVioUserPins"
                    };

                    // if it does not already exist, create the partition!
                    if (!partitionAlreadyExists)
                    {
                        // Runs only when the forest lookup found nothing.
                        try
                        {
                            Context.LogMessage("Creating application partition: " + partitionName);
                            // The partition is created through the naming context. Once Save
                            // succeeds, slot 0 is replaced with that same context so the new
                            // partition is tried first.
                            using (ApplicationPartition newPartition = new ApplicationPartition(configurationNamingContext, partitionName))
                            {
                                newPartition.Save();
                                replicaContexts[0] = configurationNamingContext;
                            }
                            // Set only after Save returns. If Save throws anything other than the
                            // already-exists case, the flag stays false and the exception goes to
                            // the outer handler.
                            stateSaver[STATE_PARTITION_SUCCESSFULLY_CREATED] = true;
                        }
                        catch (ActiveDirectoryObjectExistsException)
                        {
                            // The partition appeared between the lookup and Save. No slot is
                            // filled here, so if the lookup found nothing, every slot stays null,
                            // the replica loop does nothing, and Install returns without creating
                            // containers.
                            partitionAlreadyExists = true;
                            Context.LogMessage("Application partition already exists.");
                        }
                    }

                    //create container objects
                    try
                    {
                        //we don't want to create the containers while NTDS is doing setup, which can take
                        //quite some time. Therefore, we first pick a replica, and operate only on that
                        //(and if we fail, we'll try another one)

                        Exception lastError = null;
                        // Lets the loop stop at the first replica that completes. lastError keeps
                        // only the most recent failure.
                        bool foundAtLeastOne = false;
                        // Slots are tried in index order: this computer, naming master, other
                        // server. An exception from one replica is caught, logged and stored, and
                        // the next non-null slot is tried.
                        foreach (DirectoryContext replicaContext in replicaContexts)
                        {
                            // Null slots are servers that were never found, or a failed creation,
                            // and are passed over.
                            if (replicaContext != null)
                            {
                                Context.LogMessage("Creating containers on existing replica: " + replicaContext.Name);
                                // The partition is looked up again through this replica's own
                                // context, so the edits land on that server's copy rather than on
                                // the forest-wide object read earlier.
                                try
                                {
                                    //get another copy of the partition as it is, may be different from
                                    //the one we collected our data from
                                    using (ApplicationPartition partition =
                                        ApplicationPartition.FindByName(replicaContext, partitionName))
                                    {
                                        // The partition root entry. Every container lookup and
                                        // every root ACL change below goes through it, and it is
                                        // disposed before partition.Save.
                                        using (DirectoryEntry appNC = partition.GetDirectoryEntry())
                                        {
                                            foreach (string container in containers)
                                            {
                                                // Each container is added directly under the
                                                // partition root with the container class. One that
                                                // already exists is logged and left unchanged.
                                                CreateContainerFailSafe(appNC, container);
                                            }
                                            // Committed before any ACL change, so the containers
                                            // exist for the GetContainer calls below.
                                            appNC.CommitChanges();

                                            // False only on a computer other than the naming
                                            // master when the naming master already holds a
                                            // replica.
                                            if (doPermissions)
                                            {
                                                //grant WDCs write permission,
                                                //but only if this is the naming master, due to 
                                                //replication restrictions
                                                Context.LogMessage("Setting WDC access rules on partition.");

                                                // Enterprise domain controllers get full control,
                                                // inherited by every object in the partition.
                                                ActiveDirectoryAccessRule ace = new ActiveDirectoryAccessRule(
                                                            new SecurityIdentifier(WellKnownSidType.EnterpriseControllersSid, null),
                                                            ActiveDirectoryRights.GenericAll,
                                                            AccessControlType.Allow,
                                                            ActiveDirectorySecurityInheritance.All);
                                                // Queued on the cached security descriptor and
                                                // written by the CommitChanges after the
                                                // NetworkService rule.
                                                appNC.ObjectSecurity.AddAccessRule(ace);

                                                //grant extended RODC read on partition
                                                SecurityIdentifier eRODCSID = null;
                                                // Skipped when the no-RODC parameter is true, which
                                                // leaves eRODCSID null.
                                                if (!noRODCPermissions)
                                                {
                                                    Context.LogMessage("Setting RODC permissions on partition.");

                                                    //the E-RODC group needs read on this partition
                                                    using (Domain d = Domain.GetComputerDomain())
                                                    {
                                                        using (DirectoryEntry de = d.GetDirectoryEntry())
                                                        {
                                                            // The domain SID is read as raw bytes from the
                                                            // domain object's objectSid attribute and parsed
                                                            // from offset 0.
                                                            byte[] bytesSID = (byte[])de.Properties["objectSid"].Value;
                                                            // Builds the guest account SID for this domain only
                                                            // to get a string carrying the domain prefix; that
                                                            // string ends in -501.
                                                            string guestSidString = new SecurityIdentifier(WellKnownSidType.AccountGuestSid,
                                                                new SecurityIdentifier(bytesSID, 0)).ToString();

                                                            // The trailing -501 is replaced with -498 to form
                                                            // the enterprise read-only domain controller group
                                                            // SID for this domain. Example: S-1-5-21-x-y-z-501
                                                            // becomes S-1-5-21-x-y-z-498.
                                                            Regex r = new Regex("-501\\}?$");
                                                            string sidString = r.Replace(guestSidString, "-498");
                                                            Context.LogMessage("Created E-RODC SID " + sidString + " from group sid " + guestSidString);

                                                            // Kept in a variable outside the using block,
                                                            // because the counter-attribute block further down
                                                            // needs it again.
                                                            eRODCSID = new SecurityIdentifier(sidString);
                                                            // Read access for that group, inherited by every
                                                            // object in the partition.
                                                            ace = new ActiveDirectoryAccessRule(
                                                                eRODCSID,
                                                                ActiveDirectoryRights.GenericRead,
                                                                AccessControlType.Allow,
                                                                ActiveDirectorySecurityInheritance.All);
                                                            appNC.ObjectSecurity.AddAccessRule(ace);

                                                        }
                                                    }
                                                }


                                                //grant access to network service
                                                Context.LogMessage("Setting local access rules on partition.");
                                                // NetworkService gets full control over the whole
                                                // partition, inherited everywhere.
                                                ace = new ActiveDirectoryAccessRule(
                                                            new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null),
                                                            ActiveDirectoryRights.GenericAll,
                                                            AccessControlType.Allow,
                                                            ActiveDirectorySecurityInheritance.All);
                                                appNC.ObjectSecurity.AddAccessRule(ace);

                                                // Writes the partition-wide grants before
                                                // RemoveAccess edits the same root and commits it
                                                // again.
                                                appNC.CommitChanges();

                                                //remove world/pre-win2k compat/authenticated users ace
                                                //which is automatically added to the root at this point
                                                Context.LogMessage("Removing default permissions on partition root");
                                                // RemoveAccess drops every Allow rule for each of
                                                // these three SIDs: world, pre-Windows 2000
                                                // compatible access and authenticated users.
                                                List<SecurityIdentifier> aclSidsToRemove = new List<SecurityIdentifier>();
                                                aclSidsToRemove.Add(new SecurityIdentifier(WellKnownSidType.WorldSid, null));
                                                aclSidsToRemove.Add(new SecurityIdentifier(WellKnownSidType.BuiltinPreWindows2000CompatibleAccessSid, null));
                                                aclSidsToRemove.Add(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null));

                                                // Root only, not recursive. Authenticated Users get
                                                // a non-inherited read rule back on the root further
                                                // down.
                                                RemoveAccess(appNC, aclSidsToRemove, false);

                                                Context.LogMessage("Removing default permission recursively on keys and hashes");

                                                // Each container step has its own try. A container
                                                // that has not replicated to this server yet,
                                                // signalled by
                                                // ActiveDirectoryObjectNotFoundException or the
                                                // no-such-object COM code, only logs a warning. Any
                                                // other COM error is rethrown and fails this
                                                // replica.
                                                try
                                                {
                                                    // Keys container, index 0, cleaned recursively, so
                                                    // existing objects under it lose the same Allow
                                                    // rules.
                                                    using (DirectoryEntry keysContainer = GetContainer(appNC, containers[0]))
                                                    {
                                                        RemoveAccess(keysContainer, aclSidsToRemove, true);
                                                    }
                                                }
                                                catch (ActiveDirectoryObjectNotFoundException)
                                                {
                                                    Context.LogMessage("Warning, DrasaVioKeys container does not exist (partition not fully replicated yet?)");
                                                }
                                                catch (DirectoryServicesCOMException e)
                                                {
                                                    // Children.Find reports a missing child as a COM
                                                    // error, so the error code decides between a warning
                                                    // and a rethrow.
                                                    if (e.ErrorCode == HRESULT_DS_NO_SUCH_OBJECT)
                                                    {
                                                        Context.LogMessage("Warning, DrasaVioKeys container does not exist (partition not fully replicated yet?)");
                                                    }
                                                    else
                                                    {
                                                        throw;
                                                    }
                                                }

                                                try
                                                {
                                                    // Hashes container, index 3, also cleaned
                                                    // recursively.
                                                    using (DirectoryEntry hashesContainer = GetContainer(appNC, containers[3]))
                                                    {
                                                        RemoveAccess(hashesContainer, aclSidsToRemove, true);
                                                    }
                                                }
                                                catch (ActiveDirectoryObjectNotFoundException)
                                                {
                                                    Context.LogMessage("Warning, DrasaVioHashes container does not exist (partition not fully replicated yet?)");
                                                }
                                                catch (DirectoryServicesCOMException e)
                                                {
                                                    if (e.ErrorCode == HRESULT_DS_NO_SUCH_OBJECT)
                                                    {
                                                        Context.LogMessage("Warning, DrasaVioHashes container does not exist (partition not fully replicated yet?)");
                                                    }
                                                    else
                                                    {
                                                        throw;
                                                    }
                                                }

                                                try
                                                {
                                                    // Secure settings container, index 2, cleaned on the
                                                    // container itself only.
                                                    using (DirectoryEntry secureSettings = GetContainer(appNC, containers[2]))
                                                    {
                                                        RemoveAccess(secureSettings, aclSidsToRemove, false);
                                                    }
                                                }
                                                catch (ActiveDirectoryObjectNotFoundException)
                                                {
                                                    Context.LogMessage("Warning, DrasaVioSecureSettings container does not exist (partition not fully replicated yet?)");
                                                }
                                                catch (DirectoryServicesCOMException e)
                                                {
                                                    if (e.ErrorCode == HRESULT_DS_NO_SUCH_OBJECT)
                                                    {
                                                        Context.LogMessage("Warning, DrasaVioSecureSettings container does not exist (partition not fully replicated yet?)");
                                                    }
                                                    else
                                                    {
                                                        throw;
                                                    }
                                                }


                                                try
                                                {
                                                    // User pins container, index 5, cleaned on the
                                                    // container itself only.
                                                    using (DirectoryEntry userpins = GetContainer(appNC, containers[5]))
                                                    {
                                                        RemoveAccess(userpins, aclSidsToRemove, false);
                                                    }
                                                }
                                                catch (ActiveDirectoryObjectNotFoundException)
                                                {
                                                    Context.LogMessage("Warning, DrasaVioUserPins container does not exist (partition not fully replicated yet?)");
                                                }
                                                catch (DirectoryServicesCOMException e)
                                                {
                                                    if (e.ErrorCode == HRESULT_DS_NO_SUCH_OBJECT)
                                                    {
                                                        Context.LogMessage("Warning, DrasaVioUserPins container does not exist (partition not fully replicated yet?)");
                                                    }
                                                    else
                                                    {
                                                        throw;
                                                    }
                                                }

                                                //give Authenticated Users read access
                                                Context.LogMessage("Setting read permission for Authenticated Users");
                                                // Added after the removal and with no inheritance,
                                                // so Authenticated Users can read the partition root
                                                // but the rule does not reach the containers. It is
                                                // written by the CommitChanges after the integrated
                                                // users check.
                                                appNC.ObjectSecurity.AddAccessRule(
                                                    new ActiveDirectoryAccessRule(
                                                        new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                                                        ActiveDirectoryRights.GenericRead,
                                                        AccessControlType.Allow,
                                                        ActiveDirectorySecurityInheritance.None)
                                                    );


                                                // The keys container gets a container-level read
                                                // rule, per-attribute read rules for key objects,
                                                // and creator owner rights, all committed together.
                                                try
                                                {
                                                    using (DirectoryEntry keysContainer = GetContainer(appNC, "DrasaVioKeys"))
                                                    {

                                                        // One SID shared by the container read rule and by
                                                        // every per-attribute rule below.
                                                        SecurityIdentifier usersRead = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

                                                        //have to add universal here to avoid confusing the canonicalizer
                                                        keysContainer.ObjectSecurity.AddAccessRule(
                                                            new ActiveDirectoryAccessRule(usersRead,
                                                                ActiveDirectoryRights.GenericRead,
                                                                AccessControlType.Allow,
                                                                ActiveDirectorySecurityInheritance.None));


                                                        //also grant read access for all extended attributes
                                                        // get the schema object names first
                                                        DirectoryContext schemaContext = GetSchemaContext();
                                                        // Filled from the schema by class and attribute name
                                                        // through the context from GetSchemaContext.
                                                        Guid keyObjectClassGuid;
                                                        List<Guid> keyPropertyGuids = new List<Guid>();
                                                        using (ActiveDirectorySchema schema = ActiveDirectorySchema.GetSchema(schemaContext))
                                                        {
                                                            // Class GUID used as the inherited object type, so
                                                            // the per-attribute rules reach only objects of this
                                                            // class.
                                                            keyObjectClassGuid = schema.FindClass("melvatorDrasaVioKey").SchemaGuid;

                                                            // Eleven attributes in all: objectClass,
                                                            // distinguishedName and CN, six key attributes,
                                                            // modifyTimeStamp, and the counter update timestamp.
                                                            keyPropertyGuids.Add(schema.FindProperty("objectClass").SchemaGuid);
                                                            keyPropertyGuids.Add(schema.FindProperty("distinguishedName").SchemaGuid);
                                                            keyPropertyGuids.Add(schema.FindProperty("CN").SchemaGuid);

                                                            keyPropertyGuids.Add(schema.FindProperty("melvatorDrasaVioPublicId").SchemaGuid);
                                                            keyPropertyGuids.Add(schema.FindProperty("melvatorDrasaVioUsername").SchemaGuid);
                                                            keyPropertyGuids.Add(schema.FindProperty("melvatorDrasaVioDomain").SchemaGuid);
                                                            keyPropertyGuids.Add(schema.FindProperty("melvatorDrasaVioTokenType").SchemaGuid);
                                                            keyPropertyGuids.Add(schema.FindProperty("melvatorDrasaVioDescriptiveID").SchemaGuid);
                                                            keyPropertyGuids.Add(schema.FindProperty("melvatorDrasaVioSerialNumber").SchemaGuid);
                                                            keyPropertyGuids.Add(schema.FindProperty("modifyTimeStamp").SchemaGuid);

                                                            //allow read on the counters, too
                                                            keyPropertyGuids.Add(schema.FindProperty("melvatorDrasaVioCounterUpdateTimeStamp").SchemaGuid);
                                                        }

                                                        // Adds one ReadProperty rule per collected attribute
                                                        // GUID, eleven in total. Each is inherited only by
                                                        // descendants of the key class, so none applies to
                                                        // the container itself.
                                                        foreach (Guid propertyGuid in keyPropertyGuids)
                                                        {
                                                            //this rule allows reading of any of the objects'
                                                            //indexed attributes.
                                                            ace = new ActiveDirectoryAccessRule(
                                                                usersRead,
                                                                ActiveDirectoryRights.ReadProperty,
                                                                AccessControlType.Allow,
                                                                propertyGuid,
                                                                ActiveDirectorySecurityInheritance.Descendents,
                                                                keyObjectClassGuid);
                                                            // Queued on the container's security descriptor; all
                                                            // are written by the CommitChanges below.
                                                            keysContainer.ObjectSecurity.AddAccessRule(ace);
                                                        }

                                                        //give creator/owner full control over their records
                                                        //this should make the attribute list above redundant, but we
                                                        //should keep it in case we need to downgrade a system
                                                        SecurityIdentifier creatorOwner = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
                                                        // Creator owner gets read control, write owner,
                                                        // validated writes, write property and list object
                                                        // on each key-class descendant. The account that
                                                        // creates a key object therefore holds these rights
                                                        // on that object.
                                                        keysContainer.ObjectSecurity.AddAccessRule(
                                            new ActiveDirectoryAccessRule(creatorOwner,
                                                ActiveDirectoryRights.ReadControl | ActiveDirectoryRights.WriteOwner | ActiveDirectoryRights.Self | ActiveDirectoryRights.WriteProperty | ActiveDirectoryRights.ListObject,
                                                AccessControlType.Allow,
                                                ActiveDirectorySecurityInheritance.Descendents, //containers only apply container-only aces
                                                keyObjectClassGuid));

                                                        // Writes the container read rule, the eleven
                                                        // attribute rules and the creator owner rule in one
                                                        // commit.
                                                        keysContainer.CommitChanges();
                                                    }
                                                }
                                                catch (ActiveDirectoryObjectNotFoundException)
                                                {
                                                    Context.LogMessage("Warning, DrasaVioKeys container does not exist (partition not fully replicated yet?)");
                                                }
                                                catch (DirectoryServicesCOMException e)
                                                {
                                                    if (e.ErrorCode == HRESULT_DS_NO_SUCH_OBJECT)
                                                    {
                                                        Context.LogMessage("Warning, DrasaVioKeys container does not exist (partition not fully replicated yet?)");
                                                    }
                                                    else
                                                    {
                                                        throw;
                                                    }
                                                }

                                                // Both conditions are checked because eRODCSID is
                                                // assigned only inside the RODC block above.
                                                if (!noRODCPermissions && eRODCSID != null)
                                                {
                                                    Context.LogMessage("Adding write permission for RODC on counter attributes");

                                                    try
                                                    {
                                                        // Fetched again because the earlier handle was
                                                        // disposed after its commit.
                                                        using (DirectoryEntry keysContainer = GetContainer(appNC, "DrasaVioKeys"))
                                                        {
                                                            //the RODC groups needs to check counters, therefore need write attribute permission
                                                            //they don't need permission to write the other (constant) attributes
                                                            Guid keyObjectClassGuid;
                                                            // Eight attribute GUIDs plus the class GUID. Each
                                                            // attribute GUID becomes one WriteProperty rule
                                                            // below.
                                                            Guid melvatorDrasaVioTimestampGuid;
                                                            Guid melvatorDrasaVioOtpCounterGuid;
                                                            Guid melvatorDrasaVioOathDriftGuid;
                                                            Guid melvatorDrasaVioCounterUpdateTimeStampGuid;
                                                            Guid melvatorDrasaVioTokenTypeGuid;
                                                            Guid melvatorDrasaVioLastValidOtpGuid;
                                                            Guid melvatorDrasaVioLastReplayOpenSourceGuid;
                                                            Guid melvatorDrasaVioLastReplayOpenSourceIPGuid;

                                                            // The schema is read again, so this block does not
                                                            // rely on the GUIDs gathered in the previous block.
                                                            using (ActiveDirectorySchema schema = ActiveDirectorySchema.GetSchema(GetSchemaContext()))
                                                            {
                                                                keyObjectClassGuid = schema.FindClass("melvatorDrasaVioKey").SchemaGuid;
                                                                melvatorDrasaVioTimestampGuid = schema.FindProperty("melvatorDrasaVioTimestamp").SchemaGuid;
                                                                melvatorDrasaVioOtpCounterGuid = schema.FindProperty("melvatorDrasaVioOtpCounter").SchemaGuid;
                                                                melvatorDrasaVioOathDriftGuid = schema.FindProperty("melvatorDrasaVioOathDrift").SchemaGuid;
                                                                melvatorDrasaVioCounterUpdateTimeStampGuid = schema.FindProperty("melvatorDrasaVioCounterUpdateTimeStamp").SchemaGuid;
                                                                melvatorDrasaVioTokenTypeGuid = schema.FindProperty("melvatorDrasaVioTokenType").SchemaGuid;
                                                                melvatorDrasaVioLastValidOtpGuid = schema.FindProperty("melvatorDrasaVioLastValidOtp").SchemaGuid;
                                                                melvatorDrasaVioLastReplayOpenSourceGuid = schema.FindProperty("melvatorDrasaVioLastReplayOpenSource").SchemaGuid;
                                                                melvatorDrasaVioLastReplayOpenSourceIPGuid = schema.FindProperty("melvatorDrasaVioLastReplayOpenSourceIP").SchemaGuid;
                                                            }

                                                            // Grants the RODC group WriteProperty on one
                                                            // attribute, inherited only by key-class
                                                            // descendants. The eight rules that follow differ
                                                            // only in the attribute GUID.
                                                            ace = new ActiveDirectoryAccessRule(
                                                                   eRODCSID,
                                                                   ActiveDirectoryRights.WriteProperty,
                                                                   AccessControlType.Allow,
                                                                   melvatorDrasaVioTimestampGuid,
                                                                   ActiveDirectorySecurityInheritance.Descendents,
                                                                   keyObjectClassGuid);
                                                            keysContainer.ObjectSecurity.AddAccessRule(ace);


                                                            // Same pattern for the OTP counter attribute; the
                                                            // other attributes follow in turn.
                                                            ace = new ActiveDirectoryAccessRule(
                                                                   eRODCSID,
                                                                   ActiveDirectoryRights.WriteProperty,
                                                                   AccessControlType.Allow,
                                                                   melvatorDrasaVioOtpCounterGuid,
                                                                   ActiveDirectorySecurityInheritance.Descendents,
                                                                   keyObjectClassGuid);
                                                            keysContainer.ObjectSecurity.AddAccessRule(ace);

                                                            ace = new ActiveDirectoryAccessRule(
                                                                   eRODCSID,
                                                                   ActiveDirectoryRights.WriteProperty,
                                                                   AccessControlType.Allow,
                                                                   melvatorDrasaVioOathDriftGuid,
                                                                   ActiveDirectorySecurityInheritance.Descendents,
                                                                   keyObjectClassGuid);
                                                            keysContainer.ObjectSecurity.AddAccessRule(ace);

                                                            ace = new ActiveDirectoryAccessRule(
                                                                   eRODCSID,
                                                                   ActiveDirectoryRights.WriteProperty,
                                                                   AccessControlType.Allow,
                                                                   melvatorDrasaVioCounterUpdateTimeStampGuid,
                                                                   ActiveDirectorySecurityInheritance.Descendents,
                                                                   keyObjectClassGuid);
                                                            keysContainer.ObjectSecurity.AddAccessRule(ace);

                                                            ace = new ActiveDirectoryAccessRule(
                                                                   eRODCSID,
                                                                   ActiveDirectoryRights.WriteProperty,
                                                                   AccessControlType.Allow,
                                                                   melvatorDrasaVioTokenTypeGuid,
                                                                   ActiveDirectorySecurityInheritance.Descendents,
                                                                   keyObjectClassGuid);
                                                            keysContainer.ObjectSecurity.AddAccessRule(ace);

                                                            ace = new ActiveDirectoryAccessRule(
                                                                   eRODCSID,
                                                                   ActiveDirectoryRights.WriteProperty,
                                                                   AccessControlType.Allow,
                                                                   melvatorDrasaVioLastValidOtpGuid,
                                                                   ActiveDirectorySecurityInheritance.Descendents,
                                                                   keyObjectClassGuid);
                                                            keysContainer.ObjectSecurity.AddAccessRule(ace);

                                                            ace = new ActiveDirectoryAccessRule(
                                                                   eRODCSID,
                                                                   ActiveDirectoryRights.WriteProperty,
                                                                   AccessControlType.Allow,
                                                                   melvatorDrasaVioLastReplayOpenSourceGuid,
                                                                   ActiveDirectorySecurityInheritance.Descendents,
                                                                   keyObjectClassGuid);
                                                            keysContainer.ObjectSecurity.AddAccessRule(ace);

                                                            ace = new ActiveDirectoryAccessRule(
                                                                   eRODCSID,
                                                                   ActiveDirectoryRights.WriteProperty,
                                                                   AccessControlType.Allow,
                                                                   melvatorDrasaVioLastReplayOpenSourceIPGuid,
                                                                   ActiveDirectorySecurityInheritance.Descendents,
                                                                   keyObjectClassGuid);
                                                            keysContainer.ObjectSecurity.AddAccessRule(ace);

                                                            // Writes all eight RODC rules in one commit.
                                                            keysContainer.CommitChanges();

                                                        }
                                                    }
                                                    catch (ActiveDirectoryObjectNotFoundException)
                                                    {
                                                        Context.LogMessage("Warning, DrasaVioKeys container does not exist (partition not fully replicated yet?)");
                                                    }
                                                    catch (DirectoryServicesCOMException e)
                                                    {
                                                        if (e.ErrorCode == HRESULT_DS_NO_SUCH_OBJECT)
                                                        {
                                                            Context.LogMessage("Warning, DrasaVioKeys container does not exist (partition not fully replicated yet?)");
                                                        }
                                                        else
                                                        {
                                                            throw;
                                                        }
                                                    }
                                                }

                                                // Runs after every ACL change but before the final
                                                // root commit. A non-empty hashes container raises
                                                // Win32Exception 145, which is rethrown with an
                                                // explanatory message and caught by the per-replica
                                                // handler. Every remaining replica then hits the
                                                // same check before the last error is rethrown.
                                                Context.LogMessage("Performing Integrated users check");

                                                //check for integrated users
                                                try
                                                {
                                                    // Any object of the hash class left in
                                                    // DrasaVioHashes means first-version integrated
                                                    // accounts remain, and setup must stop.
                                                    AssertContainerIsEmpty(appNC, "DrasaVioHashes", "melvatorDrasaVioHash");
                                                }
                                                catch (ActiveDirectoryObjectNotFoundException)
                                                {
                                                    Context.LogMessage("Warning, DrasaVioHashes container does not exist (partition not fully replicated yet?)");
                                                }
                                                catch (DirectoryServicesCOMException e)
                                                {
                                                    if (e.ErrorCode == HRESULT_DS_NO_SUCH_OBJECT)
                                                    {
                                                        Context.LogMessage("Warning, DrasaVioHashes container does not exist (partition not fully replicated yet?)");
                                                    }
                                                    else
                                                    {
                                                        throw;
                                                    }
                                                }
                                                catch (Win32Exception e)
                                                {
                                                    //145 = dir not empty
                                                    if (e.NativeErrorCode == 145)
                                                        throw new Win32Exception(145, "You have data records indicating the use of DrasaVio (version 1) Integrated user accounts. You must migrate or remove them before installing version 2. Please see http://kb.vendor.example/article/52 for details.");
                                                    else
                                                    {
                                                        // Any other Win32 error is rethrown unchanged.
                                                        throw;
                                                    }
                                                }

                                                // Commits the Authenticated Users root read rule
                                                // added above.
                                                appNC.CommitChanges();

                                            }
                                        }

                                        // Saves the partition object found for this replica, after
                                        // its root directory entry has been disposed.
                                        partition.Save();

                                    }

                                    // Reached only when every step above finished on this replica
                                    // without an uncaught exception.
                                    Context.LogMessage("Reached end of containers/permissions");
                                    foundAtLeastOne = true;
                                    // Once one replica is fully configured, later slots are not
                                    // touched.
                                    break;
                                }
                                catch (Exception e)
                                {
                                    // Logs the full exception text, including the stack, before
                                    // the next slot is tried.
                                    Context.LogMessage("Failed: " + e.ToString());
                                    lastError = e;
                                }
                            }
                        }

                        // Throws only when every replica tried failed. When all slots were null,
                        // lastError is null and nothing is thrown.
                        if (!foundAtLeastOne && lastError != null)
                        {
                            throw lastError;
                        }
                    }
                    catch (ActiveDirectoryObjectNotFoundException)
                    {
                        // Passed on unchanged to the outer handlers, which log it and wrap it with
                        // the log path.
                        throw; //in this case, the containers haven't replicated yet!
                    }


                }
            }
            catch (UnauthorizedAccessException e)
            {
                // Type, message and stack trace are logged before wrapping.
                Context.LogMessage(e.GetType().ToString());
                Context.LogMessage(e.Message);
                Context.LogMessage(e.StackTrace);
                // The log path comes from the installer's logfile parameter and is made absolute
                // through FileInfo.
                string logfilepath = new FileInfo(Context.Parameters["logfile"]).FullName;
                throw new UnauthorizedAccessException("while trying to set up the data partition. Please make sure your account has 'Enterprise Admins' group. Log file location: " + logfilepath, e);

            }
            catch (Exception e)
            {
                // Same logging as above for every other exception type, including the rethrown
                // replica errors.
                Context.LogMessage(e.GetType().ToString());
                Context.LogMessage(e.Message);
                Context.LogMessage(e.StackTrace);
               string logfilepath = new FileInfo(Context.Parameters["logfile"]).FullName;
                // The original exception is kept as the inner exception, so the log and the caller
                // can still see the root cause.
                throw new Exception("while trying to set up the data partition. Log file location: " + logfilepath, e);
            }
        }

        /// <summary>
        /// Removes every Allow rule for each SID in sidlist from the entry's security descriptor
        /// and commits. When recursive is true, it then repeats this for each child, depth first. A
        /// failure on an entry logs its name and rethrows, so that entry's children and any later
        /// siblings are not processed. An empty sidlist still commits and still walks the children.
        /// </summary>
        private void RemoveAccess(DirectoryEntry entry, List<SecurityIdentifier> sidlist, bool recursive)
        {
            try
            {
                // RemoveAccess on the security object removes all Allow rules for the SID,
                // whatever their rights or inheritance.
                foreach (SecurityIdentifier sid in sidlist)
                    entry.ObjectSecurity.RemoveAccess(sid, AccessControlType.Allow);
                // Committed per entry, so the changes to parents already processed stay in place
                // if a later child fails.
                entry.CommitChanges();
            }
            catch (Exception)
            {
                Context.LogMessage("Exception during entry " + entry.Name);
                throw;
            }
                       

            // Runs only after this entry's own commit has succeeded.
            if (recursive)
            {
                foreach (DirectoryEntry childEntry in entry.Children)
                {
                    // Each child from the enumeration is disposed once its whole subtree has been
                    // processed.
                    using (childEntry)
                    {
                        RemoveAccess(childEntry, sidlist, recursive);
                    }
                }
            }
            
        }

        /// <summary>
        /// Throws Win32Exception with code 145 when the named child container holds at least one
        /// object of the given objectClass, and returns quietly when it holds none. Example: a
        /// single matching object gives Count 1 and the throw. A missing container surfaces as the
        /// exception from Children.Find, which Install handles.
        /// </summary>
        private void AssertContainerIsEmpty(DirectoryEntry parentEntry, string containerName, string objectClass)
        {
            using (DirectoryEntry container = parentEntry.Children.Find("CN=" + containerName))
            {
                // Loads only cn, because only the number of matches matters.
                using (DirectorySearcher searcher = new DirectorySearcher(container, "(objectClass=" + objectClass + ")", new string[] { "cn" }))
                {
                    // A nonzero PageSize makes the search paged, so a large container is still
                    // searched without hitting the server's size limit.
                    searcher.PageSize = 1000;
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        // Any match stops setup. The count is checked, not which objects matched.
                        if (results.Count > 0)
                        {
                            Context.LogMessage("Cannot continue; there are items in the " + containerName + " container");
                            throw new Win32Exception(145);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the direct child named CN=containerName. The caller owns the returned entry and
        /// disposes it. Children.Find throws when the child does not exist, and Install handles
        /// that by exception type or error code.
        /// </summary>
        private DirectoryEntry GetContainer(DirectoryEntry parentEntry, string containerName)
        {
            return parentEntry.Children.Find("CN=" + containerName);
        }

        /// <summary>
        /// Adds CN=containerName with the container class under parentEntry and commits it
        /// immediately. An already-exists COM error is logged and ignored, so the method can run
        /// again on a partition that already has the container. Any other COM error propagates.
        /// </summary>
        private void CreateContainerFailSafe(DirectoryEntry parentEntry, string containerName)
        {
            try
            {
                Context.LogMessage("Creating container: " + containerName);
                using (DirectoryEntry container = parentEntry.Children.Add("CN=" + containerName, "container"))
                {
                    container.CommitChanges();
                }
            }
            catch (DirectoryServicesCOMException e)
            {
                // Only the already-exists code is absorbed; every other COM failure reaches the
                // replica loop in Install.
                if (e.ErrorCode != HRESULT_OBJECT_ALREADY_EXISTS)
                {
                    throw;
                }
                else
                {
                    Context.LogMessage("Container already exists: " + containerName);
                }
            }

        }
    }
}
