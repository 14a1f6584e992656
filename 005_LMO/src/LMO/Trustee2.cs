/*
 * Holds the data-contract fields shared by User2 and Group2. ObjType tells them apart: each
 * subclass's conversion operator sets 0 for a user and 1 for a group.
 */
using System.Runtime.Serialization;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    [DataContract]
    public abstract class Trustee2
    {
        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string SIDString { get; set; }

        [DataMember]
        public int ContainerID { get; set; }

        [DataMember]
        public string Namespace { get; set; }

        [DataMember]
        public string Comments { get; set; }

        [DataMember]
        public UserFlags Flags { get; set; }

        [DataMember]
        public int ObjType { get; set; }

        /// <summary>
        /// If ObjType is anything other than 0 or 1, both IsUser and IsGroup are false.
        /// </summary>
        public bool IsUser => ObjType == 0;
        public bool IsGroup => ObjType == 1;
    }
}
