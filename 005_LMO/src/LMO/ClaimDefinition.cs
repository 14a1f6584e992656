using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Represents a claim definition of a grouponly identity source loaded in a project. 
    /// </summary>
    public class ClaimDefinition
    {
        private Database m_Database;
        private LicenseManagerService.ClaimDefinition m_Definition;

        /// <summary>
        /// Specifies the unique ID of the claim definition. If the ID is greater than 0, then the claim definition has been registered with a project.
        /// </summary>
        public int ID
        {
            get { return m_Definition.ID; }
        }

        /// <summary>
        /// Specifies the data type of the associated claim.
        /// </summary>
        public AttributeValueType DataType
        {
            get { return (AttributeValueType)m_Definition.DataType; }
            set
            {
                // A positive ID marks a registered definition, and its data type can no longer
                // change. Only unregistered definitions (ID 0 or less) accept writes.
                if (m_Definition.ID > 0) throw new InvalidOperationException();
                m_Definition.DataType = (int)value;
            }
        }

        /// <summary>
        /// Specifies the URI of the associated claim.
        /// </summary>
        public string URI
        {
            get { return m_Definition.URI; }
            set
            {
                // Locked after registration like DataType. The URI also identifies the definition
                // in Unregister and the ACE calls.
                if (m_Definition.ID > 0) throw new InvalidOperationException();
                m_Definition.URI = value;
            }
        }

        internal ClaimDefinition(Database database)
        {
            m_Database = database;
            m_Definition = new LicenseManagerService.ClaimDefinition();
        }

        /// <summary>
        /// A definition wrapped from the server keeps its ID, so its setters throw if that ID is
        /// positive.
        /// </summary>
        internal ClaimDefinition(Database database, LicenseManagerService.ClaimDefinition definition)
        {
            m_Database = database;
            m_Definition = definition;
        }

        /// <summary>
        /// Create an instance of ClaimDefinition.
        /// </summary>
        /// <param name="database"></param>
        /// <returns></returns>
        public static ClaimDefinition Create(Database database)
        {
            return new ClaimDefinition(database);
        }

        /// <summary>
        /// Register the claim definition with a database. Once the definition has been successfully registered, the ID property can be read.
        /// </summary>
        /// <returns></returns>
        public int Register()
        {
            try
            {
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/propertydefinition/registerClaimDefinition");
                using (var response = WebUtils.SendRequest("POST", uriBuilder.Uri, m_Definition))
                {
                    // The server-assigned ID is stored on the wrapped object, which locks DataType
                    // and URI. The method returns 0 on success, not the ID.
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
        /// Unregister the claim definition from the associated database. Everything related to this definition, including any associated access control entries, will be removed from the database.
        /// </summary>
        /// <returns></returns>
        public int Unregister()
        {
            try
            {
                // The definition is identified by the URI query parameter. The body is sent as
                // well.
                var nvc = new NameValueCollection { { "uri", m_Definition.URI } };
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/propertydefinition/unregisterClaimDefinition", nvc);
                using (var response = WebUtils.SendRequest("DELETE", uriBuilder.Uri, m_Definition))
                {
                    // A status that is not a success code gives -1 instead of an exception, so
                    // callers must check the result. The local ID is left unchanged.
                    return (!WebUtils.IsSuccessStatusCode(response.StatusCode)) ? -1 : 0;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Get all access control entries for the claim.
        /// </summary>
        /// <returns></returns>
        public List<AccessControlEntry> GetACEs()
        {
            try
            {
                // Keyed by URI, so the URI must already be set. An empty server list yields an
                // empty result.
                var nvc = new NameValueCollection { { "uri", m_Definition.URI } };
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/propertydefinition/lookupClaimDefinitionACEs", nvc);
                
                using (var response = WebUtils.SendRequest("GET", uriBuilder.Uri, null))
                {
                    var aces = WebUtils.DeserializeFromStream<List<LicenseManagerService.AccessControlEntry>>(response.GetResponseStream());
                    var listOfAces = new List<AccessControlEntry>();
                    foreach (var aceElement in aces)
                    {
                        listOfAces.Add(new AccessControlEntry(aceElement));
                    }

                    return listOfAces;
                }
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Set access control entries for the claim.
        /// </summary>
        /// <param name="aces"></param>
        /// <returns></returns>
        public int SetACEs(List<AccessControlEntry> aces)
        {
            try
            {
                // The underlying service ACEs are sent in list order. A null aces fails inside the
                // try and surfaces through ConvertLMException.
                var serverAces = new LicenseManagerService.AccessControlEntry[aces.Count];
                for (var ii = 0; ii < aces.Count; ii++)
                {
                    serverAces[ii] = aces[ii].ACE;
                }

                var nvc = new NameValueCollection { { "uri", m_Definition.URI } };
                var uriBuilder = m_Database.GetUriBuilder("/lflicmgr/propertydefinition/setClaimDefinitionACEs", nvc);
                using (var response = WebUtils.SendRequest("PUT", uriBuilder.Uri, serverAces))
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
