/*
 * Converts a service Group into the serializable Group2 form, copying identity, container,
 * namespace, flags and comments, and sets ObjType to 1 so that IsGroup is true.
 */
using System;
using System.Runtime.Serialization;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace Obnevio.LicenseManager.LMO
{
    [DataContract]
    public class Group2 : Trustee2
    {
        /// <summary>
        /// The namespace is read from EffectiveNamespace, while User2's conversion reads Namespace.
        /// </summary>
        public static explicit operator Group2(LicenseManagerService.Group group)
        {
            return new Group2()
            {
                Comments = group.Comments,
                ContainerID = group.ContainerID,
                Namespace = group.EffectiveNamespace,
                Flags = group.FlagsEnum,
                ID = group.ID,
                Name = group.Name,
                SIDString = group.SIDString,
                ObjType = 1
            };
        }
    }
}
