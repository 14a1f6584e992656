/*
 * A serializable user view built from a service User by the explicit conversion operator. The
 * operator copies the shared fields into the Trustee2 base, copies the user-only fields declared
 * here, and sets ObjType to 0 so that IsUser is true. Every property reads and writes its private
 * backing field directly, with no checks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    [DataContract]
    public class User2 : Trustee2
    {
        /// <summary>
        /// After conversion this is never null, but the setter accepts null, so code that fills a
        /// User2 directly may leave it null.
        /// </summary>
        [DataMember]
        public HashSet<Guid> Licenses
        {
            get { return m_Licenses; }
            set { m_Licenses = value; }
        }

        [DataMember]
        public string ContainerName
        {
            get { return m_ContainerName; }
            set { m_ContainerName = value; }
        }

        [DataMember]
        public int ProviderID
        {
            get { return m_ProviderID; }
            set { m_ProviderID = value; }
        }

        [DataMember]
        public int PasswordUsesLeft
        {
            get { return m_PasswordUsesLeft; }
            set { m_PasswordUsesLeft = value; }
        }

        /// <summary>
        /// The conversion operator does not copy a password, so Password stays null on a converted
        /// User2 until something sets it.
        /// </summary>
        [DataMember]
        public string Password
        {
            get { return m_Password; }
            set { m_Password = value; }
        }

        [DataMember]
        public string DisplayName
        {
            get { return m_DisplayName; }
            set { m_DisplayName = value; }
        }

        [DataMember]
        public string UPN
        {
            get { return m_UPN; }
            set { m_UPN = value; }
        }

        [DataMember]
        public bool Locked
        {
            get { return m_Locked; }
            set { m_Locked = value; }
        }

        [DataMember]
        public DateTime? UnlockTime
        {
            get { return m_UnlockTime; }
            set { m_UnlockTime = value; }
        }

        [DataMember]
        public string SamlNameID
        {
            get { return m_SamlNameID; }
            set { m_SamlNameID = value; }
        }

        [DataMember]
        public bool HasMfaSecret
        {
            get { return m_HasMfaSecret; }
            set { m_HasMfaSecret = value; }
        }

        [DataMember]
        public DateTime? LastLoginSuccessTime
        {
            get { return m_LastLoginSuccessTime; }
            set { m_LastLoginSuccessTime = value; }
        }

        /// <summary>
        /// These are the backing fields for the properties above. The conversion operator fills
        /// every one of them except m_Password.
        /// </summary>
        private HashSet<Guid> m_Licenses;
        private string m_ContainerName;
        private int m_ProviderID;
        private int m_PasswordUsesLeft;
        private string m_Password;
        private string m_DisplayName;
        private string m_UPN;
        private bool m_Locked;
        private DateTime? m_UnlockTime;
        private string m_SamlNameID;
        private bool m_HasMfaSecret;
        private DateTime? m_LastLoginSuccessTime;

        /// <summary>
        /// Reads user.Namespace directly, while Group2's conversion reads EffectiveNamespace
        /// instead.
        /// </summary>
        public static explicit operator User2(LicenseManagerService.User user)
        {
            // A null user.Licenses becomes an empty set. A non-null one is copied into a new
            // HashSet, so duplicate GUIDs collapse into one entry, and later edits to the result
            // do not change the source collection.
            return new User2()
            {
                SIDString = user.SIDString,
                Comments = user.Comments,
                ContainerID = user.ContainerID,
                Flags = user.FlagsEnum,
                ID = user.ID,
                Name = user.Name,
                Namespace = user.Namespace,
                Licenses = user.Licenses == null ? new HashSet<Guid>() : new HashSet<Guid>(user.Licenses),
                Locked = user.Locked,
                UnlockTime = user.UnlockTime,
                DisplayName = user.DisplayName,
                UPN = user.UPN,
                ProviderID = user.ProviderID,
                SamlNameID = user.SamlNameID,
                ContainerName = user.ContainerName,
                PasswordUsesLeft = user.PasswordUsesLeft,
                HasMfaSecret = user.HasMfaSecret,
                LastLoginSuccessTime = user.LastLoginSuccessTime,
                ObjType = 0
            };
        }
    }
}
