using System;
using System.Net;
using System.Collections.Specialized;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using Obnevio.LicenseManager.LMO.LicenseManagerService;
using Newtonsoft.Json;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// A device object represents a physical device registered in the License Manager database.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// The change flags for the device.
        /// </summary>
        [Flags]
        private enum ChangeFlags
        {
            /// <summary>
            /// The device name has changed.
            /// </summary>
            Name = 0x01,

            /// <summary>
            /// The device licenses have changed.
            /// </summary>
            Licenses = 0x02,

            /// <summary>
            /// The device flags have changed.
            /// </summary>
            Flags = 0x04,

            /// <summary>
            /// The device comments have changed.
            /// </summary>
            Comments = 0x08,

            /// <summary>
            /// The device container ID has changed.
            /// </summary>
            ContainerID = 0x10
        }

        private Database m_Database;
        private Obnevio.LicenseManager.LMO.LicenseManagerService.Device m_Device;
        /// <summary>
        /// Bits for properties changed since the last successful Register or Update. Update sends
        /// only the flagged fields, and both calls clear the bits once the server answers.
        /// </summary>
        private ChangeFlags m_Dirty;

        /// <summary>
        /// Gets the database object.
        /// </summary>
        [JsonIgnore]
        public Database Database
        {
            get { return m_Database; }
        }


        /// <summary>
        /// Gets the device ID.
        /// </summary>
        public int ID
        {
            get { return m_Device.ID; }
        }

        /// <summary>
        /// Gets or sets the MAC address of the device.
        /// </summary>
        public string MACAddress
        {
            get { return m_Device.MACAddress; }
            set
            {
                // The MAC address can only be set while the device has no positive ID. Once
                // registration has assigned one, this setter throws.
                if (m_Device.ID > 0)
                {
                    throw new InvalidOperationException();
                }
                m_Device.MACAddress = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the device.
        /// </summary>
        public string Name
        {
            get { return m_Device.Name; }
            set 
            { 
                m_Device.Name = value;
                m_Dirty |= ChangeFlags.Name;
            }
        }

        /// <summary>
        /// Gets or sets the comments for the device.
        /// </summary>
        public string Comments
        {
            get { return m_Device.Comments; }
            set 
            { 
                m_Device.Comments = value;
                m_Dirty |= ChangeFlags.Comments;
            }
        }

        /// <summary>
        /// Gets or sets the list of licenses for the device.
        /// </summary>
        public Guid[] Licenses
        {
            get { return m_Device.Licenses; }
            set
            {
                m_Device.Licenses = value;
                m_Dirty |= ChangeFlags.Licenses;
            }
        }

        /// <summary>
        /// Gets or sets the container ID for the device.
        /// </summary>
        public int ContainerID
        {
            get { return m_Device.ContainerID; }
            set { m_Device.ContainerID = value;
                m_Dirty |= ChangeFlags.ContainerID;
            }
        }

        /// <summary>
        /// Gets or sets the device flags.
        /// </summary>
        public int Flags
        {
            get { return m_Device.Flags; }
            set 
            { 
                m_Device.Flags = value;
                m_Dirty |= ChangeFlags.Flags;
            }
        }

        internal Device(Database database)
        {
            m_Database = database;
            // A new, unregistered device starts in the root container unless ContainerID is set
            // before Register.
            m_Device = new Obnevio.LicenseManager.LMO.LicenseManagerService.Device()
            {
                ContainerID = Constants.ROOT_CONTAINER_ID
            };
        }

        /// <summary>
        /// Wraps the service object as given, so setters change it directly. No bits are set, so
        /// Update sends only the ID until a setter runs.
        /// </summary>
        internal Device(Database database, Obnevio.LicenseManager.LMO.LicenseManagerService.Device device)
        {
            m_Database = database;
            m_Device = device;
        }

        /// <summary>
        /// Creates a new device object.
        /// </summary>
        /// <param name="database">Database object.</param>
        /// <returns>The new device object.</returns>
        public static Device Create(Database database)
        {
            Device device = new Device(database);
            return device;
        }

        /// <summary>
        /// Registers the device in the License Manager database.
        /// </summary>
        /// <returns>0 indicates success, negative values indicate failure.</returns>
        public int Register()
        {
            try
            {
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/device/register");
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Post, uri.Uri, m_Device))
                {
                    // The server's reply replaces the local state, including the ID it assigned.
                    // Nothing is pending afterwards, so the flags reset.
                    m_Device = WebUtils.DeserializeFromStream<LicenseManagerService.Device>(response.GetResponseStream());
                    m_Dirty = 0;
                    return 0;
                }

            }
            catch (Exception e)
            {
                // Every failure, including from deserialization, is rethrown after conversion.
                // Register therefore only ever returns 0.
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Unregisters the device from the License Manager database.
        /// </summary>
        /// <returns>0 indicates success, negative values indicate failure.</returns>
        public int Unregister()
        {
            try
            {
                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "id", m_Device.ID.ToString() }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/device/unregisterbyid", queryParameters);
                // A DELETE with no body. A non-success status gives -1 instead of an exception.
                // The local object keeps its ID either way.
                using (HttpWebResponse response = WebUtils.SendRequest("DELETE", uri.Uri, null))
                {
                    if (!WebUtils.IsSuccessStatusCode(response.StatusCode))
                    {
                        return -1;
                    }
                    return 0;
                }

            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Updates the device in the License Manager database with the properties set in this object.
        /// </summary>
        /// <returns>0 indicates success, negative values indicate failure.</returns>
        public int Update()
        {
            try
            {
                // The helper carries the ID plus only the fields whose bit is set. Other fields
                // keep the helper's defaults. For example, after setting just Name, m_Dirty is
                // 0x01 and only helper.Name is filled.
                DeviceUpdateHelper helper = new DeviceUpdateHelper()
                {
                    ID = m_Device.ID
                };

                if ((m_Dirty & ChangeFlags.Comments) != 0)
                {
                    helper.Comments = m_Device.Comments;
                }

                if ((m_Dirty & ChangeFlags.ContainerID) != 0)
                {
                    helper.ContainerID = m_Device.ContainerID;
                }

                if ((m_Dirty & ChangeFlags.Flags) != 0)
                {
                    helper.Flags = m_Device.Flags;
                }

                if ((m_Dirty & ChangeFlags.Licenses) != 0)
                {
                    helper.Licenses = m_Device.Licenses;
                }

                if ((m_Dirty & ChangeFlags.Name) != 0)
                {
                    helper.Name = m_Device.Name;
                }

                NameValueCollection queryParameters = new NameValueCollection
                {
                    { "id", m_Device.ID.ToString() }
                };
                UriBuilder uri = m_Database.GetUriBuilder("/lflicmgr/device/update", queryParameters);
                using (HttpWebResponse response = WebUtils.SendRequest(WebRequestMethods.Http.Put, uri.Uri, helper))
                {
                    // The server's integer is returned unchanged. The flags are cleared whatever
                    // value it has.
                    int result = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                    m_Dirty = 0;
                    return result;
                }

            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Retrieves the container object for this device.
        /// </summary>
        /// <returns>The container object for this device.</returns>
        public Container GetContainer()
        {
            try
            {
                // Uses the current local ContainerID, which may have been changed here without an
                // Update.
                Container container = m_Database.GetContainer(m_Device.ContainerID);
                return container;
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
    }
}
