using System;
using System.Collections.Generic;
using System.Linq;
using Obnevio.LicenseManager.LMO.LicenseManagerService;
using Newtonsoft.Json;
using System.Net;


namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a license server Host
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Each value is a distinct bit so several pending edits combine in m_Dirty, and Update
        /// sends only the fields whose bit is set.
        /// </summary>
        [Flags]
        private enum ChangeFlags
        {
            Name = 0x0001,
            MACAddress = 0x0002,
            Fingerprint1 = 0x0004,
            Fingerprint2 = 0x0008,
            Comments = 0x0010
        }

        private Database m_Database;
        private LicenseManagerService.Host m_Host;
        /// <summary>
        /// Cleared only after a successful Register or Update response. ContainerID sets no bit, so
        /// Update never sends a container change.
        /// </summary>
        private ChangeFlags m_Dirty;

        /// <summary>
        /// Gets the database on which this host is defined.
        /// </summary>
        [JsonIgnore()]
        public Database Database { get { return m_Database; } }


        /// <summary>
        /// Gets the unique identifier of this host.
        /// </summary>
        public int ID { get { return m_Host.ID; } }

        /// <summary>
        /// Gets or sets the name associated with this host instance. 
        /// </summary>
        /// <remarks>The name is typically the NetBIOS name of the host.</remarks>
        public string Name { 
            get { return m_Host.Name; }
            // Marks the field dirty even if the value is unchanged, so it is still sent by the
            // next Update.
            set { m_Host.Name = value; m_Dirty |= ChangeFlags.Name; }
        }

        /// <summary>
        /// Gets or sets the MAC address associated with this host.
        /// </summary>
        public string MACAddress
        {
            get { return m_Host.MACAddress; }
            set { m_Host.MACAddress = value; m_Dirty |= ChangeFlags.MACAddress; }
        }

        /// <summary>
        /// Gets or sets the V1 fingerprint associated with this host.
        /// </summary>
        public string Fingerprint1
        {
            get { return m_Host.Fingerprint1; }
            set { m_Host.Fingerprint1 = value; m_Dirty |= ChangeFlags.Fingerprint1; }
        }


        /// <summary>
        /// Gets or sets the V2 fingerprint associated with this host.
        /// </summary>
        public string Fingerprint2
        {
            get { return m_Host.Fingerprint2; }
            set { m_Host.Fingerprint2 = value; m_Dirty |= ChangeFlags.Fingerprint2; }
        }

        /// <summary>
        /// Gets or sets comments associated with this host.
        /// </summary>
        public string Comments
        {
            get { return m_Host.Comments; }
            set { m_Host.Comments = value; m_Dirty |= ChangeFlags.Comments; }
        }

        /// <summary>
        /// Gets or sets the ID of the parent container to list the host under.
        /// </summary>
        public int ContainerID
        {
            get { return m_Host.ContainerID; }

            // A container can only be chosen before registration, since a positive ID means the
            // server has already assigned one.
            set
            {
                if (m_Host.ID > 0)
                {
                    throw new InvalidOperationException();
                }
                m_Host.ContainerID = value;
            }
        }

        internal Host(Database database)
        {
            this.m_Database = database;
            this.m_Host = new LicenseManagerService.Host();
            // New hosts are listed under container 1 unless ContainerID is set before Register.
            this.m_Host.ContainerID = 1;
        }

        /// <summary>
        /// Wraps an existing service object with no pending changes, so Update sends only the ID
        /// until a setter runs.
        /// </summary>
        internal Host(Database database, LicenseManagerService.Host host)
        {
            this.m_Database = database;
            this.m_Host = host;
        }

        #region Static methods

        /// <summary>
        /// Static factory method for a Host instance.
        /// </summary>
        /// <param name="database">The database for which the host instance is created.</param>
        /// <returns>A new Host instance.</returns>
        public static Host Create(Database database)
        {
            return new Host(database);
        }

        #endregion Static methods

        #region Public methods

        /// <summary>
        /// Register a new host with the license server.
        /// </summary>
        public int Register()
        {
            try
            {
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/host/register", null, true);
                using (HttpWebResponse response = WebUtils.SendRequest("POST", uriBuilder.Uri, m_Host, null))
                {
                    // Replaces the local state with the server's copy, which carries the assigned
                    // ID; from then on the ContainerID setter throws.
                    m_Host = WebUtils.DeserializeFromStream<LicenseManagerService.Host>(response.GetResponseStream());
                    m_Dirty = (ChangeFlags)0;
                    return 0;
                }
            }
            catch (Exception e)
            {
                // Every failure, including transport and deserialization errors, reaches callers
                // as the converted exception rather than a return code.
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Unregister a host from the license server
        /// </summary>
        public int Unregister()
        {
            try
            {
                System.Collections.Specialized.NameValueCollection queryArgs = new System.Collections.Specialized.NameValueCollection();
                queryArgs["id"] = m_Host.ID.ToString();
                UriBuilder builder = m_Database.GetUriBuilder("/lflicmgr/host/unregister", queryArgs, true);

                using (HttpWebResponse response = WebUtils.SendRequest("DELETE", builder.Uri))
                {
                    // A non-success status returns -1 instead of throwing, so callers must check
                    // the result. The local ID is left as it was.
                    if (WebUtils.IsSuccessStatusCode(response.StatusCode))
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Update the settings for this host in the license server.
        /// </summary>
        public int Update()
        {
            try
            {
                // Only update the fields that were changed
                HostUpdateHelper updateHelper = new HostUpdateHelper();
                // The ID is always sent; fields whose bit is not set stay at the helper's
                // defaults.
                updateHelper.ID = m_Host.ID;
                if ((m_Dirty & ChangeFlags.Comments) != 0)
                {
                    updateHelper.Comments = m_Host.Comments;
                }
                if ((m_Dirty & ChangeFlags.Fingerprint1) != 0)
                {
                    updateHelper.Fingerprint1 = m_Host.Fingerprint1;
                }
                if ((m_Dirty & ChangeFlags.Fingerprint2) != 0)
                {
                    updateHelper.Fingerprint2 = m_Host.Fingerprint2;
                }
                if ((m_Dirty & ChangeFlags.MACAddress) != 0)
                {
                    updateHelper.MACAddress = m_Host.MACAddress;
                }
                if ((m_Dirty & ChangeFlags.Name) != 0)
                {
                    updateHelper.Name = m_Host.Name;
                }

                System.Collections.Specialized.NameValueCollection queryArgs = new System.Collections.Specialized.NameValueCollection();
                queryArgs["id"] = m_Host.ID.ToString();
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/host/update", queryArgs, true);

                // The ID travels both in the query string and in the body.
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", uriBuilder.Uri, updateHelper, null))
                {
                    int serverRes = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                    // Reset only after the response is read. If the request throws, the flags
                    // survive and a retry resends the same fields.
                    m_Dirty = (ChangeFlags)0;
                    // The server's integer is returned as is, without interpretation.
                    return serverRes;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Get the parent Container object of this host object.
        /// </summary>
        /// <returns>Container</returns>
        /// <exception cref="LMException">LMException etc.</exception>
        public Container GetContainer()
        {
            try
            {
                // For a host that has not been registered, this is container 1 unless ContainerID
                // was changed.
                return m_Database.GetContainer(m_Host.ContainerID);
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Get the access control entries for this host.
        /// </summary>
        /// <returns>List of associated AccessControlEntry object.</returns>
        public List<AccessControlEntry> GetACEs()
        {
            try
            {
                System.Collections.Specialized.NameValueCollection queryArgs = new System.Collections.Specialized.NameValueCollection();
                queryArgs["id"] = m_Host.ID.ToString();
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/host/lookupACEs", queryArgs, true);

                using (HttpWebResponse response = WebUtils.SendRequest("GET", uriBuilder.Uri))
                {
                    List<LicenseManagerService.AccessControlEntry> serverResult = WebUtils.DeserializeFromStream<List<LicenseManagerService.AccessControlEntry>>(response.GetResponseStream());
                    // An empty server result yields an empty list; each entry is wrapped in the
                    // managed type.
                    List<AccessControlEntry> aces = new List<AccessControlEntry>();

                    // Convert to managed ACE
                    foreach (LicenseManagerService.AccessControlEntry serverAce in serverResult)
                    {
                        aces.Add(new AccessControlEntry(serverAce));
                    }
                    return aces;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Set the access control entries for this host.
        /// </summary>
        /// <param name="aces">List of associated AccessControlEntry object.</param>
        /// <exception cref="LMException">LMException etc.</exception>
        public int SetACEs(List<AccessControlEntry> aces)
        {
            try
            {
                // The array is sent in list order. A null list throws here and surfaces through
                // ConvertLMException.
                LicenseManagerService.AccessControlEntry[] aceArray = new LicenseManagerService.AccessControlEntry[aces.Count];
                for (int i = 0; i < aces.Count; i++)
                {
                    aceArray[i] = aces[i].ACE;
                }
                System.Collections.Specialized.NameValueCollection queryArgs = new System.Collections.Specialized.NameValueCollection();
                queryArgs["id"] = m_Host.ID.ToString();
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/host/setACEs", queryArgs, true);

                using (HttpWebResponse response = WebUtils.SendRequest("PUT", uriBuilder.Uri, aceArray, null))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }


        #endregion Public methods

    }
}
