using System;
using System.Collections.Generic;

using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// This class represents an LDAP directory user account used for Obnevio Services License Manager.
    /// </summary>
    public class LdapDirectoryUser : User
    {

        /// <summary>
        /// Gets or sets the identity provider ID of the user
        /// </summary>
        public new Int32 IdentityProviderID
        {
            // Re-declared with new; reads and writes go straight to the base member.
            get { return base.IdentityProviderID; }
            set { base.IdentityProviderID = value; }
        }

        internal LdapDirectoryUser(Database database) : base(database)
        {
            // The LdapUser flag is added only for newly created users. The wrapping constructor
            // keeps whatever flags the service object already has.
            m_User.FlagsEnum |= UserFlags.LdapUser;
        }

        internal LdapDirectoryUser(Database database, Obnevio.LicenseManager.LMO.LicenseManagerService.User user) : base(database, user) { }

        /// <summary>
        /// This functions create a new user object.
        /// </summary>
        /// <param name="database">The database to associate this user with</param>
        /// <param name="dn">The LDAP distinguished name of the user/group</param>
        /// <returns>The new user object is returned if successful.</returns>
        public static LdapDirectoryUser Create(Database database, string dn)
        {
            // The SID string is computed from dn through SidUtils rather than supplied by the
            // caller.
            return new LdapDirectoryUser(database)
            {
                Name = dn,
                SIDString = SidUtils.ConvertSidToStringSid(SidUtils.InitializeObnevioLdapSid(dn))
            };
        }

        /// <summary>
        /// This functions create a new user object.
        /// </summary>
        /// <param name="database">The database to associate this user with</param>
        /// <param name="dn">The LDAP distinguished name of the user/group</param>
        /// <param name="sidString">The external security identifier of this user</param>
        /// <returns>The new user object is returned if successful.</returns>
        public static LdapDirectoryUser Create(Database database, string dn, string sidString)
        {
            // The caller's SID string is stored as given, with no conversion.
            return new LdapDirectoryUser(database)
            {
                Name = dn,
                SIDString = sidString
            };
        }

        /// <summary>
        /// Gets Rights and privileges of the client. Not supported for this type of user.
        /// </summary>
        /// <returns>Rights and privileges stored in a dictionary with object names as key.</returns>
        public override Dictionary<string, TrusteeAttributes> GetTrusteeAttributesEx()
        {
            // Always throws; trustee attribute lookup is not available for LDAP users.
            throw new NotSupportedException();
        }
    }
}
