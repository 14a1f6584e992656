/*
 * Holds one license manager user as a service record plus a set of change bits, and maps each
 * operation onto a REST call to the database's service. Property setters write into m_User and
 * mark what changed in m_Dirty. Update and LicenseRequest send only the marked fields, and
 * Register, SelfRegister, Update and LicenseRequest clear the marks once the response has been
 * read. Create picks the concrete subtype from the record's flags. Every remote call builds a URI
 * with m_Database.GetUriBuilder, sends it through WebUtils, deserializes the body and passes any
 * exception through Utils.ConvertLMException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using Newtonsoft.Json;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Shared base for all user kinds. GetTrusteeAttributesEx is the one operation each kind must
    /// supply itself; everything else works on the common record.
    /// </summary>
    public abstract class User : ITrustee
    {
        /// <summary>
        /// List of all the user flags that are considered to be user types.
        /// </summary>
        private const UserFlags _userTypes = UserFlags.ObnevioUser | UserFlags.LdapUser | UserFlags.SamlUser;

        protected Database m_Database;
        /// <summary>
        /// The service-side record that every property reads and writes. Register replaces it with
        /// the server's reply, so references to the old record stop tracking this user.
        /// </summary>
        protected LicenseManagerService.User m_User;
        /// <summary>
        /// Bit set of ChangeFlags naming the fields changed since the last save. It alone decides
        /// which fields BuildUserUpdateHelper copies into an update.
        /// </summary>
        protected ChangeFlags m_Dirty;

        /// <summary>
        /// The values are distinct powers of two, so several can be OR-ed into m_Dirty. For
        /// example, a Name change followed by a Comments change leaves 1 | 8 = 9.
        /// </summary>
        protected enum ChangeFlags
        {
            Name = 1,
            Licenses = 2,
            Flags = 4,
            Comments = 8,
            ContainerID = 16,
            ProviderID = 32,
            /// <summary>
            /// No member of this class sets Password, PasswordUsesLeft or OldPassword. m_Dirty is
            /// protected, so derived types can, and BuildUserUpdateHelper then reads the virtual
            /// password getters.
            /// </summary>
            Password = 64,
            PasswordUsesLeft = 128,
            OldPassword = 256,
            SamlNameID = 512,
        }

        /// <summary>
        /// Each user kind supplies its own way to fetch extended attributes, returned keyed by
        /// string.
        /// </summary>
        public abstract Dictionary<string, TrusteeAttributes> GetTrusteeAttributesEx();

        #region Properties

        [JsonIgnore]
        public Database Database { get { return m_Database; } }

        /// <summary>
        /// A read only value that represents the unique ID given by the database to the user.
        /// </summary>
        public int ID { get { return m_User.ID; } }

        /// <summary>
        /// A read only value that represents the users SID.
        /// </summary>
        public string? SIDString
        {
            get
            {
                return m_User.SIDString;
            }
            protected set
            {
                // Unlike the other setters, this records no change bit, so Update never includes
                // the SID.
                m_User.SIDString = value;
            }
        }

        /// <summary>
        /// A value that represents the name of the user.
        /// </summary>
        public string? Name
        {
            get
            {
                return m_User.Name;
            }
            protected set
            {
                // Comparing first leaves m_Dirty unchanged when an equal name is assigned, so
                // Update does not resend it.
                if (m_User.Name == value)
                    return;

                m_User.Name = value;
                m_Dirty |= ChangeFlags.Name;
            }
        }

        /// <summary>
        /// A value that represents the SAML NameID of the user.
        /// </summary>
        public string? SamlNameID
        {
            get
            {
                return m_User.SamlNameID;
            }
            protected set
            {
                // Same pattern as Name: only a real change sets the SamlNameID bit.
                if (m_User.SamlNameID == value)
                    return;

                m_User.SamlNameID = value;
                m_Dirty |= ChangeFlags.SamlNameID;
            }
        }

        /// <summary>
        /// Gets the display name of this user
        /// </summary>
        public string DisplayName
        {
            get
            {
                return m_User.DisplayName;
            }
        }

        /// <summary>
        /// Gets the UPN of this user
        /// </summary>
        public string? UPN
        {
            get
            {
                return m_User.UPN;
            }
        }

        public string? Comments
        {
            get
            {
                return m_User.Comments;
            }
            set
            {
                // A changed comment sets the Comments bit; an equal one is ignored.
                if (m_User.Comments == value)
                    return;

                m_User.Comments = value;
                m_Dirty |= ChangeFlags.Comments;
            }
        }
        public Guid[] Licenses
        {
            get
            {
                // Returns the record's own array, so changing its elements in place marks nothing
                // dirty. Assign a new array to have the change sent.
                return m_User.Licenses;
            }
            set
            {
                // There is no equality check here. Assigning any array, even the current one,
                // marks Licenses dirty, and Update sends the whole array.
                m_User.Licenses = value;
                m_Dirty |= ChangeFlags.Licenses;
            }
        }
        public int ContainerID
        {
            get
            {
                return m_User.ContainerID;
            }
            set
            {
                // A changed container ID is sent by Update. GetContainer and ContainerName read it
                // at once, before any save.
                if (m_User.ContainerID == value)
                    return;

                m_User.ContainerID = value;
                m_Dirty |= ChangeFlags.ContainerID;
            }
        }
        public string ContainerName
        {
            get
            {
                // Root container is not a real container.
                if (m_User.ContainerID == 1)
                {
                    // ID 1 is also what the first constructor assigns, so a new user reports the
                    // localized root name before it is ever saved.
                    return Resources.Resource.ROOT_CONTAINER;
                }

                // For any other ID the name comes from the record as the server last sent it. It
                // is not recomputed when ContainerID is changed locally.
                return m_User.ContainerName;
            }
        }

        public string Namespace
        {
            get
            {
                return m_User.Namespace;
            }
        }
        public int IdentityProviderID
        {
            get
            {
                return m_User.ProviderID;
            }
            protected set
            {
                // Only a real change sets the ProviderID bit.
                if (m_User.ProviderID == value)
                    return;

                m_User.ProviderID = value;
                m_Dirty |= ChangeFlags.ProviderID;
            }
        }
        public UserFlags Flags
        {
            get
            {
                // This bit set is what GetFlag and SetFlag read and write, so every boolean flag
                // property below shares it.
                return m_User.FlagsEnum;
            }
            set
            {
                if (m_User.FlagsEnum == value)
                    return;
                // Only a real change marks Flags dirty. SetFlag relies on this, so turning on a
                // flag that is already set sends nothing.
                m_User.FlagsEnum = value;
                m_Dirty |= ChangeFlags.Flags;
            }
        }
        public bool HasMfaSecret
        {
            get
            {
                return m_User.HasMfaSecret;
            }
        }

        #endregion Properties

        #region Protected Properties

        /// <summary>
        /// A value that determines if the user should use their own audit settings or the global settings.
        /// </summary>
        public bool UseOwnAuditMask
        {
            get { return GetFlag(UserFlags.UseOwnAudit); }
            set { SetFlag(value, UserFlags.UseOwnAudit); }
        }

        /// <summary>
        /// A value that determines if this user's settings cannot be modified.
        /// </summary>
        public bool Protected
        {
            get { return GetFlag(UserFlags.Protected); }
            set { SetFlag(value, UserFlags.Protected); }
        }

        public bool Enabled
        {
            // Stored inverted: the record holds a Disabled bit, so Enabled = true clears it and
            // Enabled = false sets it.
            get { return !GetFlag(UserFlags.Disabled); }
            set { SetFlag(!value, UserFlags.Disabled); }
        }


        public bool MfaRequired
        {
            get { return GetFlag(UserFlags.MfaRequired); }
            set { SetFlag(value, UserFlags.MfaRequired); }
        }

        public bool UseOwnMfaSetting
        {
            get { return GetFlag(UserFlags.UseOwnMfaSetting); }
            set { SetFlag(value, UserFlags.UseOwnMfaSetting); }
        }

        /// <summary>
        /// Gets a value that determines if this user is an application acount.
        /// </summary>
        public bool IsApplicationAccount
        {
            get { return GetFlag(UserFlags.ApplicationAccount); }
        }

        /// <summary>
        /// Gets a value that determines if this is a Obnevio user.
        /// </summary>
        public bool IsObnevioUser
        {
            get { return GetFlag(UserFlags.ObnevioUser); }
        }

        /// <summary>
        /// Gets a value that determines if this is a SAML user.
        /// </summary>
        public bool IsSamlUser
        {
            get { return GetFlag(UserFlags.SamlUser); }
        }

        public bool IsActiveDirectoryUser
        {
            // True when none of the Obnevio, LDAP or SAML bits is set. This is the same mask as
            // _userTypes and the same case in which Create builds an ActiveDirectoryUser.
            get { return (Flags & (UserFlags.ObnevioUser | UserFlags.LdapUser | UserFlags.SamlUser)) == 0; } 
        }

        public bool IsLdapUser
        {
            get { return GetFlag(UserFlags.LdapUser); }
        }

        public bool ManagedByScim
        {
            get { return GetFlag(UserFlags.ManagedByScim); }
            // Like the other flag setters, this goes through SetFlag, so a change marks Flags
            // dirty and is sent by the next Update.
            set { SetFlag(/* bSet */ value, UserFlags.ManagedByScim); }
        }


        #endregion Protected Properties

        /// <summary>
        /// A read only value that represents the time of the user's last successful login.
        /// </summary>
        public DateTime? LastLoginSuccessTime
        {
            get
            {
                return m_User.LastLoginSuccessTime;
            }
        }

        #region Constructors

       protected User(Database database)
        {
            m_Database = database;
            // A fresh record starts in container 1, the root, which ContainerName shows as a
            // resource string. All other fields keep their defaults until set.
            m_User = new LicenseManagerService.User()
            {
                ContainerID = 1 // Root container
            };
        }

        protected User(Database database, LicenseManagerService.User user)
        {
            m_Database = database;
            // Keeps the given record itself as backing state, with m_Dirty at zero, so nothing
            // counts as changed until a setter runs.
            m_User = user;
        }

        internal static User Create(Database database, LicenseManagerService.User user)
        {
            // Order matters: the bits are tested Obnevio, then LDAP, then SAML. A record with both
            // LdapUser and SamlUser set becomes an LdapDirectoryUser, and one with none of the
            // three becomes an ActiveDirectoryUser.
            if ((user.FlagsEnum & UserFlags.ObnevioUser) != 0)
            {
                return new ObnevioUser(database, user);
            }
            else if ((user.FlagsEnum & UserFlags.LdapUser) != 0)
            {
                return new LdapDirectoryUser(database, user);
            }
            else if ((user.FlagsEnum & UserFlags.SamlUser) != 0)
            {
                return new SamlUser(database, user);
            }
            else
            {
                return new ActiveDirectoryUser(database, user);
            }
        }

        #endregion Constructors

        #region Protected Methods

        /// <summary>
        /// Gets the current user password. Used to send up to the server for operations such as register and update.
        /// </summary>
        /// <returns>The user's password.</returns>
        internal virtual string? GetPassword()
        {
            // A virtual default of null. Register and SelfRegister pass its result to
            // WebUtils.EasyEncode, and BuildUserUpdateHelper uses it when the Password bit is set.
            return null;
        }

        /// <summary>
        /// Gets the current user's old password. Used to send up to the server for operations such as update.
        /// </summary>
        /// <returns>The user's old password.</returns>
        internal virtual string? GetOldPassword()
        {
            // Same default as GetPassword. It is read only when the OldPassword bit is in m_Dirty.
            return null;
        }

        protected bool GetFlag(UserFlags flag)
        {
            // Uses Enum.HasFlag, so for a flag value spanning several bits it is true only when
            // every one of those bits is set.
            return Flags.HasFlag(flag);
        }

        protected void SetFlag(bool bSet, UserFlags flag)
        {
            // Writes through the Flags property, so a real change marks Flags dirty. For example,
            // setting Protected on a user whose flags already contain it leaves m_Dirty unchanged.
            if (bSet)
                Flags |= flag;
            else
                Flags &= ~flag;
        }
        #endregion Protected Methods

        /// <summary>
        /// Registers this user in the repository.
        /// </summary>
        /// <returns>0 on success; otherwise, an exception is thrown.</returns>
        public int Register()
        {
            try
            {
                // The encoded password goes into a packet built from the whole m_User record, not
                // just the changed fields.
                string? encodedPassword = WebUtils.EasyEncode(GetPassword());
                Trustee2 packet = WebUtils.CreateTrusteePacket(m_User, encodedPassword);

                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/register");

                using (HttpWebResponse webResponse = WebUtils.SendRequest("POST", uri.Uri, packet))
                {
                    // The server's reply replaces the local record and brings back the ID it
                    // assigned. Clearing m_Dirty afterwards treats every field as saved.
                    m_User = WebUtils.DeserializeFromStream<LicenseManagerService.User>(webResponse.GetResponseStream());
                    m_Dirty = 0;
                    return 0;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Unregisters this user from the repository.
        /// </summary>
        /// <returns>0 on success; otherwise, -1.</returns>
        public int Unregister()
        {
            try
            {
                var parms = new NameValueCollection();
                // Unregistering is keyed by SID rather than by database ID.
                parms["sid"] = m_User.SIDString;
                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/unregisterbysid", parms);

                using (HttpWebResponse webResponse = WebUtils.SendRequest("DELETE", uri.Uri))
                {
                    // A success status code maps to 0, and any other status that comes back maps
                    // to -1. The body is not read.
                    return WebUtils.IsSuccessStatusCode(webResponse.StatusCode) ? 0 : -1;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Updates this user on the repository.
        /// Users in Active Directory cannot register with LM this way. Use RegisterUserBySid to create a new registration for an Active Directory user.
        /// </summary>
        /// <param name="overwriteSamlMapping">If true, if a SAML user with the same SIDString exists, its SIDString will be cleared. If false, Update will fail if a SAML user has the same SIDString.</param>
        /// <returns>1 on success; otherwise, 0 if the user is not registered.</returns>
        public int Update(bool overwriteSamlMapping)
        {
            try
            {
                // Only the fields marked in m_Dirty are copied, plus the ID. Unchanged fields stay
                // null or default in the payload.
                LicenseManagerService.UserUpdateHelper helper = BuildUserUpdateHelper();

                var parms = new NameValueCollection();
                parms["id"] = m_User.ID.ToString();
                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/update", parms);

                Trustee2UpdateHelper t2Helper = UserHelperToTrusteeHelper(helper);
                // Set after the conversion, so this argument replaces whatever value was copied
                // from the helper.
                t2Helper.OverwriteSamlMapping = overwriteSamlMapping;

                using (HttpWebResponse webResponse = WebUtils.SendRequest("PUT", uri.Uri, t2Helper))
                {
                    int returnVal = WebUtils.DeserializeFromStream<int>(webResponse.GetResponseStream());
                    // The dirty bits are cleared whatever value the server returns, including 0
                    // for a user that is not registered.
                    m_Dirty = 0;
                    return returnVal;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Updates this user on the repository.
        /// Users in Active Directory cannot register with LM this way. Use RegisterUserBySid to create a new registration for an Active Directory user.
        /// This call will fail when trying to update a SAML user when cross-provider SIDString clash are disallowed. Use Update(bool overwriteSamlMapping) to enable overwrites.
        /// </summary>
        /// <returns>1 on success; otherwise, 0 if the user is not registered.</returns>
        public int Update()
        {
            return Update(/* overwriteSamlMapping */ false);
        }

        private LicenseManagerService.UserUpdateHelper BuildUserUpdateHelper()
        {
            // The ID is always set, so the server knows which user the partial change is for.
            // Every other field is set only when its bit is in m_Dirty.
            LicenseManagerService.UserUpdateHelper helper = new LicenseManagerService.UserUpdateHelper
            {
                ID = m_User.ID
            };
            if ((m_Dirty & ChangeFlags.Comments) != 0)
                helper.Comments = m_User.Comments;
            if ((m_Dirty & ChangeFlags.ContainerID) != 0)
                helper.ContainerID = m_User.ContainerID;
            if ((m_Dirty & ChangeFlags.Flags) != 0)
                helper.FlagsEnum = m_User.FlagsEnum;
            if ((m_Dirty & ChangeFlags.Licenses) != 0)
                helper.Licenses = m_User.Licenses;
            if ((m_Dirty & ChangeFlags.Name) != 0)
                helper.Name = m_User.Name;
            // Password values come from the virtual getters rather than from m_User, so a derived
            // kind decides what is sent.
            if ((m_Dirty & ChangeFlags.Password) != 0)
                helper.Password = GetPassword();
            if ((m_Dirty & ChangeFlags.OldPassword) != 0)
                helper.OldPassword = GetOldPassword();
            if ((m_Dirty & ChangeFlags.PasswordUsesLeft) != 0)
                helper.PasswordUsesLeft = m_User.PasswordUsesLeft;
            if ((m_Dirty & ChangeFlags.ProviderID) != 0)
                helper.ProviderID = m_User.ProviderID;
            if ((m_Dirty & ChangeFlags.SamlNameID) != 0)
                helper.SamlNameID = m_User.SamlNameID;

            return helper;
        }

        private Trustee2UpdateHelper UserHelperToTrusteeHelper(LicenseManagerService.UserUpdateHelper helper)
        {
            // Licenses become a HashSet, which drops duplicate GUIDs. A null array stays null,
            // like every other field that was not marked dirty. HelperType labels the packet as a
            // user trustee.
            return new Trustee2UpdateHelper()
            {
                Comments = helper.Comments,
                ContainerID = helper.ContainerID,
                Flags = helper.FlagsEnum,
                ID = helper.ID,
                Licenses = helper.Licenses == null ? null : new HashSet<Guid>(helper.Licenses),
                Name = helper.Name,
                OldPassword = helper.OldPassword,
                Password = helper.Password,
                PasswordUsesLeft = helper.PasswordUsesLeft,
                ProviderID = helper.ProviderID,
                SamlNameID = helper.SamlNameID,
                OverwriteSamlMapping = helper.OverwriteSamlMapping,
                HelperType = (int)TrusteeType.User,
            };
        }

        /// <summary>
        /// Unlocks a user account to allow login.
        /// </summary>
        /// <returns>1 on success; otherwise, 0 on failure.</returns>
        public int Unlock()
        {
            try
            {
                var parms = new NameValueCollection();
                // Keyed by the database ID, which a locally created user only gets from Register's
                // reply.
                parms["id"] = m_User.ID.ToString();
                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/unlockuser", parms);

                using (HttpWebResponse webResponse = WebUtils.SendRequest("PUT", uri.Uri))
                {
                    // Returns the integer the service sends in the body as is, with no mapping
                    // from the status code.
                    int returnVal = WebUtils.DeserializeFromStream<int>(webResponse.GetResponseStream());
                    return returnVal;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        public string? SetMfaSecret()
        {
            try
            {
                // The MFA calls are keyed by database ID, unlike the claim, attribute and ACE
                // calls, which are keyed by SID.
                var parms = new NameValueCollection
                {
                    { "id", m_User.ID.ToString() }
                };
                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/setmfa", parms);

                using HttpWebResponse webResponse = WebUtils.SendRequest("POST", uri.Uri);
                // Returns the string body the service sends back. Nothing is kept on this object,
                // and HasMfaSecret keeps its old value until the record is reloaded.
                return WebUtils.DeserializeFromStream<string?>(webResponse.GetResponseStream());
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        public int ClearMfaSecret()
        {
            try
            {
                var parms = new NameValueCollection
                {
                    { "id", m_User.ID.ToString() } 
                };

                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/clearmfa", parms);
                using HttpWebResponse webResponse = WebUtils.SendRequest("PUT", uri.Uri);

                // Same convention as Unregister: 0 for a success status, -1 otherwise. The body is
                // not read.
                int returnVal = WebUtils.IsSuccessStatusCode(webResponse.StatusCode) ? 0 : -1;
                return returnVal;
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Gets the container of this trustee.
        /// Will throw LmError_Session on error.
        /// </summary>
        /// <returns>If successful, the container; otherwise, an exception is thown.</returns>
        public Container GetContainer()
        {
            try
            {
                // Delegates to the database using the local ContainerID, so an unsaved ContainerID
                // change is looked up as set locally.
                Container returnVal = m_Database.GetContainer(m_User.ContainerID);

                return returnVal;
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Gets the trustee claims.
        /// </summary>
        /// <returns>If successful, TrusteeClaims</returns>
        public TrusteeClaims GetClaims()
        {
            try
            {
                var parms = new NameValueCollection();
                parms["sid"] = m_User.SIDString;
                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupclaims", parms);

                using (HttpWebResponse webResponse = WebUtils.SendRequest("GET", uri.Uri))
                {
                    // The service's claims object is wrapped in the client TrusteeClaims type
                    // before it is returned.
                    var trusteeClaims = new TrusteeClaims(
                        WebUtils.DeserializeFromStream<LicenseManagerService.TrusteeClaims>(
                            webResponse.GetResponseStream()));
                    return trusteeClaims;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Sets the trustee claims.
        /// </summary>
        /// <returns>If successful, 0; otherwise, an exception is thrown.</returns>
        public int SetClaims(TrusteeClaims? claims)
        {
            try
            {
                var parms = new NameValueCollection();
                parms["sid"] = m_User.SIDString;
                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/setclaims", parms);
                
                // A null claims argument sends a null body rather than failing before the request.
                LicenseManager.LMO.LicenseManagerService.TrusteeClaims? writeClaims = claims?.ToLMSTrusteeClaims();

                using (HttpWebResponse webResponse = WebUtils.SendRequest("PUT", uri.Uri, writeClaims))
                {
                    // The integer comes from the response body, not from the status code.
                    int returnVal = WebUtils.DeserializeFromStream<int>(webResponse.GetResponseStream());
                    return returnVal;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Gets the trustee attributes.
        /// </summary>
        /// <returns>If successful, trustee attributes</returns>
        public TrusteeAttributes GetTrusteeAttributes()
        {
            try
            {
                var parms = new NameValueCollection();
                parms["sid"] = m_User.SIDString;
                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupattributes", parms);

                using (HttpWebResponse webResponse = WebUtils.SendRequest("GET", uri.Uri))
                {
                    // The service's attributes object is wrapped in the client TrusteeAttributes
                    // type.
                    var trusteeAttributes = new TrusteeAttributes(
                        WebUtils.DeserializeFromStream<LicenseManagerService.TrusteeAttributes>(
                            webResponse.GetResponseStream()));
                    return trusteeAttributes;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Sets the trustee attributes.
        /// </summary>
        /// <returns>If successful, 0; otherwise, an exception is thrown.</returns>
        public int SetTrusteeAttributes(TrusteeAttributes? attributes)
        {
            try
            {
                var parms = new NameValueCollection();
                parms["sid"] = m_User.SIDString;
                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/setattributes", parms);
                
                // A null attributes argument sends a null body, as with SetClaims.
                LicenseManager.LMO.LicenseManagerService.TrusteeAttributes? writeAttributes = attributes?.ToLMSTrusteeAttributes();

                using (HttpWebResponse webResponse = WebUtils.SendRequest("PUT", uri.Uri, writeAttributes))
                {
                    int returnVal = WebUtils.DeserializeFromStream<int>(webResponse.GetResponseStream());
                    return returnVal;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Gets the access control entries associated with this trustee.
        /// </summary>
        /// <returns>If successful, the list of access control entries associated with this trustee; otherwise, an exception is thrown.</returns>
        public List<AccessControlEntry> GetACEs()
        {
            try
            {
                var parms = new NameValueCollection();
                parms["sid"] = m_User.SIDString;
                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupACEs", parms);

                using (HttpWebResponse webResponse = WebUtils.SendRequest("GET", uri.Uri))
                {
                    List<LicenseManagerService.AccessControlEntry> aces = WebUtils.DeserializeFromStream<List<LicenseManagerService.AccessControlEntry>>(webResponse.GetResponseStream());

                    var returnVal = new List<AccessControlEntry>();
                    // Each service ACE is wrapped in the client type in the same order. An empty
                    // list from the server gives an empty result.
                    foreach (LicenseManagerService.AccessControlEntry ace in aces)
                    {
                        returnVal.Add(new AccessControlEntry(ace));
                    }
                    return returnVal;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Sets the access control entries associated with this trustee.
        /// </summary>
        /// <returns>If successful, 0; otherwise, an exception is thrown.</returns>
        public int SetACEs(List<AccessControlEntry> aces)
        {
            try
            {
                // Unwraps each entry to its service ACE in the same order. A null list throws
                // inside the try, before any request, and is converted like other failures.
                var aceArray = new LicenseManagerService.AccessControlEntry[aces.Count];
                for (int i = 0; i < aces.Count; i++)
                {
                    aceArray[i] = aces[i].ACE;
                }

                var parms = new NameValueCollection();
                parms["sid"] = m_User.SIDString;
                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/setACEs", parms);
                
                using (HttpWebResponse webResponse = WebUtils.SendRequest("PUT", uri.Uri, aceArray))
                {
                    int returnVal = WebUtils.DeserializeFromStream<int>(webResponse.GetResponseStream());
                    return returnVal;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Lookup the Obnevio domain groups associated with the trustee.
        /// </summary>
        /// <param name="flags">Determines if this operation searches the directed domains or all domains.</param>
        /// <returns>The list of Obnevio domain groups the trustee is associated with.</returns>
        public List<SidAndName> GetLFDSGroupMembership(int flags)
        {
            try
            {
                var parms = new NameValueCollection();
                parms["sid"] = m_User.SIDString;
                // flags is passed through unchanged as a number. This class attaches no meaning to
                // it.
                parms["flags"] = flags.ToString();
                var uri = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupGroupMembership", parms);

                using (HttpWebResponse webResponse = WebUtils.SendRequest("GET", uri.Uri))
                {
                    List<LicenseManagerService.SidAndName> group = WebUtils.DeserializeFromStream<List<LicenseManagerService.SidAndName>>(webResponse.GetResponseStream());

                    var returnVal = new List<SidAndName>();
                    // Each entry is wrapped in the client SidAndName type. An empty reply gives an
                    // empty list.
                    foreach (LicenseManagerService.SidAndName entry in group)
                    {
                        returnVal.Add(new SidAndName(entry));
                    }
                    return returnVal;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        public SessionToken SelfRegister()
        {
            try
            {
                // Builds the same packet as Register but sends it to the self-registration
                // endpoint, which answers with a session token instead of a user record.
                var encodedPassword = WebUtils.EasyEncode(GetPassword());
                var packet = WebUtils.CreateTrusteePacket(m_User, encodedPassword);

                var uri = m_Database.GetUriBuilder("/lflicmgr/selfregistration/registerselfuser");

                using HttpWebResponse webResponse = WebUtils.SendRequest("POST", uri.Uri, packet);

                LicenseManagerService.SessionToken token = WebUtils.DeserializeFromStream<LicenseManagerService.SessionToken>(webResponse.GetResponseStream());
                var returnVal = new SessionToken()
                {
                    SerializedToken = SessionTokenFactory.GetSecurityToken(m_Database.Server, token.Token),
                    Token = token
                };
                // The database keeps the new token as its session. m_User is not refreshed here,
                // so ID keeps its local value while m_Dirty is cleared.
                m_Database.SessionToken = returnVal;
                m_Dirty = 0;
                return returnVal;
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        public SessionToken LicenseRequest()
        {
            try
            {
                // Sends only the dirty fields, like Update, but OverwriteSamlMapping keeps the
                // helper's default because nothing sets it here.
                var helper = BuildUserUpdateHelper();

                var parms = new NameValueCollection
                {
                    ["id"] = m_User.ID.ToString()
                };
                var uri = m_Database.GetUriBuilder("/lflicmgr/selfregistration/selfuserlicenserequest", parms);

                using HttpWebResponse webResponse = WebUtils.SendRequest("PUT", uri.Uri, UserHelperToTrusteeHelper(helper));

                LicenseManagerService.SessionToken token = WebUtils.DeserializeFromStream<LicenseManagerService.SessionToken>(webResponse.GetResponseStream());
                var returnVal = new SessionToken()
                {
                    SerializedToken = SessionTokenFactory.GetSecurityToken(m_Database.Server, token.Token),
                    Token = token
                };
                // As in SelfRegister, the returned token becomes the database's session and the
                // change bits are cleared.
                m_Database.SessionToken = returnVal;
                m_Dirty = 0;
                return returnVal;
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        public List<SidAndName> SelfUserGetLFDSGroup(int flags)
        {
            try
            {
                // Only flags are sent; no SID or ID of this user goes into the request.
                var parms = new NameValueCollection() { ["flags"] = flags.ToString() };
                var uri = m_Database.GetUriBuilder("/lflicmgr/selfregistration/getselfuserlfdsgroup", parms);

                using HttpWebResponse webResponse = WebUtils.SendRequest("GET", uri.Uri);

                List<LicenseManagerService.SidAndName> group = WebUtils.DeserializeFromStream<List<LicenseManagerService.SidAndName>>(webResponse.GetResponseStream());
                var returnVal = new List<SidAndName>();
                foreach (LicenseManagerService.SidAndName entry in group)
                {
                    returnVal.Add(new SidAndName(entry));
                }
                return returnVal;
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        public int SelfUserSetClaims(TrusteeClaims claims)
        {
            try
            {
                // Keyed by SID like SetClaims, but sent to the self-registration endpoint.
                var parms = new NameValueCollection() { ["sid"] = m_User.SIDString };
                var uri = m_Database.GetUriBuilder("/lflicmgr/selfregistration/setselfuserclaims", parms);

                // The null-conditional still applies, so a null argument sends a null body.
                LicenseManager.LMO.LicenseManagerService.TrusteeClaims? writeClaims = claims?.ToLMSTrusteeClaims();

                using HttpWebResponse webResponse = WebUtils.SendRequest("PUT", uri.Uri, writeClaims);

                // Returns the integer from the response body.
                return WebUtils.DeserializeFromStream<int>(webResponse.GetResponseStream());
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }
    }
}
