using System;
using System.Collections.Generic;
using Obnevio.LicenseManager.LMO.LicenseManagerService;
using Newtonsoft.Json;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Describes an attribute that can be associated with a trustee.
    /// </summary>
    public class AttributeDefinition
    {
        // holds the attribute definition's owning database (JSON:bypass)
        private Database m_Database;

        // holds the attribute definition
        private LicenseManagerService.AttributeDefinition m_Definition;

        /// <summary>
        /// Gets an ID unique to this definition of a custom-defined property
        /// for a trustee. The ID is needed by the hosting server only in the
        /// course of calling the trustee property store GetString, GetNumber,
        /// and SetValue methods for this property.
        /// </summary>
        public int ID => m_Definition.ID;

        /// <summary>
        /// Gets or sets the type of data this property is to contain.
        /// </summary>
        public AttributeValueType DataType
        {
            // The stored int is cast to the enum without a check, so a value the enum does not
            // define comes back as it is.
            get { return (AttributeValueType)m_Definition.DataType; }
            set
            {
                // Once Register has stored a positive server ID, DataType and URI are fixed and
                // setting either one throws InvalidOperationException.
                if (m_Definition.ID > 0)
                {
                    throw new InvalidOperationException();
                }

                m_Definition.DataType = (int)value;
            }
        }

        /// <summary>
        /// Gets or sets the case-insensitive display name assigned to this property definition.
        /// </summary>
        public string URI
        {
            get { return m_Definition.URI; }
            set
            {
                // URI is frozen under the same rule as DataType. URI is also the key that
                // Unregister and the ACE calls use to address this definition.
                if (m_Definition.ID > 0)
                {
                    throw new InvalidOperationException();
                }

                m_Definition.URI = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the AttributeDefinition class.
        /// </summary>
        /// <param name="database"></param>
        internal AttributeDefinition(Database database)
        {
            m_Database = database;
            // Definitions from Create start from a fresh service object. They can be edited until
            // Register stores an ID.
            m_Definition = new LicenseManagerService.AttributeDefinition();
        }

        /// <summary>
        /// Initializes a new instance of the AttributeDefinition class.
        /// </summary>
        /// <param name="database"></param>
        /// <param name="definition"></param>
        internal AttributeDefinition(Database database, LicenseManagerService.AttributeDefinition definition)
        {
            m_Database = database;
            m_Definition = definition;
        }

        /// <summary>
        /// Creates a new AttributeDefinition with the specified database.
        /// </summary>
        /// <param name="database">The database of the new definition.</param>
        /// <returns></returns>
        public static AttributeDefinition Create(Database database)
        {
            return new AttributeDefinition(database);
        }

        /// <summary>
        /// Registers this property definition as a consequence of which an
        /// identifier unique to the property type is allocated to this patron definition.
        /// </summary>
        /// <returns></returns>
        public int Register()
        {
            try
            {
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/propertydefinition/registerTrusteeAttributeDefinition", null, true);

                using (var response = WebUtils.SendRequest("POST", uriBuilder.Uri, m_Definition, null))
                {
                    // Only the ID is taken from the reply, and the other fields keep the values
                    // that were sent. A positive ID locks DataType and URI from here on.
                    m_Definition.ID = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                    return 0;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Unregisters this property definition.
        /// </summary>
        /// <returns></returns>
        public int Unregister()
        {
            try
            {
                var nvc = new System.Collections.Specialized.NameValueCollection();
                // The definition is addressed by URI, not ID. The definition itself is also sent
                // as the request body.
                nvc["uri"] = m_Definition.URI;
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/propertydefinition/unregisterTrusteeAttributeDefinition", nvc, true);

                using (var response = WebUtils.SendRequest("DELETE", uriBuilder.Uri, m_Definition, null))
                {
                    // Returns -1 on a non-success status. The ID is never reset, so DataType and
                    // URI stay locked even after a successful Unregister.
                    if (!WebUtils.IsSuccessStatusCode(response.StatusCode))
                        return -1;

                    return 0;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Returns the ACL to control access to this trustee attribute definition.
        /// </summary>
        /// <returns></returns>
        public List<AccessControlEntry> GetACEs()
        {
            try
            {
                var nvc = new System.Collections.Specialized.NameValueCollection();
                nvc["uri"] = m_Definition.URI;
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/propertydefinition/lookupTrusteeAttributeDefinitionACEs", nvc, true);

                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri, null, null))
                {
                    var aces = WebUtils.DeserializeFromStream<List<Obnevio.LicenseManager.LMO.LicenseManagerService.AccessControlEntry>>(response.GetResponseStream());
                    var acesList = new List<AccessControlEntry>();
                    foreach (var ace in aces)
                    {
                        acesList.Add(new AccessControlEntry(ace));
                    }
                    return acesList;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Sets the ACL to control access to this trustee attribute definition.
        /// </summary>
        /// <param name="aces">The access control entries to apply.</param>
        /// <returns>the number of changes applied (removed from both the previous set and from the new set)</returns>
        public int SetACEs(List<AccessControlEntry> aces)
        {
            try
            {
                // One slot per entry, in list order. An empty list sends an empty array.
                var aceList = new Obnevio.LicenseManager.LMO.LicenseManagerService.AccessControlEntry[aces.Count];
                for (int i = 0; i < aces.Count; i++)
                {
                    aceList[i] = aces[i].ACE;
                }

                var nvc = new System.Collections.Specialized.NameValueCollection();
                nvc["uri"] = m_Definition.URI;
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/propertydefinition/setTrusteeAttributeDefinitionACEs", nvc, true);

                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, aceList, null))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }
    }
}
