using System;
using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Maps the UUID of a resource to its instance count.
    /// </summary>
    public class ResourceMap : Dictionary<Guid, int>
    {
        public ResourceMap()
        {
        }

        internal ResourceMap(Dictionary<Guid, int> map)
            : base(map ?? new Dictionary<Guid, int>())
        {
        }
    }
}
