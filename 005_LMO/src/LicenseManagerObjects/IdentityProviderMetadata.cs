/*
 * Wraps the service-side IdentityProviderListingHelper. FederationEnabled, IncludeConfigurations
 * and IncludeCertificates read and write the wrapped object at once. Types is instead kept in a
 * local list and converted onto the wrapped object only when ListingObject is read, so
 * ListingObject must be read after the last change to Types.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.LicenseManager.LMO
{
    public class IdentityProviderListingHelper
    {
        private readonly LicenseManagerService.IdentityProviderListingHelper m_Object;

        private List<IdentityProviderType> m_Types;

        public bool FederationEnabled
        {
            get
            {
                return m_Object.FederationEnabled;
            }
            set
            {
                m_Object.FederationEnabled = value;
            }
        }

        public bool IncludeConfigurations
        {
            get
            {
                return m_Object.IncludeConfigurations;
            }
            set
            {
                m_Object.IncludeConfigurations = value;
            }
        }

        public bool IncludeCertificates
        {
            get
            {
                return m_Object.IncludeCertificates;
            }
            set
            {
                m_Object.IncludeCertificates = value;
            }
        }

        public List<IdentityProviderType> Types
        {
            get
            {
                return m_Types;
            }
            set
            {
                m_Types = value;
            }
        }

        internal LicenseManagerService.IdentityProviderListingHelper ListingObject
        {
            get
            {
                // If Types has been set to null, the copy is skipped and m_Object.Types keeps its
                // earlier value. An empty list sets an empty array.
                if (m_Types != null)
                {
                    m_Object.Types = m_Types.Select<IdentityProviderType, LicenseManagerService.IdentityProviderType>(
                        tp =>
                        {
                            // Depends on an explicit conversion from the local
                            // IdentityProviderType to the service type.
                            return (LicenseManagerService.IdentityProviderType)tp;
                        }
                        ).ToArray();
                }
                return m_Object;
            }
        }

        public IdentityProviderListingHelper()
        {
            m_Object = new LicenseManagerService.IdentityProviderListingHelper();
            // Types starts as an empty list, not null, so an untouched helper sends an empty Types
            // array.
            m_Types = new List<IdentityProviderType>();
        }
    }
}
