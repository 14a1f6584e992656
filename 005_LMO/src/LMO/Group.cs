using System;
using System.Collections.Generic;
using System.Net;
using Obnevio.LicenseManager.LMO.LicenseManagerService;
using System.Collections.Specialized;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using Newtonsoft.Json;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// A group object represents a group of user accounts in the License Manager database.
    /// </summary>
    public class Group : ITrustee
    {
        /// <summary>
        /// The change flags for the group.
        /// </summary>
        [Flags]
        private enum ChangeFlags
        {
            /// <summary>
            /// The group name has changed.
            /// </summary>
            Name = 0x01,

            /// <summary>
            /// The group flags have changed.
            /// </summary>
            Flags = 0x02,

            /// <summary>
            /// The group comments have changed.
            /// </summary>
            Comments = 0x04,

            /// <summary>
            /// The group container ID has changed.
            /// </summary>
            ContainerID = 0x08
        }

        /// <summary>
        /// All property reads and writes go straight to m_Group, the service's wire object.
        /// m_Database supplies the base address for every request.
        /// </summary>
        private Database m_Database;
        private LicenseManagerService.Group m_Group;
        /// <summary>
        /// Holds one bit per ChangeFlags member, set by the Name, Comments, ContainerID and Flags
        /// setters. Register and Update reset it to zero once a response body has been read. If the
        /// request throws, the bits stay set.
        /// </summary>
        private ChangeFlags m_Dirty;

        /// <summary>
        /// Body of the member-pagination POST. The group's SID travels with the listing options
        /// instead of in the query string.
        /// </summary>
        private class GroupMembershipPaginationArgs
        {
            public string SID { get; set; }
            public TrusteeListingHelper ListingHelper { get; set; }
        }

        /// <summary>
        /// Gets the database object.
        /// </summary>
        [JsonIgnore]
        public Database Database
        {
            // JsonIgnore keeps the database back-reference out when a Group is serialized with
            // Json.NET.
            get { return m_Database; }
        }

        /// <summary>
        /// Gets the group ID.
        /// </summary>
        public int ID
        {
            get { return m_Group.ID; }
        }

        /// <summary>
        /// Gets the SID of the group.
        /// </summary>
        public string SIDString
        {
            get { return m_Group.SIDString; }
        }

        /// <summary>
        /// Gets or sets the name of the group.
        /// </summary>
        public string Name
        {
            get { return m_Group.Name; }
            set { 
                m_Group.Name = value;
                // The field is marked dirty even when the new value equals the old one, so Update
                // will still send it. The other setters follow the same rule.
                m_Dirty |= ChangeFlags.Name;
            }
        }

        /// <summary>
        /// Gets or sets a description about the group
        /// </summary>
        public string Comments
        {
            get { return m_Group.Comments; }
            set { 
                m_Group.Comments = value;
                m_Dirty |= ChangeFlags.Comments;
            }
        }

        /// <summary>
        /// Gets or sets the container that the license manager object belongs to.
        /// </summary>
        public int ContainerID
        {
            get { return m_Group.ContainerID; }
            set { 
                m_Group.ContainerID = value;
                m_Dirty |= ChangeFlags.ContainerID;
            }
        }

        /// <summary>
        /// Gets or sets the flags in effect for this group.
        /// </summary>
        public UserFlags Flags
        {
            get { return m_Group.FlagsEnum; }
            set 
            { 
                // Replaces the whole flag set. UseOwnAuditMask, ManagedByScim and Protected all
                // write through here. Toggling any of them therefore marks Flags dirty, and Update
                // sends every flag bit, not just the toggled one.
                m_Group.FlagsEnum = value;
                m_Dirty |= ChangeFlags.Flags;
            }
        }

        /// <summary>
        /// Gets or sets whether the group will use its own audit mask to override the database's settings.
        /// </summary>
        public bool UseOwnAuditMask
        {
            get { return GetFlag(UserFlags.UseOwnAudit); }
            set { SetFlag(value, UserFlags.UseOwnAudit); }
        }

        /// <summary>
        /// Gets the ID of the Identity Provider that the group belongs to. A null value 
        /// indicates that the group does not belong to an Identity Provider (e.g. Built-in group).
        /// </summary>
        public int? IdentityProviderID
        {
            // No change flag exists for the provider, so Update never sends it. It changes only
            // when Register replaces m_Group.
            get { return m_Group.ProviderId; }
        }

        /// <summary>
        /// Gets or sets whether the group is managed by an identity provider 
        /// and can not be updated from the Repository Access Console or Web Client.
        /// </summary>
        public bool ManagedByScim
        {
            get { return GetFlag(UserFlags.ManagedByScim); }
            set { SetFlag(value, UserFlags.ManagedByScim); }
        }

        /// <summary>
        /// Gets or sets whether the group can be deleted. To delete a group that is protected, the protection 
        /// flag for that group must first be turned off.
        /// </summary>
        public bool Protected
        {
            get { return GetFlag(UserFlags.Protected); }
            set { SetFlag(value, UserFlags.Protected); }
        }

        /// <summary>
        /// A new group starts in the root container. The container ID is written to the wire object
        /// directly, so m_Dirty stays zero. Register sends the whole object regardless of dirty
        /// bits, while Update sends only later changes.
        /// </summary>
        internal Group(Database database)
        {
            m_Database = database;
            m_Group = new LicenseManagerService.Group()
            {
                ContainerID = Constants.ROOT_CONTAINER_ID
            };
        }

        /// <summary>
        /// Wraps the given wire object as-is and starts clean. Update sends nothing but the ID
        /// until a setter runs.
        /// </summary>
        internal Group(Database database, LicenseManagerService.Group group)
        {
            m_Database = database;
            m_Group = group;
        }

        /// <summary>
        /// Creates a new group object.
        /// </summary>
        /// <param name="database">Database object.</param>
        /// <returns>The new group object.</returns>
        public static Group Create(Database database)
        {
            // The group exists only locally until Register succeeds.
            Group group = new Group(database);
            return group;
        }

        /// <summary>
        /// True when any bit of the given flag is set in Flags.
        /// </summary>
        private bool GetFlag(UserFlags flag)
        {
            return (this.Flags & flag) != 0;
        }

        /// <summary>
        /// Reads and writes through the Flags property rather than m_Group, so change tracking
        /// applies.
        /// </summary>
        private void SetFlag(bool bSet, UserFlags flag)
        {
            if (bSet)
            {
                this.Flags |= flag;
            }
            else
            {
                // Clears only the given bits and keeps the rest. For example, 0b0110 with flag
                // 0b0100 leaves 0b0010.
                this.Flags = (UserFlags)((int)this.Flags & ~((int)flag));
            }
        }

        /// <summary>
        /// Registers the group in the License Manager database.
        /// </summary>
        /// <returns>0 indicates success, negative values indicate failure.</returns>
        public int Register()
        {
            // Sends the full wire object, ignoring m_Dirty, and on success replaces m_Group with
            // the server's copy. The return value is always 0. Failures arrive as the exception
            // produced by ConvertLMException.
            try
            {
                Trustee2 trusteeHelper = WebUtils.CreateTrusteePacket((Group2)this.m_Group);
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/register");
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Post, uri.Uri, trusteeHelper))
                {
                    // Local state becomes exactly what the server returned, so ID and SIDString
                    // read afterwards come from the response. Edits made to the previous m_Group
                    // are dropped.
                    m_Group = WebUtils.DeserializeFromStream<LicenseManagerService.Group>(response.GetResponseStream());
                    m_Dirty = 0;
                    return 0;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Unregisters the group from the License Manager database.
        /// </summary>
        /// <returns>0 indicates success, negative values indicate failure.</returns>
        public int Unregister()
        {
            try
            {
                // The group is addressed by SID, not ID, so SIDString must hold the registered
                // value.
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "sid", m_Group.SIDString }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/unregisterbysid", queryParameters);
                using (HttpWebResponse response = WebUtils.SendRequest("DELETE", uri.Uri, null))
                {
                    if (!WebUtils.IsSuccessStatusCode(response.StatusCode))
                    {
                        // A non-success status that reaches this point gives -1 instead of an
                        // exception.
                        return -1;
                    }
                    return 0;
                }

            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Updates the group in the License Manager database with the properties set in this object.
        /// </summary>
        /// <returns>0 indicates success, negative values indicate failure.</returns>
        public int Update()
        {
            try
            {
                // This is a partial update. The ID is always sent, and each other field only when
                // its dirty bit is set. Fields left out keep the helper's defaults.
                GroupUpdateHelper helper = new GroupUpdateHelper()
                {
                    ID = m_Group.ID
                };

                if ((m_Dirty & ChangeFlags.Comments) != 0)
                {
                    helper.Comments = m_Group.Comments;
                }

                if ((m_Dirty & ChangeFlags.ContainerID) != 0)
                {
                    helper.ContainerID = m_Group.ContainerID;
                }

                if ((m_Dirty & ChangeFlags.Flags) != 0)
                {
                    helper.FlagsEnum = m_Group.FlagsEnum;
                }

                if ((m_Dirty & ChangeFlags.Name) != 0)
                {
                    helper.Name = m_Group.Name;
                }

                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "id", m_Group.ID.ToString() }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/update", queryParameters);
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Put, uri.Uri, GroupHelperToTrusteeHelper(helper)))
                {
                    int result = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                    // Dirty bits are cleared once the server's integer result is read, whatever
                    // its sign. A thrown exception leaves them set, so a retry sends the same
                    // fields.
                    m_Dirty = 0;
                    return result;
                }

            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Maps the group helper onto the generic trustee helper. HelperType tells the trustee
        /// endpoint the record is a group.
        /// </summary>
        private Trustee2UpdateHelper GroupHelperToTrusteeHelper(GroupUpdateHelper helper)
        {
            return new Trustee2UpdateHelper()
            {
                Comments = helper.Comments,
                ContainerID = helper.ContainerID,
                Flags = helper.FlagsEnum,
                ID = helper.ID,
                Name = helper.Name,
                HelperType = (int)TrusteeType.Group
            };
        }

        /// <summary>
        /// Retrieves the container object for this group.
        /// </summary>
        /// <returns>The container object for this group.</returns>
        public Container GetContainer()
        {
            try
            {
                // Uses the local ContainerID, which may hold a value set here but not yet sent by
                // Update.
                Container container = m_Database.GetContainer(m_Group.ContainerID);
                return container;
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Gets the user/group claims for the group.
        /// </summary>
        /// <returns>TrusteeClaims object containing roles and privileges of the group.</returns>
        public TrusteeClaims GetClaims()
        {
            try
            {
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "sid", m_Group.SIDString }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupclaims", queryParameters);
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Get, uri.Uri, null))
                {
                    return new TrusteeClaims(WebUtils.DeserializeFromStream<LicenseManagerService.TrusteeClaims>(response.GetResponseStream()));
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Sets the claims for the group.
        /// </summary>
        /// <param name="claims">Trustee claims.</param>
        /// <returns>Zero on success and negative error code on failure.</returns>
        public int SetClaims(TrusteeClaims claims)
        {
            try
            {
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "sid", m_Group.SIDString }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/setclaims", queryParameters);
                // A null claims argument is sent as a null body rather than rejected here.
                LicenseManagerService.TrusteeClaims helper = (claims) != null ? claims.ToLMSTrusteeClaims() : null;
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Put, uri.Uri, helper))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Gets the trustee attributes for the group.
        /// </summary>
        /// <returns>Trustee attribute object.</returns>
        public TrusteeAttributes GetTrusteeAttributes()
        {
            try
            {
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "sid", m_Group.SIDString }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupattributes", queryParameters);
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Get, uri.Uri, null))
                {
                    return new TrusteeAttributes(WebUtils.DeserializeFromStream<LicenseManagerService.TrusteeAttributes>(response.GetResponseStream()));
                }

            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Returns a dictionary of attributes for each of the trustees associated with the specified trustee.
        /// If the specified trustee is a user, the dictionary will contain a single TrusteeAttributes entry.
        /// If the specified trustee is a group, the dictionary will contain a TrusteeAttributes entry for each user belonging to the group.
        /// </summary>
        /// <returns>Trustee attribute dictionary.</returns>
        public Dictionary<string, TrusteeAttributes> GetTrusteeAttributesEx()
        {
            try
            {
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "accountname", m_Group.SIDString },
                    { "nameformat", ((int)(NameFormats.LFDS | NameFormats.SID)).ToString() }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupattributesex", queryParameters);
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Get, uri.Uri, null))
                {
                    Dictionary<string, LicenseManagerService.TrusteeAttributes> result = WebUtils.DeserializeFromStream<Dictionary<string, LicenseManagerService.TrusteeAttributes>>(response.GetResponseStream());
                    Dictionary<string, TrusteeAttributes> resultDict = new Dictionary<string, TrusteeAttributes>();

                    // Each service record is wrapped one-to-one under the same key.
                    foreach (KeyValuePair<string, LicenseManagerService.TrusteeAttributes> pair in result)
                    {
                        resultDict[pair.Key] = new TrusteeAttributes(pair.Value);
                    }

                    return resultDict;
                }

            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Sets the trustee attributes for the group.
        /// </summary>
        /// <param name="attributes">Trustee attributes.</param>
        /// <returns>Zero on success and negative error code on failure.</returns>
        public int SetTrusteeAttributes(TrusteeAttributes attributes)
        {
            try
            {
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "sid", m_Group.SIDString }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/setattributes", queryParameters);
                // A null attributes argument is sent as a null body, as in SetClaims.
                LicenseManagerService.TrusteeAttributes helper = (attributes) != null ? attributes.ToLMSTrusteeAttributes() : null;
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Put, uri.Uri, helper))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Returns a list of key-value pairs, mapping each direct user member's SID to their name.
        /// </summary>
        /// <returns>A list of key-value pairs, a SID of the user mapped to their name.</returns>
        public Dictionary<string, string> GetMembers()
        {
            try
            {
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "sid", m_Group.SIDString }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupgroupmembers", queryParameters);
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Get, uri.Uri, null))
                {
                    return WebUtils.DeserializeFromStream<Dictionary<string, string>>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Gets a list of members within the group, members may include subgroups and users.
        /// </summary>
        /// <returns>A list of MemberAttributes with each representing a group member.</returns>
        public List<MemberAttributes> GetMembersWithAttributes()
        {
            try
            {
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "sid", m_Group.SIDString }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupmemberswithattributes", queryParameters);
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Get, uri.Uri, null))
                {
                    List<LicenseManagerService.MemberAttributes> result = WebUtils.DeserializeFromStream<List<LicenseManagerService.MemberAttributes>>(response.GetResponseStream());
                    List<MemberAttributes> memberList = new List<MemberAttributes>();
                    foreach (LicenseManagerService.MemberAttributes member in result)
                    {
                        memberList.Add(new MemberAttributes(member));
                    }
                    return memberList;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Gets a member pagination result containing a query key, total number and paginated collection of member attributes.
        /// </summary>
        /// <param name="helper">Specifies sorting, searching and filtering options and provides default pagination arguments.</param>
        /// <returns>MemberPaginationResult with query key, total number and paginated collection.</returns>
        public MemberPaginationResult GetMemberPagination(TrusteeListingHelper helper)
        {
            try
            {
                // A null helper is replaced with default listing options, so the request body
                // always carries one.
                if (helper == null)
                {
                    helper = new TrusteeListingHelper();
                }

                GroupMembershipPaginationArgs paginationData = new GroupMembershipPaginationArgs()
                {
                    ListingHelper = helper,
                    SID = this.SIDString
                };

                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/groupmemberpagination");
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Post, uri.Uri, paginationData))
                {
                    return new MemberPaginationResult(WebUtils.DeserializeFromStream<LicenseManagerService.MemberPaginationResult>(response.GetResponseStream()));
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Sets the members for the group.
        /// </summary>
        /// <param name="members">The list of SIDs of the members.</param>
        /// <returns>Zero on success and negative error code on failure.</returns>
        public int SetMembers(List<string> members)
        {
            try
            {
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "sid", m_Group.SIDString }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/setgroupmembers", queryParameters);
                // The SID list is sent as given, with no null check or de-duplication here.
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Put, uri.Uri, members))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }

            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Not supported for this object; always throws <see cref="NotSupportedException"/>.
        /// </summary>
        public int RegisterOrUpdateCachedDirectoryGroup(string sid, string name)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the SID of an existing SAML group that belongs
        /// to the specified Identity Provider and has a member
        /// with the specified SAML NameID. If no such group exists,
        /// creates a new SAML group containing a member with the 
        /// specified SAML NameID and returns the SID of the created group.
        /// </summary>
        /// <param name="providerID">The ID of the Identity Provider that the group belongs to.</param>
        /// <param name="samlNameID">NameID from the SAML authentication response.</param>
        /// <returns>The SID of the SAML group.</returns>
        public string GetOrSetSamlGroup(int providerID, string samlNameID)
        {
            try
            {
                // Uses only the parameters and m_Database. Nothing about this group instance is
                // read or changed, and the returned SID may belong to another group.
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "providerid", providerID.ToString() },
                    { "samlnameid", samlNameID },
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookuporsetsamlgroup", queryParameters);
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Put, uri.Uri, null))
                {
                    return WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Returns the access control entries for the specified trustee.
        /// </summary>
        /// <returns>A list of access control entries.</returns>
        public List<AccessControlEntry> GetACEs()
        {
            try
            {
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "sid", m_Group.SIDString }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupACEs", queryParameters);
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Get, uri.Uri, null))
                {
                    List<LicenseManagerService.AccessControlEntry> result = WebUtils.DeserializeFromStream<List<LicenseManagerService.AccessControlEntry>>(response.GetResponseStream());
                    List<AccessControlEntry> aceList = new List<AccessControlEntry>();
                    foreach (LicenseManagerService.AccessControlEntry item in result)
                    {
                        aceList.Add(new AccessControlEntry(item));
                    }
                    return aceList;
                }

            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Sets the access control entries for the specified trustee.
        /// </summary>
        /// <param name="aces">The access control entries to set.</param>
        /// <returns>Zero for success, negative for error.</returns>
        public int SetACEs(List<AccessControlEntry> aces)
        {
            try
            {
                // A null list fails at aces.Count inside the try, so it surfaces through
                // ConvertLMException. An empty list sends an empty array.
                LicenseManagerService.AccessControlEntry[] helper = new LicenseManagerService.AccessControlEntry[aces.Count];

                for (int i = 0; i < aces.Count; i++)
                {
                    // Each wrapper contributes its underlying service entry, keeping list order.
                    helper[i] = aces[i].ACE;
                }
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "sid", m_Group.SIDString }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/setACEs", queryParameters);
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Put, uri.Uri, helper))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }

            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Returns the SIDs and names of LFDS group members for the specified trustee.
        /// </summary>
        /// <param name="flags">Lookup flags.</param>
        /// <returns>A list of SIDs and names.</returns>
        public List<SidAndName> GetLFDSGroupMembership(int flags)
        {
            try
            {
                // flags is passed through unvalidated as its decimal string.
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "sid", m_Group.SIDString },
                    { "flags", flags.ToString() }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupGroupMembership", queryParameters);
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Get, uri.Uri, null))
                {
                    List<LicenseManagerService.SidAndName> result = WebUtils.DeserializeFromStream<List<LicenseManagerService.SidAndName>>(response.GetResponseStream());
                    List<SidAndName> sidList = new List<SidAndName>();
                    foreach (LicenseManagerService.SidAndName item in result)
                    {
                        sidList.Add(new SidAndName(item));
                    }
                    return sidList;
                }

            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

    }
}
