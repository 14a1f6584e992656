/*
 * Collects the fields of a trustee update for a data contract. Flags, ContainerID, ProviderID,
 * PasswordUsesLeft and OverwriteSamlMapping are nullable, so a caller can leave them without a
 * value; ID and HelperType always have one. HelperType uses the same convention as
 * Trustee2.ObjType: 0 for a user, 1 for a group.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Obnevio.LicenseManager.LMO.LicenseManagerService;
using Wcf = System.ServiceModel;

namespace Obnevio.LicenseManager.LMO
{
    [DataContract]
    public class Trustee2UpdateHelper
    {
        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public UserFlags? Flags { get; set; }

        [DataMember]
        public string Comments { get; set; }

        [DataMember]
        public int? ContainerID { get; set; }

        [DataMember]
        public HashSet<Guid> Licenses { get; set; }

        [DataMember]
        public int? ProviderID { get; set; }

        [DataMember]
        public string SamlNameID { get; set; }

        [DataMember]
        public bool? OverwriteSamlMapping { get; set; }

        [DataMember]
        public string OldPassword { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public int? PasswordUsesLeft { get; set; }

        [DataMember]
        public int HelperType { get; set; }

        /// <summary>
        /// If HelperType is anything other than 0 or 1, both IsUserHelper and IsGroupHelper are
        /// false.
        /// </summary>
        public bool IsUserHelper => HelperType == 0;
        public bool IsGroupHelper => HelperType == 1;
    }
}
