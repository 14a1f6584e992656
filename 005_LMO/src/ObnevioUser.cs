using System;
using System.Collections.Generic;
using System.Collections.Specialized;

using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// This class represents a user account used only for Obnevio Services License Manager.
    /// This is the type of user account currently implemented in Obnevio Services License Manager.
    /// </summary>
    public class ObnevioUser : User, IHasPasswordPolicy
    {
        /// <summary>
        /// Password fields are write-only from outside and are read back only through the internal
        /// getters.
        /// </summary>
        string m_Password = null;
        string m_OldPassword = null;
        bool m_Locked = false;
        DateTime? m_UnlockTime = null;

        /// <summary>
        /// The logon name of a ObnevioUser only accepts '_' and '.' as special chararacters.
        /// </summary>
        public new string Name
        {
            get { return base.Name; }
            set { base.Name = value; }
        }

        /// <summary>
        /// Sets the password of the user
        /// </summary>
        public string Password
        {
            set
            {
                m_Password = value;
                // Marks the password for the next save. Assigning null also sets the flag.
                m_Dirty |= ChangeFlags.Password;
            }
        }

        /// <summary>
        /// Sets the old password of the user
        /// </summary>
        public string OldPassword
        {
            set
            {
                m_OldPassword = value;
                m_Dirty |= ChangeFlags.OldPassword;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if the user is locked
        /// </summary>
        public bool Locked
        {
            get
            {
                return m_Locked;
            }
            set
            {
                // Unlike Password, setting Locked or UnlockTime does not set a change flag.
                m_Locked = value;
            }
        }

        /// <summary>
        /// Gets or sets the time when the user is unlocked
        /// </summary>
        public DateTime? UnlockTime
        {
            get { return m_UnlockTime; }
            set { m_UnlockTime = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating if the user is ignore password expiration
        /// </summary>
        public bool IgnorePasswordExpiration
        {
            get { return GetFlag(UserFlags.IgnorePasswordExpiration); }
            set { SetFlag(value, UserFlags.IgnorePasswordExpiration); }
        }

        /// <summary>
        /// Gets or sets a value indicating if the user is lock password
        /// </summary>
        public bool LockPassword
        {
            get { return GetFlag(UserFlags.LockPassword); }
            set { SetFlag(value, UserFlags.LockPassword); }
        }

        /// <summary>
        /// Gets or sets a value indicating how many times the user can use the password
        /// </summary>
        public int PasswordUsesLeft
        {
            get { return m_User.PasswordUsesLeft; }
            // Setting this marks the count as changed for the next save.
            set { m_User.PasswordUsesLeft = value; m_Dirty |= ChangeFlags.PasswordUsesLeft; }
        }

        internal ObnevioUser(Database database) : base(database)
        {
            // The ObnevioUser flag is added only for new users. Loaded users keep the service
            // object's flags.
            m_User.FlagsEnum |= UserFlags.ObnevioUser;
        }

        internal ObnevioUser(Database database, Obnevio.LicenseManager.LMO.LicenseManagerService.User user) : base(database, user)
        {
            // Lock state is copied from the service object only when an existing user is loaded.
            m_Locked = user.Locked;
            m_UnlockTime = user.UnlockTime;
        }

        internal override string GetPassword()
        {
            return m_Password;
        }

        internal override string GetOldPassword()
        {
            return m_OldPassword;
        }

        /// <summary>
        /// This functions create a new user object.
        /// This functions is the default constructor for creating new ObnevioUser.
        /// This user is not valid until the user is set using database LicenseManager.SetUser
        /// </summary>
        /// <param name="database">The database to associate this user with</param>
        /// <returns>The new user object is returned if successful.</returns>
        public static ObnevioUser Create(Database database)
        {
            return new ObnevioUser(database);
        }

        /// <summary>
        /// Gets Rights and privileges of the client.
        /// </summary>
        /// <returns>Rights and privileges stored in a dictionary with object names as key.</returns>
        public override Dictionary<string, TrusteeAttributes> GetTrusteeAttributesEx()
        {
            try
            {
                int nameFormat = 1;
                // The account is looked up by its SID string, sent as accountname together with
                // nameformat.
                var queryString = new NameValueCollection { { "nameformat", nameFormat.ToString() }, { "accountname", this.m_User.SIDString } };
                System.UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/trustee/lookupAttributesEx", queryString, true);
                // A GET with no body and no extra headers; the response is disposed once the
                // stream has been read.
                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri, (object)null, (Dictionary<string, string>)null))
                {
                    var result = new Dictionary<string, TrusteeAttributes>();
                    foreach (var pair in WebUtils.DeserializeFromStream<Dictionary<string, LicenseManagerService.TrusteeAttributes>>(response.GetResponseStream()))
                    {
                        // Each service TrusteeAttributes is wrapped in the client-side type. A
                        // repeated key keeps the last value.
                        result[pair.Key] = new TrusteeAttributes(pair.Value);
                    }
                    return result;
                }
            }
            catch (Exception exception)
            {
                // Request, HTTP and deserialization failures all surface as the converted
                // exception.
                throw Utils.ConvertLMException(exception);
            }
        }

    }
}
