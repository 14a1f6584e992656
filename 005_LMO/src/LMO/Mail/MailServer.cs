/*
 * Wraps the settings of a mail server in a LicenseManagerService.MailServer and keeps them in step
 * with the license manager over HTTP, using the same dirty-flag pattern as the template wrapper.
 * The password lives apart from the record in m_Password and can only be written. Register and
 * RegisterWithACEs send it through WebUtils.EasyEncode next to the record. UseDefaultCredentials
 * and UseSsl are views on single bits of Flags, so changing them marks Flags dirty. TestExisting
 * sends a test message through a registered server chosen by ID. TestForthcoming sends the current
 * local settings with a caller-given password. Every exception is passed to
 * Utils.ConvertLMException and its result is thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Body for testExistingServer. It names the server only by ID, plus the test message fields.
    /// </summary>
    internal class TestExistingMailServerArgs
    {
        public int ID { get; set; }
        public string Recepient { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Body for testForthcomingServer. It carries the whole local record and an encoded password,
    /// so settings that are not registered can be tried.
    /// </summary>
    internal class TestForthcomingMailServerArgs
    {
        public LicenseManagerService.MailServer MailServer { get; set; }
        public string EncodedPassword { get; set; }
        public string Recipient { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
    }

    public class MailServer
    {
        /// <summary>
        /// Body for registerserver. The encoded password travels beside the record, not inside it.
        /// </summary>
        private class RegisterMailServerArgs
        {
            public LicenseManagerService.MailServer MailServer { get; set; }
            public string EncodedPass { get; set; }
        }

        /// <summary>
        /// Body for registerserverwithaces: record, encoded password and the converted entries.
        /// </summary>
        private class RegisterMailServerWithACEsArgs
        {
            public LicenseManagerService.MailServer MailServer { get; set; }
            public string EncodedPass { get; set; }
            public LicenseManagerService.AccessControlEntry[] ACEs { get; set; }
        }

        private Database m_Database = null;
        /// <summary>
        /// Null until the Password setter runs. There is no getter, so it cannot be read back
        /// through this class.
        /// </summary>
        private string m_Password = null;
        private LicenseManagerService.MailServer m_MailServer = null;
        /// <summary>
        /// ChangeFlags bits for properties assigned since the last successful Register,
        /// RegisterWithACEs or Update. Update reads them to pick the fields it sends.
        /// </summary>
        private ChangeFlags m_Dirty = 0;

        [JsonIgnore]
        public Database Database
        {
            get
            {
                return m_Database;
            }
        }

        public int ID
        {
            get
            {
                return m_MailServer.ID;
            }
        }

        public string Name
        {
            get
            {
                return m_MailServer.Name;
            }
            set
            {
                m_MailServer.Name = value;
                m_Dirty |= ChangeFlags.Name;
            }
        }

        public string Host
        {
            get
            {
                return m_MailServer.Host;
            }
            set
            {
                m_MailServer.Host = value;
                m_Dirty |= ChangeFlags.Host;
            }
        }

        public string Sender
        {
            get
            {
                return m_MailServer.Sender;
            }
            set
            {
                m_MailServer.Sender = value;
                m_Dirty |= ChangeFlags.Sender;
            }
        }

        public int Port
        {
            get
            {
                return m_MailServer.Port;
            }
            set
            {
                m_MailServer.Port = value;
                m_Dirty |= ChangeFlags.Port;
            }
        }

        /// <summary>
        /// Raw bit field of the record. Writes through this setter, including those made by UseSsl
        /// and UseDefaultCredentials, set ChangeFlags.Flags.
        /// </summary>
        public int Flags
        {
            get
            {
                return m_MailServer.Flags;
            }
            set
            {
                m_MailServer.Flags = value;
                m_Dirty |= ChangeFlags.Flags;
            }
        }

        /// <summary>
        /// Reads and writes only the kUseDefaultCredentials bit. Other bits of Flags are kept.
        /// </summary>
        public bool UseDefaultCredentials
        {
            get
            {
                return GetFlag(MailServerFlags.kUseDefaultCredentials);
            }
            set
            {
                SetFlag(value, MailServerFlags.kUseDefaultCredentials);
            }
        }

        public bool UseSsl
        {
            get
            {
                return GetFlag(MailServerFlags.kUseSsl);
            }
            set
            {
                SetFlag(value, MailServerFlags.kUseSsl);
            }
        }

        public string Username
        {
            get
            {
                return m_MailServer.Username;
            }
            set
            {
                m_MailServer.Username = value;
                m_Dirty |= ChangeFlags.Username;
            }
        }

        /// <summary>
        /// Write-only. Sets the Password bit so the next Update carries the new value.
        /// </summary>
        public string Password
        {
            set
            {
                m_Password = value;
                m_Dirty |= ChangeFlags.Password;
            }
        }

        internal MailServer(Database database)
        {
            m_Database = database;
            m_MailServer = new LicenseManagerService.MailServer();
        }

        internal MailServer(Database database, LicenseManagerService.MailServer mailServer)
        {
            m_Database = database;
            m_MailServer = mailServer;
        }

        public static MailServer Create(Database database)
        {
            MailServer mailServer = new MailServer(database);
            return mailServer;
        }

        /// <summary>
        /// Tests the bit through the Flags getter. It is true when any bit of the flag's value is
        /// set.
        /// </summary>
        protected bool GetFlag(MailServerFlags flag)
        {
            return ((Flags & (int)flag) != 0);
        }

        /// <summary>
        /// ORs the bit in or masks it out, then writes back through the Flags setter. Other bits
        /// survive and ChangeFlags.Flags is marked. Example: with Flags at 0, UseSsl = true makes
        /// Flags equal to (int)kUseSsl, and setting it false clears only that bit.
        /// </summary>
        protected void SetFlag(bool bSet, MailServerFlags flag)
        {
            if (bSet)
            {
                Flags |= (int)flag;
            }
            else
            {
                Flags &= ~(int)flag;
            }
        }

        /// <summary>
        /// Posts the record with EasyEncode(m_Password), stores the returned int as the ID, clears
        /// m_Dirty and returns 0. Failures are converted and rethrown rather than returned.
        /// </summary>
        public int Register()
        {
            int ret;

            try
            {
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/registerserver");
                RegisterMailServerArgs args = new RegisterMailServerArgs()
                {
                    MailServer = m_MailServer,
                    EncodedPass = WebUtils.EasyEncode(m_Password)
                };
                using (HttpWebResponse response = WebUtils.SendRequest("POST", uriBuilder.Uri, args))
                {
                    m_MailServer.ID = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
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
        /// Like Register, but the access entries are created in the same request. aces must not be
        /// null.
        /// </summary>
        public int RegisterWithACEs(List<AccessControlEntry> aces)
        {
            int ret;

            try
            {
                LicenseManagerService.AccessControlEntry[] acesArray = new LicenseManagerService.AccessControlEntry[aces.Count];
                for (int i = 0; i < aces.Count; i++)
                {
                    acesArray[i] = aces[i].ACE;
                }

                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/registerserverwithaces");
                RegisterMailServerWithACEsArgs args = new RegisterMailServerWithACEsArgs()
                {
                    MailServer = m_MailServer,
                    EncodedPass = WebUtils.EasyEncode(m_Password),
                    ACEs = acesArray
                };
                using (HttpWebResponse response = WebUtils.SendRequest("POST", uriBuilder.Uri, args))
                {
                    m_MailServer.ID = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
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
        /// Sends DELETE with the ID as the id query argument. It returns 0 on a success status code
        /// and -1 otherwise, and leaves the local state unchanged.
        /// </summary>
        public int Unregister()
        {
            int ret;

            try
            {
                NameValueCollection args = new NameValueCollection
                {
                    { "id", m_MailServer.ID.ToString() }
                };
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/unregisterserver", args);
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
        /// Fills a MailServerUpdateHelper with the ID and only the dirty fields, then sends PUT and
        /// clears m_Dirty after reading the int reply. Null values are passed as they are, not
        /// replaced with empty strings. Example: setting Port and then UseSsl gives m_Dirty =
        /// 0x4|0x8 = 0xC, so only Port and Flags are filled.
        /// </summary>
        public int Update()
        {
            int ret;

            try
            {
                var request = new LicenseManagerService.MailServerUpdateHelper()
                {
                    ID = m_MailServer.ID,
                };

                if ((m_Dirty & ChangeFlags.Name) != 0)
                {
                    request.Name = m_MailServer.Name;
                }

                if ((m_Dirty & ChangeFlags.Host) != 0)
                {
                    request.Host = m_MailServer.Host;
                }

                if ((m_Dirty & ChangeFlags.Port) != 0)
                {
                    request.Port = m_MailServer.Port;
                }

                if ((m_Dirty & ChangeFlags.Flags) != 0)
                {
                    request.Flags = m_MailServer.Flags;
                }

                if ((m_Dirty & ChangeFlags.Username) != 0)
                {
                    request.Username = m_MailServer.Username;
                }

                if ((m_Dirty & ChangeFlags.Password) != 0)
                {
                    // The password is assigned from m_Password as it was set, without the
                    // EasyEncode step that Register applies.
                    request.Password = m_Password;
                }

                if ((m_Dirty & ChangeFlags.Sender) != 0)
                {
                    request.Sender = m_MailServer.Sender;
                }

                NameValueCollection args = new NameValueCollection
                {
                    { "id", m_MailServer.ID.ToString() }
                };
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/updateserver", args);
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", uriBuilder.Uri, request))
                {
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
        /// Always throws NotSupportedException. TestExisting and TestForthcoming are the calls that
        /// send a test message.
        /// </summary>
        public int Test(string sender, string recipient, string subject, string text)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The request carries only the ID, so local edits not yet sent by Update are not part of
        /// it. The int from the response body is returned.
        /// </summary>
        public int TestExisting(string recipient, string subject, string text)
        {
            try
            {
                var request = new TestExistingMailServerArgs()
                {
                    ID = m_MailServer.ID,
                    Recepient = recipient,
                    Subject = subject,
                    Text = text
                };

                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/testExistingServer");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", uriBuilder.Uri, request))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Always throws NotSupportedException, whatever the arguments.
        /// </summary>
        public int TestEx(string password, string sender, string recipient, string subject, string text)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sends the current local record, unsaved edits included, with the given password encoded.
        /// m_Password is not used. ID and dirty flags are unchanged, and the int reply is returned.
        /// </summary>
        public int TestForthcoming(string password, string recipient, string subject, string text)
        {
            try
            {
                var request = new TestForthcomingMailServerArgs()
                {
                    MailServer = m_MailServer,
                    EncodedPassword = WebUtils.EasyEncode(password),
                    Recipient = recipient,
                    Subject = subject,
                    Text = text
                };

                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/testForthcomingServer");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", uriBuilder.Uri, request))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Sends GET with the ID and wraps each returned service entry, keeping the server's order.
        /// A new list is built on each call.
        /// </summary>
        public List<AccessControlEntry> GetACEs()
        {
            try
            {
                NameValueCollection args = new NameValueCollection
                {
                    { "id", m_MailServer.ID.ToString() }
                };
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/lookupmailserveraces", args);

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
        /// Sends PUT with the converted entries as the body and returns the int from the response.
        /// Dirty flags are unaffected.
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
                    { "id", m_MailServer.ID.ToString() }
                };
                UriBuilder uriBuilder = m_Database.GetUriBuilder("/lflicmgr/mailnotification/setmailserveraces", args);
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
        /// One bit per tracked field, combined into m_Dirty with |.
        /// </summary>
        private enum ChangeFlags
        {
            Name = 0x00000001,
            Host = 0x00000002,
            Port = 0x00000004,
            Flags = 0x00000008,
            Username = 0x00000010,
            Password = 0x00000020,
            Sender = 0x00000040
        }
    }
}
