/*
 * Wraps a mail notification template record (a LicenseManagerService.MailNotificationTemplate) and
 * keeps it in step with the license manager through HTTP calls under /lflicmgr/mailnotification.
 * Setters change the local record and set a bit in m_Dirty. Register or RegisterWithACEs posts the
 * whole record and stores the returned int as the ID, while Update sends only the fields whose
 * bits are set. Unregister, Update, GetACEs and SetACEs all address the template by that ID, so a
 * template made with Create must be registered before these calls. Every exception raised inside a
 * request is passed to Utils.ConvertLMException, and what that returns is thrown.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;

namespace Obnevio.LicenseManager.LMO
{
    public class MailNotificationTemplate
    {
        private Database m_Database = null;
        private LicenseManagerService.MailNotificationTemplate m_Template = null;
        /// <summary>
        /// Holds the ChangeFlags bits for properties assigned since the last successful Register,
        /// RegisterWithACEs or Update. Update reads it to choose which fields to send.
        /// </summary>
        private ChangeFlags m_Dirty = 0;

        /// <summary>
        /// JsonIgnore keeps the owning Database out of any Json.NET serialization of this object.
        /// </summary>
        [JsonIgnore]
        public Database Database
        {
            get
            {
                return m_Database;
            }
        }

        /// <summary>
        /// Read straight from the wrapped record. For a template made by Create it keeps the
        /// record's default until a registration stores the server's reply.
        /// </summary>
        public int ID
        {
            get
            {
                return m_Template.ID;
            }
        }

        public string Name
        {
            get
            {
                return m_Template.Name;
            }
            set
            {
                m_Template.Name = value;
                // Any assignment sets the bit, even one that repeats the current value, so the
                // next Update includes Name.
                m_Dirty |= ChangeFlags.Name;
            }
        }

        public string Subject
        {
            get
            {
                return m_Template.Subject;
            }
            set
            {
                m_Template.Subject = value;
                m_Dirty |= ChangeFlags.Subject;
            }
        }

        public string Text
        {
            get
            {
                return m_Template.Text;
            }
            set
            {
                m_Template.Text = value;
                m_Dirty |= ChangeFlags.Text;
            }
        }

        /// <summary>
        /// Starts from an empty service record, for a template the server does not know yet. Create
        /// uses this constructor.
        /// </summary>
        internal MailNotificationTemplate(Database database)
        {
            m_Database = database;
            m_Template = new LicenseManagerService.MailNotificationTemplate();
        }

        /// <summary>
        /// Wraps a record obtained elsewhere. m_Dirty starts at zero, so the first Update sends
        /// only fields assigned after construction.
        /// </summary>
        internal MailNotificationTemplate(Database database, LicenseManagerService.MailNotificationTemplate template)
        {
            m_Database = database;
            m_Template = template;
        }

        public static MailNotificationTemplate Create(Database database)
        {
            MailNotificationTemplate template = new MailNotificationTemplate(database);
            return template;
        }

        /// <summary>
        /// Posts the full record and stores the int read from the response body as the ID, then
        /// clears m_Dirty. It returns 0 when nothing throws. Any failure is converted and rethrown,
        /// so no other return value occurs.
        /// </summary>
        public int Register()
        {
            int ret;

            try
            {
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/registertemplate");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", uriBuilder.Uri, m_Template))
                {
                    m_Template.ID = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                    m_Dirty = 0;
                    ret = 0;
                }
            }
            catch (Exception e)
            {
                // Callers receive whatever ConvertLMException returns in place of the original
                // exception.
                throw Utils.ConvertLMException(e);
            }

            return ret;
        }

        /// <summary>
        /// Works like Register, but the record and its access entries go out in one request body.
        /// aces must not be null, because its Count is read first.
        /// </summary>
        public int RegisterWithACEs(List<AccessControlEntry> aces)
        {
            int ret;

            try
            {
                // Copies each entry's service form from its ACE property, keeping list order. An
                // empty list gives an empty array.
                LicenseManagerService.AccessControlEntry[] acesArray = new LicenseManagerService.AccessControlEntry[aces.Count];
                for (int i = 0; i < aces.Count; i++)
                {
                    acesArray[i] = aces[i].ACE;
                }

                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/registertemplatewithaces");
                RegisterTemplateWithACEsArgs args = new RegisterTemplateWithACEsArgs()
                {
                    Template = m_Template,
                    ACEs = acesArray
                };
                using (HttpWebResponse response = WebUtils.SendRequest("POST", uriBuilder.Uri, args))
                {
                    m_Template.ID = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                    m_Dirty = 0;
                    ret = 0;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }

            return ret;
        }

        /// <summary>
        /// Sends DELETE with the ID as the id query argument. It returns 0 for a success status
        /// code and -1 otherwise. The local ID and the dirty flags are left unchanged.
        /// </summary>
        public int Unregister()
        {
            int ret;

            try
            {
                NameValueCollection args = new NameValueCollection
                {
                    { "id", m_Template.ID.ToString() }
                };
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/unregistertemplate", args);
                using (HttpWebResponse response = WebUtils.SendRequest("DELETE", uriBuilder.Uri))
                {
                    ret = WebUtils.IsSuccessStatusCode(response.StatusCode) ? 0 : -1;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }

            return ret;
        }

        /// <summary>
        /// Builds an update helper that holds the ID plus only the dirty fields. It returns the int
        /// read from the response and clears m_Dirty only after the response is read. Example:
        /// after setting Subject and Text, m_Dirty is 0x2|0x4 = 0x6, so Name is left out and
        /// Subject and Text are filled.
        /// </summary>
        public int Update()
        {
            int ret;

            try
            {
                LicenseManagerService.MailNotificationTemplateUpdateHelper updateHelper = new LicenseManagerService.MailNotificationTemplateUpdateHelper()
                {
                    ID = m_Template.ID,
                };

                if ((m_Dirty & ChangeFlags.Name) != 0)
                {
                    // A Name set to null is sent as an empty string, so an assigned null still
                    // reaches the request as a value.
                    updateHelper.Name = m_Template.Name ?? "";
                }

                if ((m_Dirty & ChangeFlags.Subject) != 0)
                {
                    updateHelper.Subject = m_Template.Subject ?? "";
                }

                if ((m_Dirty & ChangeFlags.Text) != 0)
                {
                    updateHelper.Text = m_Template.Text ?? "";
                }

                NameValueCollection args = new NameValueCollection
                {
                    { "id", m_Template.ID.ToString() }
                };
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/updatetemplate", args);
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", uriBuilder.Uri, updateHelper))
                {
                    // The int returned comes from the server's response body, not from the local
                    // status code.
                    ret = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                    m_Dirty = 0;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }

            return ret;
        }

        /// <summary>
        /// Sends GET with the ID and wraps each returned service entry in an AccessControlEntry,
        /// keeping the server's order. A new list is built on each call.
        /// </summary>
        public List<AccessControlEntry> GetACEs()
        {
            try
            {
                NameValueCollection args = new NameValueCollection
                {
                    { "id", m_Template.ID.ToString() }
                };
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/lookuptemplateaces", args);

                using (HttpWebResponse response = WebUtils.SendRequest("GET", uriBuilder.Uri))
                {
                    List<LicenseManagerService.AccessControlEntry> aces = WebUtils.DeserializeFromStream<List<LicenseManagerService.AccessControlEntry>>(response.GetResponseStream());
                    List<AccessControlEntry> ret = new List<AccessControlEntry>();
                    foreach (LicenseManagerService.AccessControlEntry ace in aces)
                    {
                        ret.Add(new AccessControlEntry(ace));
                    }
                    return ret;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Sends PUT with the converted array as the body and returns the int from the response.
        /// m_Dirty is not touched, because entries are not tracked fields.
        /// </summary>
        public int SetACEs(List<AccessControlEntry> aces)
        {
            int ret;

            try
            {
                LicenseManagerService.AccessControlEntry[] acesArray = new LicenseManagerService.AccessControlEntry[aces.Count];
                for (int i = 0; i < aces.Count; i++)
                {
                    acesArray[i] = aces[i].ACE;
                }
                NameValueCollection args = new NameValueCollection
                {
                    { "id", m_Template.ID.ToString() }
                };
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/settemplateaces", args);
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", uriBuilder.Uri, acesArray))
                {
                    ret = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }

            return ret;
        }

        /// <summary>
        /// Each field has its own bit, so several changes can be combined in m_Dirty with |.
        /// </summary>
        private enum ChangeFlags
        {
            Name = 0x00000001,
            Subject = 0x00000002,
            Text = 0x00000004,
            Sender = 0x00000008
        }

        /// <summary>
        /// Request body for registertemplatewithaces: the service record plus the converted
        /// entries.
        /// </summary>
        private class RegisterTemplateWithACEsArgs
        {
            public LicenseManagerService.MailNotificationTemplate Template { get; set; }
            public LicenseManagerService.AccessControlEntry[] ACEs { get; set; }
        }
    }
}
