/*
 * Client-side handle for one license database (realm) on a license manager server. It holds three
 * pieces of state: the Server, the LicenseDatabase data model, and an optional SessionToken.
 * Nearly every method builds a request URI, sends it through WebUtils or HttpClientHelper,
 * deserializes the reply and wraps the service model types in LMO types tied to this instance.
 * Create and Attach return an instance that has no session, so a Login call (or
 * GetSecurityTokenFromMfaToken) must set SessionToken before any session-bound call. Without it
 * those calls throw InvalidSessionException. The activation and import methods keep the locally
 * cached license-invalid flag in step with the server, and some user and group lookups try the
 * realm REST API first and fall back to the /lflicmgr endpoints.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

#endregion

namespace Obnevio.LicenseManager.LMO
{
    #region LicenseManager Database

    /// <summary>
    /// A Database instance is the entry point for every other LMO object: Container, Host, User,
    /// Group and the rest are built with a reference to this instance. It keeps three fields: where
    /// to send requests (m_Server), which realm to name in them (m_Database.RealmName), and which
    /// session to send (m_SessionToken).
    /// </summary>
    public class Database
    {
        /// <summary>
        /// GetRootContainer passes this id to GetContainer. Child containers of any container are
        /// listed by parent id through GetContainersByParent.
        /// </summary>
        public const int kRootContainerID = 1;

        /// <summary>
        /// Service data model for the database. When it is set, its RealmName is added as the
        /// licensedatabase parameter of each URI that GetUriBuilder builds. Its Flags field is the
        /// local cache that IsLicenseValid and IsLockedDown read and that the activation, import
        /// and deactivation methods change.
        /// </summary>
        private LicenseDatabase m_Database;
        /// <summary>
        /// Target server for WebUtils.GetUriBuilder, SspiHelper.SspiLogin and
        /// HttpClientHelper.GetHttpClient; Create and Attach copy it from the DatabaseSpec.
        /// </summary>
        private Server m_Server;
        /// <summary>
        /// Null until a login sets it. GetSessionToken and GetSerializedToken throw
        /// InvalidSessionException while it is null, and Detach sends a null token in that case
        /// instead of failing.
        /// </summary>
        private SessionToken m_SessionToken;

        /// <summary>
        /// The setter is internal, so only library code can point an existing instance at another
        /// server; every URI and HttpClient afterwards uses the new value.
        /// </summary>
        public Server Server
        {
            get { return m_Server; }
            internal set { m_Server = value; }
        }

        /// <summary>
        /// Gives library code direct access to the raw service model, including its mutable Flags,
        /// without going through the read-only wrappers below.
        /// </summary>
        internal LicenseDatabase LicenseDatabase
        {
            get { return m_Database; }
            set { m_Database = value; }
        }
        
        /// <summary>
        /// Name, RealmName, LegacyName, SqlServer and DBMSType all read m_Database directly. On an
        /// instance built with the internal constructor they throw NullReferenceException until
        /// LicenseDatabase is assigned.
        /// </summary>
        public string Name
        {
            get { return m_Database.Name; }
        }

        public string RealmName
        {
            get { return m_Database.RealmName; }
        }

        public string LegacyName
        {
            get { return m_Database.LegacyName; }
        }

        public string SqlServer
        {
            get { return m_Database.SQLServer; }
        }

        /// <summary>
        /// The model stores the DBMS type as an int. GetDatabaseObject casts the enum to int when
        /// building a request, and this property casts it back.
        /// </summary>
        public DBMSType DBMSType
        {
            get { return (DBMSType)m_Database.DBMSType; }
        }

        /// <summary>
        /// Plain settable slot for the current session. GetSecurityTokenFromMfaToken stores a
        /// freshly built token here, and later session-bound calls read it through GetSessionToken.
        /// </summary>
        public SessionToken SessionToken 
        {
            get { return m_SessionToken; }
            set { m_SessionToken = value; }
        }

        /// <summary>
        /// Reads only the cached Flags, with no server call. The license counts as valid while the
        /// kLicenseInvalid bit is clear. For example, Flags holding only the kLockedDown bit gives
        /// IsLicenseValid true and IsLockedDown true.
        /// </summary>
        public bool IsLicenseValid
        {
            get { return (m_Database.Flags & (int)LicenseDatabaseFlags.kLicenseInvalid) == 0; }
        }

        /// <summary>
        /// True when the kLockedDown bit is set in the cached Flags; none of the methods shown
        /// change this bit.
        /// </summary>
        public bool IsLockedDown
        {
            get { return (m_Database.Flags & (int)LicenseDatabaseFlags.kLockedDown) != 0; }
        }

        // Make sure we always return a non-empty string when we have a valid database object.
        string appName;
        /// <summary>
        /// Lazily resolved name of the calling application, capped at 64 characters.
        /// </summary>
        public string ApplicationName
        {
            get 
            {
                // A null or empty stored value triggers resolution, so assigning null or "" makes
                // the next read resolve the name again.
                if (string.IsNullOrEmpty(appName))
                {
                    // Goes through the setter rather than the field so the 64-character cap also
                    // applies to the resolved name.
                    ApplicationName = GetAppName();
                }
                return appName;
            }
            set 
            {
                // Values shorter than 64 characters are kept as they are, and null or empty values
                // are stored unchanged. Anything longer is cut: an 80-character value keeps its
                // first 64 characters, and a value of exactly 64 passes through Substring
                // unchanged.
                if (String.IsNullOrEmpty(value) || value.Length < 64)
                {
                    appName = value;
                }
                else
                {
                    appName = value.Substring(0, 64);
                }
            }
        }

        /// <summary>
        /// Leaves every field null; Create and Attach fill m_Server and m_Database through object
        /// initializers, which works because they are inside the class.
        /// </summary>
        internal Database()
        {
        }

        /// <summary>
        /// Resolves the name in order: the targetApp value of the current HTTP request, then the
        /// targetApp entry of HttpContext.Items, then the hosting virtual path, then the process
        /// name. Any exception along the way yields "Unknown".
        /// </summary>
        static string GetAppName()
        {
            try
            {
                // HttpContext.Current is null outside an ASP.NET request, so the null-conditional
                // yields null and the lookup falls through. The HttpRequest indexer searches the
                // query string, form, cookies and server variables for the key.
                string name = HttpContext.Current?.Request["targetApp"];

                if (!string.IsNullOrEmpty(name))
                    return name;

                // Items lets earlier code in the same request supply the name when the request
                // itself carries none; a non-string value is treated like a missing one because of
                // the "as" cast.
                name = HttpContext.Current?.Items["targetApp"] as string;

                if (!string.IsNullOrEmpty(name))
                    return name;

                // Outside hosting, ApplicationVirtualPath is null. When hosted, the slashes are
                // trimmed from both ends, so "/Portal" becomes "Portal".
                if (HostingEnvironment.ApplicationVirtualPath != null)
                    return HostingEnvironment.ApplicationVirtualPath.Trim(new char[] { '/' });

                // Last resort for code running outside a hosted web application, such as a service
                // or console process.
                return Process.GetCurrentProcess().ProcessName;
            }
            catch
            {
            }
            // Reached only when one of the lookups above throws, because the catch swallows the
            // exception.
            return "Unknown";
        }

        #region Private Methods

        /// <summary>
        /// Builds the request model that Create and Attach send. Only the DBMS type, name, realm
        /// and SQL server are filled; the server returns the full object that the new instance
        /// keeps.
        /// </summary>
        private static LicenseDatabase GetDatabaseObject(DatabaseSpec spec)
        {
            LicenseDatabase licDb = new LicenseDatabase
            {
                DBMSType = (int)spec.DBMSType,
                Name = spec.DatabaseName,
            };

            // Only null falls back, because ?? ignores empty strings. For example, DatabaseName
            // "LicDB" with RealmName null gives realm "LicDB", while RealmName "" is kept as "".
            licDb.RealmName = spec.RealmName ?? licDb.Name; // can not be null
            licDb.SQLServer = spec.SQLServerName;

            return licDb;
        }

        /// <summary>
        /// POSTs the operation Guid as the body to closeOperation. The query carries the session
        /// token and realm because the two-argument GetUriBuilder call keeps includeSessionToken at
        /// its default of true.
        /// </summary>
        public void CloseOperation(Guid opToken)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/licensemanager/closeOperation", null);
                
                // Nothing is read from the reply, so the response is closed at once to release the
                // connection.
                WebUtils.SendRequest("POST", builder.Uri, opToken, null).Close();
            }
            catch (Exception e)
            {
                // Every failure in the block, including the InvalidSessionException from a missing
                // session, is passed through Utils.ConvertLMException, and the returned exception
                // is thrown; the same pattern recurs in most methods below.
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Reads the local legacy database file and imports it. (Overwrites any existing legacy database.)
        /// </summary>
        /// <param name="path">the full path of the file</param>
        /// <returns>A LdbImportStatus value. 'kImportSuccess' indicates a successful import.</returns>
        public int ImportLegacyDatabase(string path)
        {
            try
            {
                // These argument exceptions are thrown inside the try, so they also reach the
                // caller through ConvertLMException rather than as raw ArgumentException types.
                if (string.IsNullOrEmpty(path))
                {
                    throw new ArgumentNullException();
                }

                // Requires at least one backslash. A bare "old.ldb" gives -1 and an
                // ArgumentException, and a path with only forward slashes fails the same way.
                var fnameStart = path.LastIndexOf('\\');
                if (fnameStart == -1)
                {
                    throw new ArgumentException();
                }

                // For "C:\\data\\old.ldb" the backslash is at index 7 and the dot at 11, so the
                // name is the 3 characters "old". For "C:\\v1.2\\olddb" the last dot comes before
                // the last backslash, so the whole tail "olddb" is used, as it is when there is no
                // dot at all (-1).
                var fnameEnd = path.LastIndexOf('.');
                var dbName = (fnameEnd < fnameStart) ? path.Substring(fnameStart + 1) : path.Substring(fnameStart + 1, (fnameEnd - fnameStart - 1));

                // Reads the whole file into memory before the upload; a missing or unreadable file
                // also surfaces through ConvertLMException.
                var dbData = File.ReadAllBytes(path);

                return ImportLegacyDatabase(dbName, dbData);
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Uploads the raw bytes, and the server answers with an int status. The name is not part
        /// of the request: it is written only to the local model's LegacyName once a status has
        /// been deserialized, whatever that status value is.
        /// </summary>
        public int ImportLegacyDatabase(string legacyDatabaseName, Byte[] legacyDatabaseData)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/licdb/importlegacydatabase");

                // The using block disposes the response, which closes its stream, once the int has
                // been read.
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, legacyDatabaseData, null))
                {
                    int res = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());

                    m_Database.LegacyName = legacyDatabaseName;

                    return res;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region Public Methods

        #region Create & Attach
        /// <summary>
        /// Creates a new license database on the server named by spec and returns an instance bound
        /// to it. Credentials come from the spec, the SSPI token authenticates the request, and the
        /// reply becomes the instance's model; no session is attached.
        /// </summary>
        public static Database Create(DatabaseSpec spec)
        {
            try
            {
                string dbmsUsername = null;
                string dbmsPassword = null;

                // When no DBMS credential is supplied, both values stay null and null is passed to
                // WebUtils.EasyEncode.
                if (spec.DBMSCredential != null)
                {
                    dbmsUsername = spec.DBMSCredential.UserName;
                    dbmsPassword = spec.DBMSCredential.Password;
                }

                //Authenticate with the machine which is hosting the LMS.
                string hexToken = SspiHelper.SspiLogin(spec.Server);

                // Uses the static WebUtils builder instead of the instance GetUriBuilder, because
                // no instance exists yet. As a result, no sessiontoken or licensedatabase query
                // parameters are added; the SSPI token goes in the body instead.
                UriBuilder builder = WebUtils.GetUriBuilder(spec.Server);

                builder.Path = ("/lflicmgr/licdb/create");

                // Get the license database object.
                LicenseDatabase licDb = GetDatabaseObject(spec);

                // Username and password go through WebUtils.EasyEncode before being placed in the
                // body, and the Encrypt and TrustServerCertificate settings are forwarded from the
                // spec unchanged.
                var obj = new CreateLicenseDatabaseArgs
                {
                    LicenseDB = licDb,
                    NegoToken = hexToken,
                    EncodedUsername = WebUtils.EasyEncode(dbmsUsername),
                    EncodedPassword = WebUtils.EasyEncode(dbmsPassword),
                    Encrypt = spec.Encrypt,
                    TrustServerCertificate = spec.TrustServerCertificate,
                };

                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, obj, null))
                {
                    // The locally built licDb is replaced with the server's copy, so the new
                    // instance's Flags, LegacyName and other fields reflect what the server
                    // reports.
                    licDb = WebUtils.DeserializeFromStream<LicenseDatabase>(response.GetResponseStream());

                    // The instance has no session token, so the caller must log in before using
                    // any method that builds its URI with the session token.
                    return new Database()
                    {
                        m_Server = spec.Server,
                        m_Database = licDb,
                    };
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>Attach a database as external database or master database.</summary>
        public static Database Attach(DatabaseSpec spec, string[] files)
        {
            // Same flow as Create, but it posts to the attach endpoint and also sends the given
            // file paths, so an existing database is registered rather than created.
            try
            {
                string dbmsUsername = null;
                string dbmsPassword = null;

                if (spec.DBMSCredential != null)
                {
                    dbmsUsername = spec.DBMSCredential.UserName;
                    dbmsPassword = spec.DBMSCredential.Password;
                }

                //Authenticate with the machine which is hosting the LMS.
                string hexToken = SspiHelper.SspiLogin(spec.Server);

                UriBuilder builder = WebUtils.GetUriBuilder(spec.Server);

                builder.Path = "/lflicmgr/licdb/attach";

                // Get the license database object.
                LicenseDatabase licDb = GetDatabaseObject(spec);


                // The files array is forwarded as Paths exactly as given, including null or an
                // empty array.
                var obj = new AttachLicenseDatabaseArgs()
                {
                    LicenseDB = licDb,
                    NegoToken = hexToken,
                    EncodedUsername = WebUtils.EasyEncode(dbmsUsername),
                    EncodedPassword = WebUtils.EasyEncode(dbmsPassword),
                    Paths = files,
                    Encrypt = spec.Encrypt,
                    TrustServerCertificate = spec.TrustServerCertificate,
                };

                using (HttpWebResponse resp = WebUtils.SendRequest("POST", builder.Uri, obj, null))
                {
                    // As in Create, the model returned by the server replaces the request model
                    // before the instance is built.
                    licDb = WebUtils.DeserializeFromStream<LicenseDatabase>(resp.GetResponseStream());

                    return new Database()
                    {
                        m_Server = spec.Server,
                        m_Database = licDb,
                    };
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        #endregion

        #region Login and Logout

        /// <summary>
        /// Returns the service-level token inside the wrapper. GetUriBuilder, GetSessionHeader and
        /// every WithSessionKey call obtain the session from here, so all of them fail with
        /// InvalidSessionException before login.
        /// </summary>
        public LicenseManagerService.SessionToken GetSessionToken()
        {
            if (m_SessionToken == null)
                throw new InvalidSessionException();

            return m_SessionToken.Token;
        }

        /// <summary>
        /// Returns the serialized assertion held beside the service token, which
        /// GetSecurityTokenFromMfaToken fills from the STS response.
        /// </summary>
        public string GetSerializedToken()
        {
            if (m_SessionToken == null)
                throw new InvalidSessionException();

            return m_SessionToken.SerializedToken;
        }

        /// <summary>
        /// Passes this instance and the parameters to SessionTokenFactory.Login2 and returns the
        /// security token data it produces; the login logic itself lives in the factory.
        /// </summary>
        public SessionTokenFactory.SecurityTokenData Login2(SessionTokenParameters parameters)
        {
            return SessionTokenFactory.Login2(this, parameters);
        }

        /// <summary>
        /// Forwards useAuthAPIIssueToken unchanged to the factory overload that still accepts it.
        /// </summary>
        [Obsolete("useAuthAPIIssueToken not supported, will be removed. Use Login2(SessionTokenParameters)")]
        public SessionTokenFactory.SecurityTokenData Login2(SessionTokenParameters parameters, bool useAuthAPIIssueToken)
        {
            return SessionTokenFactory.Login2(this, parameters, useAuthAPIIssueToken);
        }

        /// <summary>
        /// Like Login2, but it returns nothing.
        /// </summary>
        public void Login(SessionTokenParameters parameters)
        {
            SessionTokenFactory.Login(this, parameters);
        }

        [Obsolete("useAuthAPIIssueToken not supported, will be removed. Use Login(SessionTokenParameters)")]
        public void Login(SessionTokenParameters parameters, bool useAuthAPIIssueToken)
        {
            SessionTokenFactory.Login(this, parameters, useAuthAPIIssueToken);
        }

        /// <summary>
        /// Windows login with no explicit credentials; the factory receives only this instance.
        /// </summary>
        public SessionTokenFactory.SecurityTokenData LoginWindows2()
        {
            return SessionTokenFactory.LoginWindows2(this);
        }

        [Obsolete("useAuthAPIIssueToken not supported, will be removed. Use LoginWindows2()")]
        public SessionTokenFactory.SecurityTokenData LoginWindows2(bool useAuthAPIIssueToken)
        {
            return SessionTokenFactory.LoginWindows2(this, useAuthAPIIssueToken);
        }

        /// <summary>
        /// Void counterpart of LoginWindows2().
        /// </summary>
        public void LoginWindows()
        {
            SessionTokenFactory.LoginWindows(this);
        }

        [Obsolete("useAuthAPIIssueToken not supported, will be removed. Use LoginWindows()")]
        public void LoginWindows(bool useAuthAPIIssueToken)
        {
            SessionTokenFactory.LoginWindows(this, useAuthAPIIssueToken);
        }

        /// <summary>
        /// Despite the name, it does not call SessionTokenFactory.LoginWindows2. It packs the
        /// username and password into SessionTokenParameters and goes through the general Login2.
        /// </summary>
        public SessionTokenFactory.SecurityTokenData LoginWindows2(string username, string password)
        {
            return SessionTokenFactory.Login2(this, new SessionTokenParameters { Username = username, Password = password });
        }

        [Obsolete("useAuthAPIIssueToken not supported, will be removed. Use LoginWindows2(string, string)")]
        public SessionTokenFactory.SecurityTokenData LoginWindows2(string username, string password, bool useAuthAPIIssueToken)
        {
            // Builds the same parameters as the non-obsolete overload, then passes the extra flag
            // to the factory.
            var parameters = new SessionTokenParameters { Username = username, Password = password };
            return SessionTokenFactory.Login2(this, parameters, useAuthAPIIssueToken);
        }
        public void LoginWindows(string username, string password)
        {
            // Void counterpart that sends the username and password through the general
            // SessionTokenFactory.Login.
            SessionTokenFactory.Login(this, new SessionTokenParameters { Username = username, Password = password });
        }

        [Obsolete("useAuthAPIIssueToken not supported, will be removed. Use LoginWindows(string, string)")]
        public void LoginWindows(string username, string password, bool useAuthAPIIssueToken)
        {
            // As above, with the obsolete flag forwarded.
            var parameters = new SessionTokenParameters { Username = username, Password = password };
            SessionTokenFactory.Login(this, parameters, useAuthAPIIssueToken);
        }
        /// <summary>
        /// Repository login. The identity provider, repository, username and password go to the
        /// factory unchanged.
        /// </summary>
        public SessionTokenFactory.SecurityTokenData LoginRepository2(string identityProvider, string repository, string username, string password)
        {
            return SessionTokenFactory.LoginRepository2(this, identityProvider, repository, username, password);
        }

        [Obsolete("useAuthAPIIssueToken not supported, will be removed. Use LoginRepository2(string, string, string, string)")]
        public SessionTokenFactory.SecurityTokenData LoginRepository2(string identityProvider, string repository, string username, string password, bool useAuthAPIIssueToken)
        {
            return SessionTokenFactory.LoginRepository2(this, identityProvider, repository, username, password, useAuthAPIIssueToken);
        }

        /// <summary>
        /// Void counterpart of LoginRepository2.
        /// </summary>
        public void LoginRepository(string identityProvider, string repository, string username, string password)
        {
            SessionTokenFactory.LoginRepository(this, identityProvider, repository, username, password);
        }

        [Obsolete("useAuthAPIIssueToken not supported, will be removed. Use LoginRepository(string, string, string, string)")]
        public void LoginRepository(string identityProvider, string repository, string username, string password, bool useAuthAPIIssueToken)
        {
            SessionTokenFactory.LoginRepository(this, identityProvider, repository, username, password, useAuthAPIIssueToken);
        }

        /// <summary>
        /// Organization-based login. mfaCode defaults to null, so callers without a second factor
        /// can omit it.
        /// </summary>
        public SessionTokenFactory.SecurityTokenData LoginObnevio2(string organization, string username, string password, string mfaCode = null)
        {
            return SessionTokenFactory.LoginObnevio2(this, organization, username, password, mfaCode);
        }

        /// <summary>
        /// In this obsolete overload the flag comes before mfaCode, because optional parameters
        /// must come last.
        /// </summary>
        [Obsolete("useAuthAPIIssueToken not supported, will be removed. Use LoginObnevio2(string, string, string, string)")]
        public SessionTokenFactory.SecurityTokenData LoginObnevio2(string organization, string username, string password, bool useAuthAPIIssueToken, string mfaCode = null)
        {
            return SessionTokenFactory.LoginObnevio2(this, organization, username, password, useAuthAPIIssueToken, mfaCode);
        }

        /// <summary>
        /// Void counterpart of LoginObnevio2.
        /// </summary>
        public void LoginObnevio(string organization, string username, string password, string mfaCode = null)
        {
            SessionTokenFactory.LoginObnevio(this, organization, username, password, mfaCode);
        }

        [Obsolete("useAuthAPIIssueToken not supported, will be removed. Use LoginObnevio(string, string, string, string)")]
        public void LoginObnevio(string organization, string username, string password, bool useAuthAPIIssueToken, string mfaCode = null)
        {
            SessionTokenFactory.LoginObnevio(this, organization, username, password, useAuthAPIIssueToken, mfaCode);
        }

        /// <summary>
        /// LDAP login against the named identity provider.
        /// </summary>
        public SessionTokenFactory.SecurityTokenData LoginLDAP2(string identityProvider, string username, string password)
        {
            return SessionTokenFactory.LoginLDAP2(this, identityProvider, username, password);
        }

        [Obsolete("useAuthAPIIssueToken not supported, will be removed. Use LoginLDAP2(string, string, string)")]
        public SessionTokenFactory.SecurityTokenData LoginLDAP2(string identityProvider, string username, string password, bool useAuthAPIIssueToken)
        {
            return SessionTokenFactory.LoginLDAP2(this, identityProvider, username, password, useAuthAPIIssueToken);
        }

        /// <summary>
        /// Void counterpart of LoginLDAP2.
        /// </summary>
        public void LoginLDAP(string identityProvider, string username, string password)
        {
            SessionTokenFactory.LoginLDAP(this, identityProvider, username, password);
        }

        [Obsolete("useAuthAPIIssueToken not supported, will be removed. Use LoginLDAP(string, string, string)")]
        public void LoginLDAP(string identityProvider, string username, string password, bool useAuthAPIIssueToken)
        {
            SessionTokenFactory.LoginLDAP(this, identityProvider, username, password, useAuthAPIIssueToken);
        }

        /// <summary>
        /// Logs in with a SAML assertion string; it has no security-token-returning or obsolete
        /// variant.
        /// </summary>
        public void LoginSamlAssertion(string assertion)
        {
            SessionTokenFactory.LoginSamlAssertion(this, assertion);
        }
        #endregion

        /// <summary>
        /// PUTs with no body; the connection string travels as the connectionstring query parameter
        /// alongside the session token and realm.
        /// </summary>
        public void SetConnectionString(string connectionString)
        {
            try
            {
                // GetUriBuilder merges this collection into the query last, so this key is
                // URL-encoded together with the others.
                var args = new NameValueCollection
                {
                    {"connectionstring", connectionString}
                };

                UriBuilder builder = GetUriBuilder("/lflicmgr/licdb/setconnectionstring", args);

                WebUtils.SendRequest("PUT", builder.Uri, null, null).Close();
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
            
        }

        /// <summary>
        /// Passing false for includeSessionToken means this works before login. The realm is still
        /// added because m_Database is set on instances from Create and Attach.
        /// </summary>
        public List<FederationLoginOption> GetAllFederationLoginOptions()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/identityprovider/listallfederationloginoptions", false);

                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<List<FederationLoginOption>>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Asks the server for the redirect URL for the named provider. Both inputs travel as query
        /// parameters, and no session is needed.
        /// </summary>
        public string GetFederatedLoginRedirectUrl(string identityProviderName, string targetUrl)
        {
            try
            {
                var args = new NameValueCollection
                {
                    {"providername", identityProviderName },
                    {"targeturl", targetUrl}
                };

                UriBuilder builder = GetUriBuilder("/lflicmgr/identityprovider/lookupfederationloginredirecturl", args, false);

                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// No session needed; returns the landing URL as a deserialized string.
        /// </summary>
        public string GetSamlLoginDefaultLandingUrl()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/identityprovider/lookupdefaultlandingurl", false);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Looks the provider up by name. The three values are query parameters, and note that the
        /// key "relayState" is mixed case while the others are lower case.
        /// </summary>
        public SamlRequestParameters GetSamlRequestParameters(string identityProviderName, string stsAlias, string relayState)
        {
            try
            {
                var args = new NameValueCollection
                {
                    {"providername", identityProviderName },
                    {"stsalias", stsAlias},
                    {"relayState", relayState}
                };

                UriBuilder builder = GetUriBuilder("/lflicmgr/identityprovider/getsamlrequestparams", args, false);

                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<SamlRequestParameters>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Same as GetSamlRequestParameters, but the provider is chosen by its entity ID instead of
        /// its name.
        /// </summary>
        public SamlRequestParameters GetSamlRequestParametersByEntityID(string entityID, string stsAlias, string relayState)
        {
            try
            {
                var args = new NameValueCollection
                {
                    {"entityid", entityID},
                    {"stsalias", stsAlias},
                    {"relayState", relayState}
                };

                UriBuilder builder = GetUriBuilder("/lflicmgr/identityprovider/getsamlrequestparamsbyentity", args, false);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<SamlRequestParameters>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Unlike the other SAML helpers, this one builds its URI with the session token, so it
        /// throws InvalidSessionException before login. providerId is formatted with the invariant
        /// culture.
        /// </summary>
        public SamlRequestParameters GetSingleLogoutRequest(int providerId, string nameId, string sessionIndex, string relayState)
        {
            try
            {
                var args = new NameValueCollection
                {
                    {"providerId", providerId.ToString(CultureInfo.InvariantCulture)},
                    {"nameId", nameId},
                    {"sessionIndex", sessionIndex},
                    {"relayState", relayState},
                };

                UriBuilder builder = GetUriBuilder("/lflicmgr/identityprovider/getsinglelogoutrequest", args);

                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<SamlRequestParameters>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        #region CLUSTER

        /// <summary>
        /// Sends the host's FQDN as the POST body.
        /// </summary>
        public void AddHostToCluster(string fqdn)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/cluster/addHost");
                WebUtils.SendRequest("POST", builder.Uri, fqdn, null).Close();
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Here the FQDN goes in the query string, because the request is a DELETE with no body.
        /// </summary>
        public void RemoveHostFromCluster(string fqdn)
        {
            try
            {
                NameValueCollection args = new NameValueCollection
                {
                    {"fqdn", fqdn}
                };
                UriBuilder builder = GetUriBuilder("/lflicmgr/cluster/removeHost", args);
                WebUtils.SendRequest("DELETE", builder.Uri, null, null).Close();
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Returns the host names exactly as the server lists them.
        /// </summary>
        public List<string> GetAllClusterHosts()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/cluster/listAllHosts");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<List<string>>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

		/// <summary>
		/// Session-free; returns namespace names as plain strings.
		/// </summary>
		public List<string> GetAllPublishedNamespaces()
		{
			try
			{
				UriBuilder builder = GetUriBuilder("/lflicmgr/licdb/listallpublishednamespaces", false);
				using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
				{
					return WebUtils.DeserializeFromStream<List<string>>(response.GetResponseStream());
				}
			}
			catch (Exception e)
			{
				throw Utils.ConvertLMException(e);
			}
		}
        #endregion

        #region GetSettings & SetSettings

        /// <summary>
        /// A null or empty list leaves tmp null, so both produce the same request with a null body.
        /// Otherwise the names are sent as an array, and the reply maps setting names to values.
        /// </summary>
        public Dictionary<string, string> GetSettings(List<string> settings)
        {
            try
            {
                string[] tmp = null;

                if (settings != null && settings.Count > 0)
                {
                    tmp = settings.ToArray();
                }

                UriBuilder builder = GetUriBuilder("/lflicmgr/licdb/lookupsettings");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, tmp, null))
                {
                    return WebUtils.DeserializeFromStream<Dictionary<string, string>>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// PUTs the whole dictionary as the body and returns the server's int status.
        /// </summary>
        public int SetSettings(Dictionary<string, string> settings)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/licdb/setsettings");
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", builder.Uri, settings, null))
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
        /// Returns the map from license Guid to alias.
        /// </summary>
        public Dictionary<Guid, string> GetLicenseAliases()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/license/lookupaliases");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<Dictionary<Guid, string>>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Sends the whole alias map as a PUT body and returns the int status; its counterpart for
        /// reading is GetLicenseAliases.
        /// </summary>
        public int SetLicenseAliases(Dictionary<Guid, string> aliases)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/license/setaliases");
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", builder.Uri, aliases, null))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region DETACH

        /// <summary>
        /// Like Create and Attach, it authenticates with SSPI and uses the static URI builder, so
        /// the body carries the model, flags and optional session token. The result comes from the
        /// HTTP status, not from the body. m_Database is left in place after the call.
        /// </summary>
        public int Detach(int flags)
        {
            try
            {
                //Authenticate with the machine which is hosting the LMS.
                string hexToken = SspiHelper.SspiLogin(this.Server);

                UriBuilder builder = WebUtils.GetUriBuilder(this.Server);

                builder.Path = "/lflicmgr/licdb/detach";

                // The null-conditional lets a detach run without a login; the token field is then
                // null and the SSPI token is the only credential.
                var obj = new DetachLicenseDatabaseArgs
                {
                    SessionToken = m_SessionToken?.Token,
                    LicenseDB = m_Database,
                    NegoToken = hexToken,
                    Flags = flags
                };

                using (HttpWebResponse response = WebUtils.SendRequest("DELETE", builder.Uri, obj, null))
                {
                    // Any status that WebUtils.IsSuccessStatusCode accepts maps to Success, and
                    // every other status maps to Failure.
                    if (WebUtils.IsSuccessStatusCode(response.StatusCode))
                    {
                        return (int) LicenseManagerServiceResult.Success;
                    }

                    return (int) LicenseManagerServiceResult.Failure;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region Activate

        /// <summary>
        /// Uploads the license bytes and returns the server's int status.
        /// </summary>
        public int ImportMasterLicense(byte[] licenseData)
        {
            try
            {   
                UriBuilder builder = GetUriBuilder("/lflicmgr/license/importmasterlicense");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, licenseData, null))
                {
                    int res = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());

                    //Invalidate database cached license object since we changed it successfully.
                    if (res == (int)LicenseManagerServiceResult.Success)
                    {
                        // Clears only the invalid bit and keeps the others. For example, Flags
                        // holding kLicenseInvalid and kLockedDown ends up holding only
                        // kLockedDown, so IsLicenseValid turns true while IsLockedDown stays true.
                        m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
                    }
                    return res;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Sends the data and flags together in ImportMasterLicenseArgs. The reply is a list of
        /// usage errors, and an empty list counts as success.
        /// </summary>
        public List<LicenseUsageErrorInfo> ImportMasterLicense2(byte[] licenseData, int flags)
        {
            try
            {
                var args = new ImportMasterLicenseArgs {LicenseData = licenseData, Flags = flags};

                UriBuilder builder = GetUriBuilder("/lflicmgr/license/importmasterlicense2");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, args, null))
                {
                    var result = WebUtils.DeserializeFromStream<List<LicenseManagerService.LicenseUsageErrorInfo>>(response.GetResponseStream());

                    var returnResult = new List<LicenseUsageErrorInfo>();

                    // Each service-level error is wrapped in the LMO LicenseUsageErrorInfo type,
                    // so callers never see the generated service types.
                    foreach (var error in result)
                    {
                        returnResult.Add(new LicenseUsageErrorInfo(error));
                    }

                    //Invalidate database cached license object since we changed it successfully.
                    if (returnResult.Count == 0)
                    {
                        m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
                    }

                    return returnResult;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Returns both the new master license, wrapped with a reference to this instance, and the
        /// usage errors. The cached flag is cleared only when the error list is empty.
        /// </summary>
        public LicenseUpdateResult ImportMasterLicense3(byte[] licenseData, int flags)
        {
            try
            {
                var args = new ImportMasterLicenseArgs { LicenseData = licenseData, Flags = flags };

                UriBuilder builder = GetUriBuilder("/lflicmgr/license/importmasterlicense3");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, args, null))
                {
                    var result = WebUtils.DeserializeFromStream<LicenseManagerService.LicenseUpdateResult>(response.GetResponseStream());

                    var returnResult = new LicenseUpdateResult();
                    // result.NewMasterLicense is passed to the MasterLicense constructor as is;
                    // the reply is expected to carry it.
                    returnResult.NewMasterLicense = new MasterLicense(result.NewMasterLicense, this);

                    returnResult.LicenseUsageErrorList = new List<LicenseUsageErrorInfo>();
                    foreach (var error in result.LicenseUsageErrorList)
                    {
                        returnResult.LicenseUsageErrorList.Add(new LicenseUsageErrorInfo(error));
                    }

                    //Invalidate database cached license object since we changed it successfully.
                    if (returnResult.LicenseUsageErrorList.Count == 0)
                    {
                        m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
                    }

                    return returnResult;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// POSTs with no body. Success is judged as in ImportMasterLicense2: no usage errors means
        /// the cached invalid bit is cleared.
        /// </summary>
        public List<LicenseUsageErrorInfo> RetryPendingRenewal()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/license/retrypendingmasterlicense");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, null, null))
                {
                    var result = WebUtils.DeserializeFromStream<List<LicenseManagerService.LicenseUsageErrorInfo>>(response.GetResponseStream());

                    var returnResult = new List<LicenseUsageErrorInfo>();

                    foreach (var error in result)
                    {
                        returnResult.Add(new LicenseUsageErrorInfo(error));
                    }

                    //Invalidate database cached license object since we changed it successfully.
                    if (returnResult.Count == 0)
                    {
                        m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
                    }
                    return returnResult;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// After deserializing, the master license inside the renewal info is set to null before
        /// wrapping, so the returned object carries no license. A null reply gives null.
        /// </summary>
        public MasterLicenseRenewalInfo DeclinePendingRenewal()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/license/declinependingmasterlicense");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, null, null))
                {
                    var result = WebUtils.DeserializeFromStream<LicenseManagerService.MasterLicenseRenewalInfo>(response.GetResponseStream());
                    if (result != null)
                        result.MasterLicense = null;
                    return result != null ? new MasterLicenseRenewalInfo(result, this) : null;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Sends the license data with the feature map, the affected application-limit uuids, the
        /// target limit and the two force flags. No reply is read, and the invalid bit is cleared
        /// as soon as the request returns without throwing.
        /// </summary>
        public void ImportMasterLicenseWithMigrationMap(byte[] licenseData, Dictionary<Guid, List<string>> featureMap, List<Guid> affectAppLimitUuids, Guid targetAppLimit, bool forceApp, bool forceOrg)
        {
            try
            {
                var args = new ImportMasterLicenseWithMapArgs { LicenseData = licenseData, FeatureMap = featureMap, AffectAppLimitUuids = affectAppLimitUuids, TargetAppLimit = targetAppLimit, ForceApp = forceApp, ForceOrg = forceOrg };

                UriBuilder builder = GetUriBuilder("/lflicmgr/license/importmasterlicensewithmap");
                WebUtils.SendRequest("POST", builder.Uri, args, null).Close();
                m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Same shape as ImportMasterLicenseWithMigrationMap, but it starts from an activation key
        /// and feature mask instead of license bytes.
        /// </summary>
        public void UseActivationKeyWithMigration(string activationKey, int licenseFeatureMask, Dictionary<Guid, List<string>> featureMap, List<Guid> affectAppLimitUuids, Guid targetAppLimit, bool forceApp, bool forceOrg)
        {
            try
            {
                var args = new UseActicationKeyWithMapArgs { ActivationKey = activationKey, FeatureMask = licenseFeatureMask, FeatureMap = featureMap, AffectAppLimitUuids = affectAppLimitUuids, TargetAppLimit = targetAppLimit, ForceApp = forceApp, ForceOrg = forceOrg };

                UriBuilder builder = GetUriBuilder("/lflicmgr/license/useactivationkeywithmap");
                WebUtils.SendRequest("POST", builder.Uri, args, null).Close();
                m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// The key string is the POST body. The reply is an int, and the cached invalid bit is
        /// cleared only on Success.
        /// </summary>
        public int Activate(string key)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/license/activatemasterlicense");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, key, null))
                {
                    int res = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());

                    //Invalidate database cached license object since we changed it successfully.
                    if (res == (int)LicenseManagerServiceResult.Success)
                    {
                        m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
                    }
                    return res;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        
        /// <summary>
        /// Key and flags go in ActivateMasterLicenseArgs. The error-list reply follows the
        /// ImportMasterLicense2 rules.
        /// </summary>
        public List<LicenseUsageErrorInfo> Activate2(string key, int flags)
        {
            try
            {
                ActivateMasterLicenseArgs args = new ActivateMasterLicenseArgs { Key = key, Flags = flags };

                UriBuilder builder = GetUriBuilder("/lflicmgr/license/activatemasterlicense2");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, args, null))
                {
                    var result = WebUtils.DeserializeFromStream<List<LicenseManagerService.LicenseUsageErrorInfo>>(response.GetResponseStream());

                    var returnResult = new List<LicenseUsageErrorInfo>();

                    foreach (var error in result)
                    {
                        returnResult.Add(new LicenseUsageErrorInfo(error));
                    }

                    //Invalidate database cached license object since we changed it successfully.
                    if (returnResult.Count == 0)
                    {
                        m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
                    }
                    return returnResult;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Adds the feature mask to the activation. The reply is handled like ImportMasterLicense3:
        /// a wrapped new master license plus errors, with the bit cleared only when there are no
        /// errors.
        /// </summary>
        public LicenseUpdateResult ActivateWithFeatureMask(string key, int licenseFeatureMask, int flags)
        {
            try
            {
                var args = new ActivateMasterLicenseWithFeatureMaskArgs {Key = key, Flags = flags, FeatureMask = licenseFeatureMask};

                UriBuilder builder = GetUriBuilder("/lflicmgr/license/activatemasterlicensewithmask");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, args, null))
                {
                    var result = WebUtils.DeserializeFromStream<LicenseManagerService.LicenseUpdateResult>(response.GetResponseStream());

                    var returnResult = new LicenseUpdateResult();
                    returnResult.NewMasterLicense = new MasterLicense(result.NewMasterLicense, this);

                    returnResult.LicenseUsageErrorList = new List<LicenseUsageErrorInfo>();
                    foreach (var error in result.LicenseUsageErrorList)
                    {
                        returnResult.LicenseUsageErrorList.Add(new LicenseUsageErrorInfo(error));
                    }

                    //Invalidate database cached license object since we changed it successfully.
                    if (returnResult.LicenseUsageErrorList.Count == 0)
                    {
                        m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
                    }


                    return returnResult;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region Reactivate

        /// <summary>
        /// Re-activates the existing master license with no body; only an int Success clears the
        /// cached invalid bit.
        /// </summary>
        public int Reactivate()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/license/reactivatemasterlicense");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, null, null))
                {
                    int res = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());

                    if (res == (int)LicenseManagerServiceResult.Success)
                    {
                        m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
                    }
                    return res;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        
        /// <summary>
        /// The flags int itself is the POST body, rather than an args object.
        /// </summary>
        public List<LicenseUsageErrorInfo> Reactivate2(int flags)
        {
            try
            {                
                UriBuilder builder = GetUriBuilder("/lflicmgr/license/reactivatemasterlicense2");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, flags, null))
                {
                    var result = WebUtils.DeserializeFromStream<List<LicenseManagerService.LicenseUsageErrorInfo>>(response.GetResponseStream());

                    var returnResult = new List<LicenseUsageErrorInfo>();

                    foreach (var error in result)
                    {
                        returnResult.Add(new LicenseUsageErrorInfo(error));
                    }

                    //Invalidate database cached license object since we changed it successfully.
                    if (returnResult.Count == 0)
                    {
                        m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
                    }

                    return returnResult;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Flags and feature mask travel in ReactivateMasterLicenseArgs; the LicenseUpdateResult is
        /// handled as in ActivateWithFeatureMask.
        /// </summary>
        public LicenseUpdateResult ReactivateWithFeatureMask(int licenseFeatureMask, int flags)
        {
            try
            {
                var args = new ReactivateMasterLicenseArgs { Flags = flags, FeatureMask = licenseFeatureMask };

                UriBuilder builder = GetUriBuilder("/lflicmgr/license/reactivatemasterlicensewithmask");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, args, null))
                {
                    var result =
                        WebUtils.DeserializeFromStream<LicenseManagerService.LicenseUpdateResult>(
                            response.GetResponseStream());

                    var returnResult = new LicenseUpdateResult();
                    returnResult.NewMasterLicense = new MasterLicense(result.NewMasterLicense, this);

                    returnResult.LicenseUsageErrorList = new List<LicenseUsageErrorInfo>();
                    foreach (var error in result.LicenseUsageErrorList)
                    {
                        returnResult.LicenseUsageErrorList.Add(new LicenseUsageErrorInfo(error));
                    }


                    //Invalidate database cached license object since we changed it successfully.
                    if (returnResult.LicenseUsageErrorList.Count == 0)
                    {
                        m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
                    }

                    return returnResult;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Reactivation counterpart of ImportMasterLicenseWithMigrationMap. The cached invalid bit
        /// is cleared once the POST returns without throwing.
        /// </summary>
        public void ReactivateWithMigration(int licenseFeatureMask, Dictionary<Guid, List<string>> featureMap, List<Guid> affectAppLimitUuids, Guid targetAppLimit, bool forceApp, bool forceOrg)
        {
            try
            {
                var args = new ReactivateMasterWithMapArgs { FeatureMap = featureMap, FeatureMask = licenseFeatureMask, AffectAppLimitUuids = affectAppLimitUuids, TargetAppLimit = targetAppLimit, ForceApp = forceApp, ForceOrg = forceOrg };

                UriBuilder builder = GetUriBuilder("/lflicmgr/license/reactivatemasterlicensewithmap");
                WebUtils.SendRequest("POST", builder.Uri, args, null).Close();
                m_Database.Flags &= ~(int)LicenseDatabaseFlags.kLicenseInvalid;
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region Deactivate

        /// <summary>
        /// This is the only method shown that sets the invalid bit. After a Success, IsLicenseValid
        /// reports false until a later import, activation or reactivation clears it.
        /// </summary>
        public int Deactivate()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/license/deactivatemasterlicense");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, null, null))
                {
                    int res = WebUtils.DeserializeFromStream<int>(response.GetResponseStream());

                    //Invalidate database cached license object since we changed it successfully.
                    if (res == (int)LicenseManagerServiceResult.Success)
                    {
                        m_Database.Flags |= (int)LicenseDatabaseFlags.kLicenseInvalid;
                    }
                    return res;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion
        
        /// <summary>
        /// POSTs the current session's raw token string as the body, reading m_SessionToken
        /// directly, so it is meant to be called after login.
        /// </summary>
        public string GetSecurityTokenString()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/licensemanager/getsecuritytokenstring");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, m_SessionToken.Token.Token, null))
                {
                    return WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        /// <summary>
        /// Fetches the license from the server on every call, with no caching here. A null reply
        /// gives null; otherwise the license is wrapped with a reference to this instance.
        /// </summary>
        public MasterLicense GetMasterLicense()
        {
            try
            {   
                UriBuilder builder = GetUriBuilder("/lflicmgr/license/getmasterlicense");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.MasterLicense license = WebUtils.DeserializeFromStream<LicenseManagerService.MasterLicense>(response.GetResponseStream());

                    if (license == null)
                    {
                        return null;
                    }
                    return new MasterLicense(license, this);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        /// <summary>
        /// Returns the license file as raw bytes, as opposed to the parsed form that
        /// GetMasterLicense returns.
        /// </summary>
        public byte[] GetMasterLicenseFile()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/license/getmasterlicensefile");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<byte[]>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Passes null through and otherwise wraps the service info with this instance; unlike
        /// DeclinePendingRenewal, the master license inside is kept.
        /// </summary>
        public MasterLicenseRenewalInfo GetMasterLicenseRenewalInfo()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/license/lookupmasterlicenserenewalinfo");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.MasterLicenseRenewalInfo info = WebUtils.DeserializeFromStream<LicenseManagerService.MasterLicenseRenewalInfo>(response.GetResponseStream());
                    return info != null ? new MasterLicenseRenewalInfo(info, this) : null;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }


		/// <summary>
		/// Fetches the whole master license on every call, then looks up the uuid in its
		/// ApplicationLimits. It returns null when there is no license or the uuid is absent.
		/// </summary>
		public ApplicationLimit GetApplicationLimitByUuid(Guid uuid)
		{
	        try
			{
		        MasterLicense license = GetMasterLicense();

		        if (license != null && license.ApplicationLimits.ContainsKey(uuid))
			        return license.ApplicationLimits[uuid];

		        return null;
		    }
	        catch (Exception e)
	        {
		        throw Utils.ConvertLMException(e);
	        }

		}

		/// <summary>
		/// Builds the URI for the legacy /lflicmgr endpoints. The result carries the server base
		/// from WebUtils, the given path, and a query with the session token (unless turned off),
		/// the realm and any extra parameters.
		/// </summary>
		public UriBuilder GetUriBuilder(string path, NameValueCollection extraParams = null, bool includeSessionToken = true)
		{
            UriBuilder builder = WebUtils.GetUriBuilder(this.Server);
            builder.Path = path;

			// Parsing the query already on the base builder keeps any parameters WebUtils placed
			// there. The collection's ToString later URL-encodes all values again.
			NameValueCollection existingParams = HttpUtility.ParseQueryString(builder.Query);

            if (includeSessionToken)
            {
                // GetSessionToken throws InvalidSessionException when no session exists, so the
                // failure happens before any request is sent.
                existingParams["sessiontoken"] = GetSessionToken().Token;
            }

            if (m_Database != null)
            {
                // The realm name, not the database Name, identifies the database to the server.
                existingParams["licensedatabase"] = this.RealmName;
            }

            if (extraParams != null)
            {
                // Extra parameters are applied last, and the indexer replaces existing values, so
                // an extra key with the same name as an earlier one wins.
                foreach (string key in extraParams.AllKeys)
                {
                    existingParams[key] = extraParams[key];
                }
            }

            // For path "/lflicmgr/container/lookupByID" with id 5, the query becomes
            // sessiontoken=<token>&licensedatabase=<realm>&id=5, with each value URL-encoded.
            builder.Query = existingParams.ToString();

			return builder;
		}

        /// <summary>
        /// Shorthand for calls with no extra parameters that still need to choose whether the
        /// session token is included.
        /// </summary>
        public UriBuilder GetUriBuilder(string path, bool includeSessionToken)
        {
            return GetUriBuilder(path, null, includeSessionToken);
        }

		#region CONTAINER REQUESTS

		/// <summary>
		/// Equivalent to GetContainer(kRootContainerID).
		/// </summary>
		public Container GetRootContainer()
		{
			return GetContainer(kRootContainerID);
		}

		/// <summary>
		/// The id is sent as the id query parameter, and the service container is wrapped together
		/// with this instance.
		/// </summary>
		public Container GetContainer(int id)
		{    
            try
            {
                var args = new NameValueCollection { { "id", id.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/container/lookupByID", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.Container container = WebUtils.DeserializeFromStream<LicenseManagerService.Container>(response.GetResponseStream());
                    return new Container(this, container);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
		}

		/// <summary>
		/// Lists the direct children of parentID by wrapping each service container in turn.
		/// </summary>
		public List<Container> GetContainersByParent(int parentID)
		{
			try
			{
				List<Container> ret = new List<Container>();

                var args = new NameValueCollection { { "parentID", parentID.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/container/listAllByParentID", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.Container> containerList = WebUtils.DeserializeFromStream<List<LicenseManagerService.Container>>(response.GetResponseStream());
                    foreach (var container in containerList)
                    {
                        ret.Add(new Container(this, container));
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
		/// Returns every container the server lists, each wrapped with this instance.
		/// </summary>
		public List<Container> GetAllContainers()
		{
			try
			{
				List<Container> ret = new List<Container>();

                UriBuilder builder = GetUriBuilder("/lflicmgr/container/listAll");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.Container> containerList = WebUtils.DeserializeFromStream<List<LicenseManagerService.Container>>(response.GetResponseStream());
                    foreach (var container in containerList)
                    {
                        ret.Add(new Container(this, container));
                    }
                    return ret;
                }
            }
			catch (Exception e)
			{
			    throw Utils.ConvertLMException(e);
			}
		}
        #endregion

		#region HOST REQUESTS

		/// <summary>
		/// Looks a host up by numeric id.
		/// </summary>
		public Host GetHost(int id)
		{	
			try
			{
                NameValueCollection args = new NameValueCollection { { "id", id.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/host/lookupByID", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.Host host = WebUtils.DeserializeFromStream<LicenseManagerService.Host>(response.GetResponseStream());
                    return new Host(this, host);
                }
            }
			catch (Exception e)
			{
				throw Utils.ConvertLMException(e);
			}
		}

		/// <summary>
		/// Lists the hosts of one container, identified by containerID.
		/// </summary>
		public List<Host> GetHostsByContainer(int containerID)
		{
			try
			{
                var args = new NameValueCollection { { "containerID", containerID.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/host/listAllByContainer", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var hostList = WebUtils.DeserializeFromStream<List<LicenseManagerService.Host>>(response.GetResponseStream());
                    List<Host> ret = new List<Host>();
                    foreach (var host in hostList)
                    {
                        ret.Add(new Host(this, host));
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
		/// Lists every host; endpoint path casing varies between calls (listall here, listAll
		/// elsewhere) and is sent as written.
		/// </summary>
		public List<Host> GetAllHosts()
		{
			try
			{ 
                UriBuilder builder = GetUriBuilder("/lflicmgr/host/listall");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var hostList = WebUtils.DeserializeFromStream<List<LicenseManagerService.Host>>(response.GetResponseStream());
                    var ret = new List<Host>();
                    foreach (var host in hostList)
                    {
                        ret.Add(new Host(this, host));
                    }
                    return ret;
                }
            }
			catch (Exception e)
			{
				throw Utils.ConvertLMException(e);
			}
		}

        #endregion

        #region APPLICATION REQUESTS

		/// <summary>
		/// Lists every registered application, each wrapped with this instance.
		/// </summary>
		public List<Application> GetAllRegisteredApplications()
		{
			try
			{
				List<Application> ret = new List<Application>();

                UriBuilder builder = GetUriBuilder("/lflicmgr/application/listAll");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var appList = WebUtils.DeserializeFromStream<List<LicenseManagerService.Application>>(response.GetResponseStream());

                    foreach (var app in appList)
                    {
                        ret.Add(new Application(this, app));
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
		/// Only host.ID is used; it becomes the hostID query parameter, so host must be non-null.
		/// </summary>
		public List<Application> GetRegisteredApplicationsByHost(Host host)
		{
			try
			{
				List<Application> ret = new List<Application>();

                var args = new NameValueCollection { { "hostID", host.ID.ToString() } };
                UriBuilder builder = GetUriBuilder("/lflicmgr/application/listByHostID", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var appList = WebUtils.DeserializeFromStream<List<LicenseManagerService.Application>>(response.GetResponseStream());

                    foreach (var app in appList)
                    {
                        ret.Add(new Application(this, app));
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
		/// Only the limit's Uuid is sent, as the licenseUuid parameter, to the listByLicenseBlock
		/// endpoint.
		/// </summary>
		public List<Application> GetRegisteredApplicationsByLimit(ApplicationLimit limit)
		{
			try
			{
				List<Application> ret = new List<Application>();
                var args = new NameValueCollection { { "licenseUuid", limit.Uuid.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/application/listByLicenseBlock", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var appList = WebUtils.DeserializeFromStream<List<LicenseManagerService.Application>>(response.GetResponseStream());

                    foreach (var app in appList)
                    {
                        ret.Add(new Application(this, app));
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
		/// The uuid is sent in its default string form.
		/// </summary>
		public Application GetRegisteredApplication(Guid uuid)
		{
			try
			{
                var args = new NameValueCollection { { "uuid", uuid.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/application/lookupByUuid", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.Application application = WebUtils.DeserializeFromStream<LicenseManagerService.Application>(response.GetResponseStream());
                    return new Application(this, application);
                }
            }
			catch (Exception e)
			{
				throw Utils.ConvertLMException(e);
			}
		}

        #endregion

        #region USER REQUESTS

        /// <summary>
        /// The id is checked before any network call. The method then tries the realm REST API
        /// through CallAsync and, only when that throws ServerTooLowException, falls back to the
        /// legacy endpoint.
        /// </summary>
        public User GetUser(int id)
        {
            if (id <= 0)
                throw new ArgumentOutOfRangeException(nameof(id));

            try
            {
                // CallAsync unwraps the AggregateException from Task.Result, which is what lets
                // the catch below match ServerTooLowException. Other exceptions from this path
                // reach the caller as GetUserAsync threw them.
                return CallAsync(() => GetUserAsync(id));
            }
            catch (ServerTooLowException)
            {
                return GetUser_Http(id);
            }
        }

        /// <summary>
        /// Legacy lookup through the trustee endpoint. User.Create builds the LMO object from the
        /// service user and this instance.
        /// </summary>
        private User GetUser_Http(int id)
        {
            try
            {
                var args = new NameValueCollection { { "id", id.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/lookupByID", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var user = WebUtils.DeserializeFromStream<LicenseManagerService.User>(response.GetResponseStream());
                    return User.Create(this, user);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// An empty or null SID is rejected before any request, then the same REST-first,
        /// legacy-fallback sequence as GetUser(int) runs.
        /// </summary>
        public User GetUser(string sid)
        {
            if (string.IsNullOrEmpty(sid))
                throw new ArgumentNullException(nameof(sid));

            try
            {
                return CallAsync(() => GetUserAsync(sid));
            }
            catch (ServerTooLowException)
            {
                return GetUser_Http(sid);
            }
        }

        /// <summary>
        /// Legacy SID lookup; the SID is URL-encoded as a query value by GetUriBuilder.
        /// </summary>
        private User GetUser_Http(string sid)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "sid", sid } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/lookupBySID", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.User user = WebUtils.DeserializeFromStream<LicenseManagerService.User>(response.GetResponseStream());
                    return User.Create(this, user);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Uses the legacy endpoint directly, with no REST attempt: name and organization go as
        /// query parameters.
        /// </summary>
        public User GetUser(string name, string organizationName)
        {
            try
            {
                var args = new NameValueCollection { { "name", name }, { "organization", organizationName } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/lookupByNameAndOrg", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.User user = WebUtils.DeserializeFromStream<LicenseManagerService.User>(response.GetResponseStream());
                    return User.Create(this, user);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// type 0 selects users from the trustee listing endpoint, while GetGroupsByContainer sends
        /// type 1 to a similar endpoint for groups.
        /// </summary>
        public List<User> GetUsersByContainer(int containerID)
        { 
            try
            {
                int type = 0;
                NameValueCollection args = new NameValueCollection { { "type", type.ToString() }, { "containerid", containerID.ToString() } };
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/listAllByContainer", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.User> users = WebUtils.DeserializeFromStream<List<LicenseManagerService.User>>(response.GetResponseStream());
                    List<User> ret = new List<User>();
                    foreach (var user in users)
                    {
                        ret.Add(User.Create(this, user));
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
        /// Same type 0 convention as GetUsersByContainer, without a container filter.
        /// </summary>
        public List<User> GetAllUsers()
        { 
            try
            {
                int type = 0;
                NameValueCollection args = new NameValueCollection { { "type", type.ToString() } };
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/listall", args);

                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.User> users = WebUtils.DeserializeFromStream<List<LicenseManagerService.User>>(response.GetResponseStream());
                    List<User> ret = new List<User>();
                    foreach (var user in users)
                    {
                        ret.Add(User.Create(this, user));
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
        /// Fills in defaults by mutating the caller's parameters object. A zero NegativeFlag gains
        /// the kSystemUser bit, and a zero Quirks becomes kDefaultQuirks; the caller sees these
        /// values after the call.
        /// </summary>
        public List<User> GetAllUsersListing(UserListingParameters userListingParams)
        {
            try
            {
                if (userListingParams.NegativeFlag == 0)
                {
                    userListingParams.NegativeFlag |= (int)TrusteeListingFlags.kSystemUser;
                }

                if (userListingParams.Quirks == 0)
                {
                    userListingParams.Quirks = (int)UserListingQuirks.kDefaultQuirks;
                }

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/listalluserslisting");
                // The wrapped Object inside the parameters is what gets serialized as the POST
                // body, so the defaults set above take effect.
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, userListingParams.Object, null))
                {
                    List<LicenseManagerService.User> users = WebUtils.DeserializeFromStream<List<LicenseManagerService.User>>(response.GetResponseStream());
                    List<User> ret = new List<User>();
                    foreach (var user in users)
                    {
                        ret.Add(User.Create(this, user));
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
        /// Both flag values go as query parameters exactly as passed, with no default applied.
        /// </summary>
        public List<User> GetAllUsersEx(int posFlag, int negFlag)
        {
            try
            {
                var args = new NameValueCollection { { "posflag", posFlag.ToString() }, { "negflag", negFlag.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/listallusersex", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.User> users = WebUtils.DeserializeFromStream<List<LicenseManagerService.User>>(response.GetResponseStream());
                    List<User> ret = new List<User>();
                    foreach (var user in users)
                    {
                        ret.Add(User.Create(this, user));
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
        /// Starts a server-side listing and returns its operation Guid; GetUserListingPage takes
        /// that Guid to fetch results.
        /// </summary>
        public Guid BeginUserListing(UserListingParameters listingParameters)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/beginuserlisting");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, listingParameters.Object, null))
                {
                    return WebUtils.DeserializeFromStream<Guid>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// The Guid from BeginUserListing goes in the optoken parameter. Each call returns the
        /// users of the page the server hands out.
        /// </summary>
        public List<User> GetUserListingPage(Guid opToken)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "optoken", opToken.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/lookupuserlistingpage", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.User> users = WebUtils.DeserializeFromStream<List<LicenseManagerService.User>>(response.GetResponseStream());
                    List<User> ret = new List<User>();
                    foreach (var user in users)
                    {
                        ret.Add(User.Create(this, user));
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
        /// Session-free: the username, organization and URL go in the body so a user who cannot log
        /// in can start a reset.
        /// </summary>
        public void BeginPasswordReset(string userName, string organizationName, string url)
        {
            try
            {
                var args = new BeginPasswordResetArgs { OrganizationName = organizationName, Username = userName, URL = url };
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/beginpasswordreset", false);
                WebUtils.SendRequest("POST", builder.Uri, args, null).Close();
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Posts the helper's ListingObject and wraps the paginated reply together with this
        /// instance.
        /// </summary>
        public UserPaginationResult GetUserPagination(TrusteeListingHelper listingHelper)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/userlistingpagination");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, listingHelper.ListingObject, null))
                {
                    var result = WebUtils.DeserializeFromStream<LicenseManagerService.UserPaginationResult>(response.GetResponseStream());
                    return new UserPaginationResult(this, result);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// This overload is not supported and always throws; the three-argument overload above is
        /// the one that sends a request.
        /// </summary>
        public string BeginPasswordReset(string userName, string organizationName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported; always throws NotSupportedException.
        /// </summary>
        public int SendPasswordResetNotice(string token, String url)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Session-free. The new password is passed through EasyEncode, and the reset token and
        /// optional MFA code are sent alongside; the reply is an int status.
        /// </summary>
        public int CompletePasswordReset(string token, string password, string mfaCode = null)
        {
            try
            {
                var args = new CompletePasswordResetArgs
                {
                    Password = WebUtils.EasyEncode(password),
                    Token = token,
                    MfaCode = mfaCode
                };

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/completepasswordreset", false);
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, args, null))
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
        /// Asks the server to generate a password and returns it as a string.
        /// </summary>
        public string GetRandomPassword()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/randompassword");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Session-free. The token is the POST body, and nothing is returned; a failure surfaces
        /// only as an exception.
        /// </summary>
        public void CheckTokenValid(string token)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/checktokenvalid", false);
                WebUtils.SendRequest("POST", builder.Uri, token, null).Close();
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region GROUP REQUESTS

        /// <summary>
        /// Mirrors GetUser(int): the id is checked, REST is tried through CallAsync, and the legacy
        /// endpoint is used on ServerTooLowException.
        /// </summary>
        public Group GetGroup(int id)
        {
            if (id <= 0)
                throw new ArgumentOutOfRangeException(nameof(id));

            try
            {
                return CallAsync(() => GetGroupAsync(id));
            }
            catch (ServerTooLowException)
            {
                return GetGroup_Http(id);
            }
        }

        /// <summary>
        /// Hits the same trustee lookupByID endpoint as GetUser_Http(int) but deserializes a Group,
        /// so the caller must already know the id belongs to a group.
        /// </summary>
        private Group GetGroup_Http(int id)
        {
            try
            {
                NameValueCollection args = new NameValueCollection() { { "id", id.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/lookupByID", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.Group group = WebUtils.DeserializeFromStream<LicenseManagerService.Group>(response.GetResponseStream());
                    return new Group(this, group);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Same shape as GetUser(string): the SID is checked first, then REST is tried with a
        /// legacy fallback.
        /// </summary>
        public Group GetGroup(string sid)
        {
            if (string.IsNullOrEmpty(sid))
                throw new ArgumentNullException(nameof(sid));

            try
            {
                return CallAsync(() => GetGroupAsync(sid));
            }
            catch (ServerTooLowException)
            {
                return GetGroup_Http(sid);
            }
        }

        /// <summary>
        /// Uses the same lookupBySID endpoint as the user lookup, deserialized as a Group.
        /// </summary>
        private Group GetGroup_Http(string sid)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "sid", sid } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/lookupBySID", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.Group group = WebUtils.DeserializeFromStream<LicenseManagerService.Group>(response.GetResponseStream());
                    return new Group(this, group);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        
        /// <summary>
        /// Not supported; always throws NotSupportedException.
        /// </summary>
        public Group GetCachedDirectoryGroup(string sid)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// type 1 selects groups, in contrast to 0 for users in GetUsersByContainer.
        /// </summary>
        public List<Group> GetGroupsByContainer(int containerID)
        {
            try
            {
                int type = 1;
                NameValueCollection args = new NameValueCollection { { "type", type.ToString() }, { "containerid", containerID.ToString() } };
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/listallbycontainer", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.Group> groups = WebUtils.DeserializeFromStream<List<LicenseManagerService.Group>>(response.GetResponseStream());
                    List<Group> ret = new List<Group>();
                    foreach (var group in groups)
                    {
                        ret.Add(new Group(this, group));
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
        /// Lists all groups through the same listall endpoint that GetAllUsers uses, distinguished
        /// only by type 1.
        /// </summary>
        public List<Group> GetAllGroups()
        {
            try
            {
                int type = 1;
                NameValueCollection args = new NameValueCollection { { "type", type.ToString() } };
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/listall", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.Group> groups = WebUtils.DeserializeFromStream<List<LicenseManagerService.Group>>(response.GetResponseStream());
                    List<Group> ret = new List<Group>();
                    foreach (var group in groups)
                    {
                        ret.Add(new Group(this, group));
                    }
                    return ret;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region IDENTITY PROVIDER REQUESTS
        /// <summary>
        /// Fetches one identity provider by numeric id and wraps it with this instance.
        /// </summary>
        public IdentityProvider GetIdentityProvider(int id)
        {
            try
            {
                var args = new NameValueCollection { { "id", id.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/identityprovider/lookupByID", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.IdentityProvider provider = WebUtils.DeserializeFromStream<LicenseManagerService.IdentityProvider>(response.GetResponseStream());
                    return new IdentityProvider(this, provider);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        
        /// <summary>
        /// Identifies the certificate by its provider id and thumbprint.
        /// </summary>
        public TokenSigningCertificate GetTokenSigningCertificate(int providerID, string thumbprint)
        {
            try
            {
                var args = new NameValueCollection { { "thumbprint", thumbprint }, { "providerid", providerID.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/identityprovider/lookupCertificate", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.TokenSigningCertificate cert = WebUtils.DeserializeFromStream<LicenseManagerService.TokenSigningCertificate>(response.GetResponseStream());
                    return new TokenSigningCertificate(this, cert);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// The only awaited call on the legacy endpoints. Because the await is inside the try,
        /// asynchronous failures are also converted. The service metadata is wrapped through the
        /// FederationMetadata constructor that copies XmlMetadata.
        /// </summary>
        public async Task<FederationMetadata> GetFederationMetadata(string host)
        {
            try
            {
                var args = new NameValueCollection { { "host", host } };
                UriBuilder builder = GetUriBuilder("/lflicmgr/identityprovider/retrievefederationmetadata", args);
                using (HttpWebResponse response = await WebUtils.SendRequestAsync("GET", builder.Uri, null))
                {
                    return new FederationMetadata(WebUtils.DeserializeFromStream<LicenseManagerService.FederationMetadata>(response.GetResponseStream()));
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Lists every identity provider, each wrapped with this instance.
        /// </summary>
        public List<IdentityProvider> GetAllIdentityProviders()
        {
            try
            {
                List<IdentityProvider> ret = new List<IdentityProvider>();
                UriBuilder builder = GetUriBuilder("/lflicmgr/identityprovider/listAll");

                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var providers = WebUtils.DeserializeFromStream<List<LicenseManagerService.IdentityProvider>>(response.GetResponseStream());
                    foreach (var provider in providers)
                    {
                        ret.Add(new IdentityProvider(this, provider));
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
        /// Translates the options into query flags with BuildIdentityProviderOptions before the
        /// request.
        /// </summary>
        public List<IdentityProvider> GetIdentityProvidersByOptions(IdentityProviderListingHelper options)
        {
            try
            {
                List<IdentityProvider> ret = new List<IdentityProvider>();
                NameValueCollection args = BuildIdentityProviderOptions(options);
                UriBuilder builder = GetUriBuilder("/lflicmgr/identityprovider/listByOptions", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var providers = WebUtils.DeserializeFromStream<List<LicenseManagerService.IdentityProvider>>(response.GetResponseStream());
                    foreach (var provider in providers)
                    {
                        ret.Add(new IdentityProvider(this, provider));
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
        /// Adds a key only for options that are set, and each added key has the value "true". For
        /// example, FederationEnabled with Types holding LDAP and SAML yields
        /// federationenabled=true, ldap=true and saml=true. options.Types must not be null.
        /// </summary>
        private NameValueCollection BuildIdentityProviderOptions(IdentityProviderListingHelper options)
        {
            var args = new NameValueCollection();

            if (options.FederationEnabled)
            {
                args["federationenabled"] = "true";
            }

            if (options.IncludeCertificates)
            {
                args["includecerts"] = "true";
            }

            if (options.IncludeConfigurations)
            {
                args["includeconfigs"] = "true";
            }

            if (options.Types.Contains(IdentityProviderType.ActiveDirectory))
            {
                args["activedirectory"] = "true";
            }

            if (options.Types.Contains(IdentityProviderType.ObnevioServer))
            {
                args["obnevioserver"] = "true";
            }

            if (options.Types.Contains(IdentityProviderType.ObnevioDirectoryServer))
            {
                args["obneviodirectoryserver"] = "true";
            }

            if (options.Types.Contains(IdentityProviderType.LDAP))
            {
                args["ldap"] = "true";
            }

            if (options.Types.Contains(IdentityProviderType.SAML))
            {
                args["saml"] = "true";
            }
            return args;
        }
        #endregion

        #region ACCESS CONTROL

        /// <summary>
        /// Reads the access control list, wrapping each service entry in AccessControlEntry.
        /// </summary>
        public List<AccessControlEntry> GetACEs()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/licdb/lookupaces");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.AccessControlEntry> aces = WebUtils.DeserializeFromStream<List<LicenseManagerService.AccessControlEntry>>(response.GetResponseStream());

                    List<AccessControlEntry> ret = new List<AccessControlEntry>();

                    foreach (var ace in aces)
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
        /// Copies each wrapper's inner ACE into an array in list order, then PUTs the array and
        /// returns the int status.
        /// </summary>
        public int SetACEs(List<AccessControlEntry> aces)
        {
            try
            {
                LicenseManagerService.AccessControlEntry[] arrayAces = new LicenseManagerService.AccessControlEntry[aces.Count];
                for (int i = 0; i < aces.Count; i++)
                {
                    arrayAces[i] = aces[i].ACE;
                }

                UriBuilder builder = GetUriBuilder("/lflicmgr/licdb/setaces");
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", builder.Uri, arrayAces, null))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region DEVICE REQUESTS

        /// <summary>
        /// Looks a device up by numeric id.
        /// </summary>
        public Device GetDevice(int id)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "id", id.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/device/lookupbyid", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.Device device = WebUtils.DeserializeFromStream<LicenseManagerService.Device>(response.GetResponseStream());
                    return new Device(this, device);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// The MAC string is sent as is in the macaddress parameter, and no formatting is applied
        /// here.
        /// </summary>
        public Device GetDevice(string mac)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "macaddress", mac } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/device/lookupbymac", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.Device device = WebUtils.DeserializeFromStream<LicenseManagerService.Device>(response.GetResponseStream());
                    return new Device(this, device);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Lists the devices in one container.
        /// </summary>
        public List<Device> GetDevicesByContainer(int containerID)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "containerid", containerID.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/device/listallbycontainer", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.Device> deviceList = WebUtils.DeserializeFromStream<List<LicenseManagerService.Device>>(response.GetResponseStream());
                    List<Device> ret = new List<Device>();
                    foreach (var device in deviceList)
                    {
                        ret.Add(new Device(this, device));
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
        /// Lists every device, each wrapped with this instance.
        /// </summary>
        public List<Device> GetAllDevices()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/device/listall");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.Device> deviceList = WebUtils.DeserializeFromStream<List<LicenseManagerService.Device>>(response.GetResponseStream());
                    List<Device> ret = new List<Device>();
                    foreach (var device in deviceList)
                    {
                        ret.Add(new Device(this, device));
                    }
                    return ret;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region ADUSERGROUPSYNC REQUESTS

        /// <summary>
        /// Triggers a sync run with no body. Nothing is read back, so GetADGSState is the way to
        /// follow its progress.
        /// </summary>
        public void ExecuteADGS()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/adgs/executeadgs");
                WebUtils.SendRequest("POST", builder.Uri, null, null).Close();
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Uses POST even though it only reads. It copies LastAttempted and maps the service state
        /// to ADGSResult.
        /// </summary>
        public ADGSState GetADGSState()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/adgs/getadgsstate");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, null, null))
                {
                    LicenseManagerService.ADGSState o_state = WebUtils.DeserializeFromStream<LicenseManagerService.ADGSState>(response.GetResponseStream());

                    var o_stateOut = new ADGSState
                    {
                        LastAttempted = o_state.LastAttempted
                    };

                    // Success, Failure and Executing map to Success, Fail and Running; any other
                    // value, including ones added later on the server, maps to Unknown.
                    switch (o_state.State)
                    {
                        case ADGSSTATETYPE.Success:
                            o_stateOut.Result = ADGSResult.Success;
                            break;
                        case ADGSSTATETYPE.Failure:
                            o_stateOut.Result = ADGSResult.Fail;
                            break;
                        case ADGSSTATETYPE.Executing:
                            o_stateOut.Result = ADGSResult.Running;
                            break;
                        default:
                            o_stateOut.Result = ADGSResult.Unknown;
                            break;
                    }

                    return o_stateOut;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        #endregion

        #region PROPERTY REQUESTS

        /// <summary>
        /// Looks up one trustee attribute definition by its URI string.
        /// </summary>
        public AttributeDefinition GetAttributeDefinition(string uri)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "uri", uri } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/propertydefinition/lookupTrusteeAttributeDefinition", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.AttributeDefinition attrDef = WebUtils.DeserializeFromStream<LicenseManagerService.AttributeDefinition>(response.GetResponseStream());
                    return new AttributeDefinition(this, attrDef);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Lists every trustee attribute definition, each wrapped with this instance.
        /// </summary>
        public List<AttributeDefinition> GetAllAttributeDefinitions()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/propertydefinition/listAllTrusteeAttributeDefinitions");

                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.AttributeDefinition> defList = WebUtils.DeserializeFromStream<List<LicenseManagerService.AttributeDefinition>>(response.GetResponseStream());
                    List<AttributeDefinition> ret = new List<AttributeDefinition>();
                    foreach (var def in defList)
                    {
                        ret.Add(new AttributeDefinition(this, def));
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
        /// Looks up one claim definition by URI.
        /// </summary>
        public ClaimDefinition GetClaimDefinition(string uri)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "uri", uri } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/propertydefinition/lookupClaimDefinition", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.ClaimDefinition claimDef = WebUtils.DeserializeFromStream<LicenseManagerService.ClaimDefinition>(response.GetResponseStream());
                    return new ClaimDefinition(this, claimDef);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Lists every claim definition.
        /// </summary>
        public List<ClaimDefinition> GetAllClaimDefinitions()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/propertydefinition/listAllClaimDefinitions");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.ClaimDefinition> defList = WebUtils.DeserializeFromStream<List<LicenseManagerService.ClaimDefinition>>(response.GetResponseStream());
                    List<ClaimDefinition> ret = new List<ClaimDefinition>();
                    foreach (var def in defList)
                    {
                        ret.Add(new ClaimDefinition(this, def));
                    }
                    return ret;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        #endregion

        #region MAIL REQUESTS

        /// <summary>
        /// Looks up one mail server by id.
        /// </summary>
        public MailServer GetMailServer(int id)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "id", id.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/mailnotification/lookupserverbyid", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.MailServer server = WebUtils.DeserializeFromStream<LicenseManagerService.MailServer>(response.GetResponseStream());
                    return new MailServer(this, server);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Looks up one notification template by id; GetAllMailNotificationTemplates lists them
        /// all.
        /// </summary>
        public MailNotificationTemplate GetMailNotificationTemplate(int id)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "id", id.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/mailnotification/lookuptemplatebyid", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.MailNotificationTemplate template = WebUtils.DeserializeFromStream<LicenseManagerService.MailNotificationTemplate>(response.GetResponseStream());
                    return new MailNotificationTemplate(this, template);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region USAGE REQUESTS
        /// <summary>
        /// Returns the server's map from license Guid to a usage count for the given number of days
        /// back.
        /// </summary>
        public Dictionary<Guid, int> GetUserLicenseUsage(int nDaysToTrackBack)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "ndaystotrackback", nDaysToTrackBack.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/license/lookupusage", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<Dictionary<Guid, int>>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region NAME TRANSLATION

        /// <summary>
        /// Both format types are sent as their enum integer values. The names list is the PUT body,
        /// and the translated names come back as a list.
        /// </summary>
        public List<string> TranslateNames(List<string> names, NameFormatType inType, NameFormatType outType)
        {
            try
            {
                int inTypeParam = (int)inType;
                int outTypeParam = (int)outType;

                NameValueCollection args = new NameValueCollection { { "inputtype", inTypeParam.ToString() }, { "outputtype", outTypeParam.ToString() } };
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/translatenames", args);
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", builder.Uri, names, null))
                {
                    return WebUtils.DeserializeFromStream<List<string>>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// The SID goes in the query string of a PUT with no body, and the token comes back as a
        /// string.
        /// </summary>
        public string GetUnsignedToken(string SIDString)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "sid", SIDString } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/getunsignedtoken", args);
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Chains to the four-argument overload with no host ids and a false local-principal flag.
        /// </summary>
        public string GetUnsignedTokenEx(string SIDString, string identityProviderName)
        {
            return GetUnsignedTokenEx(SIDString, identityProviderName, null, false);
        }

        /// <summary>
        /// Same chaining, with the local-principal flag left false.
        /// </summary>
        public string GetUnsignedTokenEx(string SIDString, string identityProviderName, string hostIDs)
        {
            return GetUnsignedTokenEx(SIDString, identityProviderName, hostIDs, false);
        }

        /// <summary>
        /// The provider name and host ids are added only when non-empty. islocalprincipal is always
        /// sent, as bool.ToString gives it: "True" or "False".
        /// </summary>
        public string GetUnsignedTokenEx(string SIDString, string identityProviderName, string hostIDs, bool bIsLocalPrincipal)
        {
            try
            {
                NameValueCollection args = new NameValueCollection { { "sid", SIDString } };

                if (!string.IsNullOrEmpty(identityProviderName))
                {
                    args["idpname"] = identityProviderName;
                }

                if (!string.IsNullOrEmpty(hostIDs))
                {
                    args["hostids"] = hostIDs;
                }

                args["islocalprincipal"] = bIsLocalPrincipal.ToString();

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/getunsignedtokenex", args);
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Copies the five public fields into the service parameters type and POSTs it. Unlike
        /// GetUnsignedTokenEx, this variant also carries claims.
        /// </summary>
        public string GetUnsignedTokenEx2(GetUnsignedTokenParameters p)
        {
            try
            {
                var parameters = new LicenseManagerService.GetUnsignedTokenParameters();

                parameters.Claims = p.Claims;
                parameters.HostIDs = p.HostIDs;
                parameters.IdentityProviderName = p.IdentityProviderName;
                parameters.IsLocalPrincipal = p.IsLocalPrincipal;
                parameters.SidString = p.SidString;

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/getunsignedtokenex2");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, parameters, null))
                {
                    return WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }

        }
        #endregion

        #region USER IMPORTER

        /// <summary>
        /// The XML string is the POST body. Each per-user import result is wrapped in
        /// UserImportResult in reply order.
        /// </summary>
        public List<UserImportResult> ImportUserList(string usersXml)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/importuserlist");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, usersXml, null))
                {
                    var lmOutput = WebUtils.DeserializeFromStream<List<LicenseManagerService.UserImportResult>>(response.GetResponseStream());
                    List<UserImportResult> webToolOutput = new List<UserImportResult>();
                    foreach (var lmUserImportResult in lmOutput)
                    {
                        webToolOutput.Add(new UserImportResult(lmUserImportResult));
                    }
                    return webToolOutput;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// providername is added only when non-empty; the reply is wrapped as a list of SidAndName.
        /// </summary>
        public List<SidAndName> LookupNestedGroupMembership(string sidOrName, string providerName)
        {
            try
            {
                NameValueCollection args = new NameValueCollection() { { "sidorname", sidOrName } };

                if (!string.IsNullOrEmpty(providerName))
                {
                    args["providername"] = providerName;
                }

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/lookupnestedgroupmembership", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var sns = WebUtils.DeserializeFromStream<List<LicenseManagerService.SidAndName>>(response.GetResponseStream());
                    var list = new List<SidAndName>();

                    foreach (var result in sns)
                    {
                        list.Add(new SidAndName(result));
                    }
                    return list;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region NOTIFICATION

        /// <summary>
        /// Lists every notification template.
        /// </summary>
        public List<MailNotificationTemplate> GetAllMailNotificationTemplates()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/mailnotification/listalltemplates");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var lmList = WebUtils.DeserializeFromStream<List<LicenseManagerService.MailNotificationTemplate>>(response.GetResponseStream());
                    List<MailNotificationTemplate> wtList = new List<MailNotificationTemplate>();
                    foreach (var lmObj in lmList)
                    {
                        wtList.Add(new MailNotificationTemplate(this, lmObj));
                    }
                    return wtList;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Lists every configured mail server.
        /// </summary>
        public List<MailServer> GetAllMailServers()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/mailnotification/listallservers");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var lmList = WebUtils.DeserializeFromStream<List<LicenseManagerService.MailServer>>(response.GetResponseStream());
                    List<MailServer> ret = new List<MailServer>();
                    foreach (var lmObject in lmList)
                    {
                        ret.Add(new MailServer(this, lmObject));
                    }
                    return ret;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region AUDIT

        /// <summary>
        /// PUT with no body; nothing is read back.
        /// </summary>
        public void TrimAuditRecords()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/audit/trimRecords");
                WebUtils.SendRequest("PUT", builder.Uri, null, null).Close();
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Converts the reply with LINQ, wrapping each service entry in SidAndName.
        /// </summary>
        public List<SidAndName> GetAuditOperators()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/audit/listoperators");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var list = WebUtils.DeserializeFromStream<List<LicenseManagerService.SidAndName>>(response.GetResponseStream());
                    return list.Select(result => new SidAndName(result)).ToList();
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Wraps the audit configuration with this instance.
        /// </summary>
        public AuditConfig GetAuditConfig()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/audit/lookupconfig");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.AuditConfig auditConfig = WebUtils.DeserializeFromStream<LicenseManagerService.AuditConfig>(response.GetResponseStream());
                    return new AuditConfig(this, auditConfig);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Deserializes directly into EventTypeSettingsMap with no wrapper type, so the same type
        /// goes back through SetAuditEventTypeSettings.
        /// </summary>
        public EventTypeSettingsMap GetAuditEventTypeSettings()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/audit/listeventtypesettings");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var settings = WebUtils.DeserializeFromStream<EventTypeSettingsMap>(response.GetResponseStream());
                    return settings;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// PUTs the map and returns the int status.
        /// </summary>
        public int SetAuditEventTypeSettings(EventTypeSettingsMap settings)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/audit/seteventtypesettings");
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", builder.Uri, settings, null))
                {
                    return WebUtils.DeserializeFromStream<int>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion



        #region STS REQUESTS

        /// <summary>
        /// Each STSSettings entry from the server becomes one SecurityTokenService bound to this
        /// instance.
        /// </summary>
        public List<SecurityTokenService> GetAllSecurityTokenServices()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/sts/listAll");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    List<LicenseManagerService.STSSettings> settingsList = WebUtils.DeserializeFromStream<List<LicenseManagerService.STSSettings>>(response.GetResponseStream());

                    List<SecurityTokenService> ret = new List<SecurityTokenService>();

                    foreach (var settings in settingsList)
                    {
                        ret.Add(new SecurityTokenService(this, settings));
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
        /// Looks up one security token service by id.
        /// </summary>
        public SecurityTokenService GetSecurityTokenService(int id)
        {
            try
            {
                NameValueCollection args = new NameValueCollection() { { "id", id.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/sts/lookupByID", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    LicenseManagerService.STSSettings settings = WebUtils.DeserializeFromStream<LicenseManagerService.STSSettings>(response.GetResponseStream());
                    return new SecurityTokenService(this, settings);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// The host list is the POST body, and the int status is returned.
        /// </summary>
        public int UpdateStsHostsShowLink(List<StsHost> hostNames)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/sts/updatestshostsshowlink");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, hostNames, null))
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
        /// Returns the server's map from an int key to its hosts without converting it.
        /// </summary>
        public Dictionary<int, List<StsHost>> GetAllStsHosts()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/sts/listallstshosts");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<Dictionary<int, List<StsHost>>>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region Activity Events
        /// <summary>
        /// Returns the id of the latest activity event; GetActivityEvents can then list events
        /// after it.
        /// </summary>
        public int GetCurrentActivityEventID()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/activityevent/lookupCurrentID");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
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
        /// Deserializes straight into ActivityEvent with no wrapper.
        /// </summary>
        public ActivityEvent GetActivityEventByID(int eventID)
        {
            try
            {
                var args = new NameValueCollection { { "eventID", eventID.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/activityevent/lookupByID", args);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<ActivityEvent>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// The endpoint depends on eventID. With eventID 42, the request goes to listSinceID with
        /// classMask, countLimit and eventID=42. With null, it goes to listByLimitAndMask with only
        /// the first two.
        /// </summary>
        public List<ActivityEvent> GetActivityEvents(int classMask, int countLimit, int? eventID = null)
        {
            try
            {
                var args = new NameValueCollection { { "classMask", classMask.ToString() }, { "countLimit", countLimit.ToString() } };
                UriBuilder builder;

                if (eventID.HasValue)
                {
                    args.Add("eventID", eventID.ToString());
                    builder = GetUriBuilder("/lflicmgr/activityevent/listSinceID", args);
                }
                else
                {
                    builder = GetUriBuilder("/lflicmgr/activityevent/listByLimitAndMask", args);
                }
                // The empty list is always replaced by the deserialized reply.
                var events = new List<ActivityEvent>();

                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    events = WebUtils.DeserializeFromStream<List<ActivityEvent>>(response.GetResponseStream());
                }

                return events;
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// POSTs with no body and returns the new event.
        /// </summary>
        public ActivityEvent CreateRelicensingEvent()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/activityevent/createrelicensingevent");
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<ActivityEvent>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region Self Registration
        /// <summary>
        /// Returns the user that the current session belongs to.
        /// </summary>
        public User GetSelfUser()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/selfregistration/getselfuser");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var user = WebUtils.DeserializeFromStream<LicenseManagerService.User>(response.GetResponseStream());
                    return User.Create(this, user);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Deserializes into ADUserInfo, then passes that object to ADUserInfo.Create together with
        /// this instance.
        /// </summary>
        public ADUserInfo SelfUserGetADInfo()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/selfregistration/getselfuseradinfo");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var adUserInfo = WebUtils.DeserializeFromStream<ADUserInfo>(response.GetResponseStream());
                    return ADUserInfo.Create(this, adUserInfo);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Each service license becomes a UserLicense.
        /// </summary>
        public List<UserLicense> GetSelfRegistrationLicenses()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/selfregistration/getselfregistrationlicenses");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var list = WebUtils.DeserializeFromStream<List<LicenseManagerService.UserLicense>>(response.GetResponseStream());

                    return list.Select(license => new UserLicense(license)).ToList();
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Same conversion, for the licenses offered through self-licensing.
        /// </summary>
        public List<UserLicense> GetSelfLicensingLicenses()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/selfregistration/getselflicensinglicenses");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var list = WebUtils.DeserializeFromStream<List<LicenseManagerService.UserLicense>>(response.GetResponseStream());

                    return list.Select(license => new UserLicense(license)).ToList();
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Same conversion, for the licenses assigned to the session's user.
        /// </summary>
        public List<UserLicense> GetAssignedLicenses()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/selfregistration/getassignedlicenses");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var list = WebUtils.DeserializeFromStream<List<LicenseManagerService.UserLicense>>(response.GetResponseStream());

                    return list.Select(license => new UserLicense(license)).ToList();
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Returns the container of the session's user, wrapped with this instance.
        /// </summary>
        public Container GetSelfUserContainer()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/selfregistration/getselfusercontainer");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    var lmContainer = WebUtils.DeserializeFromStream<LicenseManagerService.Container>(response.GetResponseStream());
                    return new Container(this, lmContainer);
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// The set of license Guids is the PUT body, and the int status is returned.
        /// </summary>
        public int SetSelfRegistrationLicenses(HashSet<Guid> licenses)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/selfregistration/setselfregistrationlicenses");
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", builder.Uri, licenses, null))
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
        /// Same shape as SetSelfRegistrationLicenses, for the self-licensing list.
        /// </summary>
        public int SetSelfLicensingLicenses(HashSet<Guid> licenses)
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/selfregistration/setselflicensinglicenses");
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", builder.Uri, licenses, null))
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
        /// Wraps the deserialized mapping in a new SamlMapping through its copy constructor.
        /// </summary>
        public SamlMapping GetUserSamlMapping()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/selfregistration/getusersamlmapping");
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return new SamlMapping(WebUtils.DeserializeFromStream<SamlMapping>(response.GetResponseStream()));
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        #region Mfa

        /// <summary>
        /// Session-free: the continuation token from an interrupted login goes in the query, and
        /// the reply carries the MFA secret.
        /// </summary>
        public MfaSecretPacket ConfigureMfaSecret(string token)
        {
            try
            {
                var args = new NameValueCollection { { "continuationtoken", token } };
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/configuremfa", args,false);
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<MfaSecretPacket>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Turns a continuation token plus an MFA code into a full session and installs it on this
        /// instance, then returns the serialized assertion.
        /// </summary>
        public string GetSecurityTokenFromMfaToken(string token, string mfaCode)
        {
            try
            {
                var args = new NameValueCollection { { "continuationtoken", token }, { "mfacode", mfaCode } };
                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/gettokenfrommfasetup", args, false);
                string securityToken;
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    securityToken = WebUtils.DeserializeFromStream<string>(response.GetResponseStream());
                }

                // The order matters: SerializedToken is extracted from the STS response first,
                // because the LMS session token is requested from it. Only then is the pair stored
                // through the SessionToken property.
                var sessionToken = new SessionToken();
                sessionToken.SerializedToken = SessionTokenFactory.GetSerializedAssertionFromRSTR(securityToken);
                sessionToken.Token = SessionTokenFactory.GetLMSSessionToken(m_Server, sessionToken.SerializedToken);
                SessionToken = sessionToken;

                return sessionToken.SerializedToken;
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// The flag is sent as "True" or "False". The result comes from the HTTP status: an
        /// accepted status maps to Success and anything else to Failure.
        /// </summary>
        public int ClearAllMfaSecret(bool inheritedUserOnly)
        {
            try
            {
                var args = new NameValueCollection { { "inheriteduseronly", inheritedUserOnly.ToString() } };

                UriBuilder builder = GetUriBuilder("/lflicmgr/trustee/clearallmfa", args);
                using (HttpWebResponse response = WebUtils.SendRequest("PUT", builder.Uri, null, null))
                {
                    return WebUtils.IsSuccessStatusCode(response.StatusCode)
                        ? (int) LicenseManagerServiceResult.Success
                        : (int) LicenseManagerServiceResult.Failure;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }
        #endregion

        /// <summary>
        /// Session-free; returns the feature names as plain strings.
        /// </summary>
        public List<string> GetLicenseFeatures()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/licensemanager/getlicensefeatures", false);
                using (HttpWebResponse response = WebUtils.SendRequest("GET", builder.Uri, null, null))
                {
                    return WebUtils.DeserializeFromStream<List<string>>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// The session token is the POST body rather than a query parameter. Only 200 counts as
        /// refreshed, and any exception, including a missing session, yields false.
        /// </summary>
        public bool RefreshSession()
        {
            try
            {
                UriBuilder builder = GetUriBuilder("/lflicmgr/session/refreshsession", false);
                using (HttpWebResponse response = WebUtils.SendRequest("POST", builder.Uri, m_SessionToken.Token.Token, null))
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

/// <summary>
/// Header form of the session token for the /api/v3.0 calls. Building it throws
/// InvalidSessionException before login.
/// </summary>
private Dictionary<string,string> GetSessionHeader()
        {
            return new Dictionary<string, string>
            {
                {"X-LM-SessionToken", GetSessionToken().Token}
            };
        }

        /// <summary>
        /// Percent-escapes the realm for use as a path segment, so "Main Realm" becomes
        /// "Main%20Realm".
        /// </summary>
        public string UrlSafeRealmName => Uri.EscapeDataString(m_Database.RealmName);

        /// <summary>
        /// Runs an async call synchronously. Task.Run starts it on the thread pool, so its
        /// continuations do not need the caller's synchronization context while .Result blocks.
        /// </summary>
        private T CallAsync<T>(Func<Task<T>> func)
        {
            try
            {
                return Task.Run(async () => await func().ConfigureAwait(false)).Result;
            }
            catch (AggregateException aggEx)
            {
                // Rethrows the first inner exception so callers can catch specific types such as
                // ServerTooLowException instead of AggregateException.
                throw aggEx.InnerException;
            }
        }

        /// <summary>
        /// Result-less counterpart of CallAsync&lt;T&gt;; it queues func on the thread pool through
        /// Task.Run.
        /// </summary>
        private void CallAsync(Func<Task> func)
        {
            try
            {
                Task.Run(async () => await func().ConfigureAwait(false));
            }
            catch (AggregateException aggEx)
            {
                throw aggEx.InnerException;
            }
        }

        #region API

        /// <summary>
        /// Initiate a database synchronization job
        /// </summary>
        /// <param name="force">If true, forces a synchronization bypassing the hash comparison check</param>
        /// <exception cref="LicenseServerForbiddenException">The operation is forbidden.</exception>
        /// <exception cref="LicenseServerTrusteeNotFoundException">The provided object has a moniker that maps to no entities present on the server.</exception>
        /// <exception cref="LicenseSessionExpiredException">The current session has expired, and you must retry the request with a new session.</exception>
        /// <exception cref="LicenseSessionInvalidException">The session token is invalid for reasons other than simply being expired.</exception>
        public bool StartAllSync(bool force = true)
        {
            // The v3.0 API takes the realm in the path and the session in the X-LM-SessionToken
            // header, not in the query string.
            try
            {
                var builder = WebUtils.GetUriBuilder(Server);
                // For realm "Main Realm", the path becomes /api/v3.0/realm/Main%20Realm/sync.
                builder.Path = $"/api/v3.0/realm/{Uri.EscapeDataString(RealmName)}/sync";
                // bool interpolates as "True" or "False", so the query reads force=True by
                // default.
                builder.Query = $"force={force}";
                // Casting null to object picks the SendRequest overload that takes an object body,
                // with no body sent.
                using(var response = WebUtils.SendRequest("POST", builder.Uri, (object)null, GetSessionHeader()))
                {
                    // Only 202 Accepted counts as started; any other status that does not throw
                    // returns false.
                    return response.StatusCode == HttpStatusCode.Accepted;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Initiate a database SCIM licensing synchronization job
        /// </summary>
        /// <param name="force">If true, forces a synchronization bypassing the hash comparison check</param>
        /// <exception cref="LicenseServerForbiddenException">The operation is forbidden.</exception>
        /// <exception cref="LicenseServerTrusteeNotFoundException">The provided object has a moniker that maps to no entities present on the server.</exception>
        /// <exception cref="LicenseSessionExpiredException">The current session has expired, and you must retry the request with a new session.</exception>
        /// <exception cref="LicenseSessionInvalidException">The session token is invalid for reasons other than simply being expired.</exception>
        public bool StartScimLicensingSync(bool force = true)
        {
            // Same request shape as StartAllSync, aimed at the scim-licensing resource.
            try
            {
                var builder = WebUtils.GetUriBuilder(Server);
                builder.Path = $"/api/v3.0/realm/{Uri.EscapeDataString(RealmName)}/scim-licensing";
                builder.Query = $"force={force}";
                using(var response = WebUtils.SendRequest("POST", builder.Uri, (object)null, GetSessionHeader()))
                {
                    return response.StatusCode == HttpStatusCode.Accepted;
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Gets the current SCIM licensing state
        /// </summary>
        /// <returns>The <see cref="ScimLicensingState"/> object containing licensing metadata for SCIM</returns>
		/// <exception cref="LicenseServerForbiddenException">The operation is forbidden.</exception>
		/// <exception cref="LicenseServerTrusteeNotFoundException">The provided object has a moniker that maps to no entities present on the server.</exception>
		/// <exception cref="LicenseSessionExpiredException">The current session has expired, and you must retry the request with a new session.</exception>
		/// <exception cref="LicenseSessionInvalidException">The session token is invalid for reasons other than simply being expired.</exception>
        public ScimLicensingState GetScimLicensingState()
        {
            // GET on the same scim-licensing path that StartScimLicensingSync POSTs to.
            try
            {
                var builder = WebUtils.GetUriBuilder(Server);
                builder.Path = $"/api/v3.0/realm/{Uri.EscapeDataString(RealmName)}/scim-licensing";
                using(var response = WebUtils.SendRequest("GET", builder.Uri, (object)null, GetSessionHeader()))
                {
                    return WebUtils.DeserializeFromStream<ScimLicensingState>(response.GetResponseStream());
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Gets the current active groups that were imported from scim
        /// </summary>
        /// <param name="providerId">The provider id of the provider.</param>
        /// <returns>An array of active groups imported by scim.</returns>
        /// <exception cref="LicenseServerForbiddenException">The operation is forbidden.</exception>
        /// <exception cref="LicenseServerTrusteeNotFoundException">The provided object has a moniker that maps to no entities present on the server.</exception>
        /// <exception cref="LicenseSessionExpiredException">The current session has expired, and you must retry the request with a new session.</exception>
        /// <exception cref="LicenseSessionInvalidException">The session token is invalid for reasons other than simply being expired.</exception>
        public Group[] GetScimImportedGroups(int providerId)
        {
            // providerId is formatted with the invariant culture in the path, and each service
            // group is wrapped with this instance.
            try
            {
                var builder = WebUtils.GetUriBuilder(Server);
                builder.Path = $"/api/v3.0/realm/{Uri.EscapeDataString(RealmName)}/scim-licensing/{providerId.ToString(CultureInfo.InvariantCulture)}/groups";
                using (var response = WebUtils.SendRequest("GET", builder.Uri, (object)null, GetSessionHeader()))
                {
                    return WebUtils.DeserializeFromStream<LicenseManagerService.Group[]>(response.GetResponseStream())
                        .Select(group => new Group(this, group))
                        .ToArray();
                }
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Records data from an application in the data collection API.
        /// </summary>
        /// <param name="appName">The name of the application.</param>
        /// <param name="hostname">The hostname of the device that the application is running on.</param>
        /// <exception cref="LicenseServerForbiddenException">The operation is forbidden.</exception>
        /// <exception cref="LicenseServerTrusteeNotFoundException">The provided object has a moniker that maps to no entities present on the server.</exception>
        /// <exception cref="LicenseSessionExpiredException">The current session has expired, and you must retry the request with a new session.</exception>
        /// <exception cref="LicenseSessionInvalidException">The session token is invalid for reasons other than simply being expired.</exception>
        public void RecordApplicationLogin(string appName, string hostname)
        {
            // Builds the request like the async variant but does not await SendAsync, so it
            // returns before the server replies.
            var client = HttpClientHelper.GetHttpClient(Server);
            var queryParams = HttpUtility.ParseQueryString("")
                .Append("appName", appName, true)
                .Append("hostname", hostname, true)
                ;
            // The URI is relative, so it resolves against the base address of the client that
            // HttpClientHelper returns for Server.
            var request = new HttpRequestMessage(HttpMethod.Post, $"realm/{UrlSafeRealmName}/data-collection/application?{queryParams}")
                .WithSessionKey(GetSessionToken().Token);
            client.SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Records data from an application in the data collection API.
        /// </summary>
        /// <param name="appName">The name of the application.</param>
        /// <param name="hostname">The hostname of the device that the application is running on.</param>
        /// <exception cref="LicenseServerForbiddenException">The operation is forbidden.</exception>
        /// <exception cref="LicenseServerTrusteeNotFoundException">The provided object has a moniker that maps to no entities present on the server.</exception>
        /// <exception cref="LicenseSessionExpiredException">The current session has expired, and you must retry the request with a new session.</exception>
        /// <exception cref="LicenseSessionInvalidException">The session token is invalid for reasons other than simply being expired.</exception>
        public async Task RecordApplicationLoginAsync(string appName, string hostname)
        {
            // Awaited version: the returned task completes only after the server has answered.
            var client = HttpClientHelper.GetHttpClient(Server);
            var queryParams = HttpUtility.ParseQueryString("")
                .Append("appName", appName, true)
                .Append("hostname", hostname, true)
                ;
            var request = new HttpRequestMessage(HttpMethod.Post, $"realm/{UrlSafeRealmName}/data-collection/application?{queryParams}")
                .WithSessionKey(GetSessionToken().Token);
            await client.SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// REST lookup used by GetGroup(int) through CallAsync. The session goes on the request
        /// through WithSessionKey, and RetrieveLmObjectsAsync returns the deserialized group.
        /// </summary>
        public async Task<Group> GetGroupAsync(int id)
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Get, $"realm/{UrlSafeRealmName}/groups/{id.ToString(CultureInfo.InvariantCulture)}")
                .WithSessionKey(GetSessionToken().Token);
            var group = await client.RetrieveLmObjectsAsync<LicenseManagerService.Group>(request).ConfigureAwait(false);
            return new Group(this, group);
        }

        /// <summary>
        /// The SID is placed in the path as is, without escaping.
        /// </summary>
        public async Task<Group> GetGroupAsync(string sid)
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Get, $"realm/{UrlSafeRealmName}/groups/{sid}")
                .WithSessionKey(GetSessionToken().Token);
            var group = await client.RetrieveLmObjectsAsync<LicenseManagerService.Group>(request).ConfigureAwait(false);
            return new Group(this, group);
        }

        /// <summary>
        /// Generate license resource mapping object from a license file. This object is used to store all
        /// information required for migration mapping of resources in the license file (database, virtual rooms, roles)
        /// </summary>
        /// <param name="licenseData">Raw license data</param>
        /// <returns>The license resource mapping object</returns>
        public async Task<LicenseMappingResult> GetLicenseResourceMappings(byte[] licenseData)
        {
            // The bytes are decoded as UTF-8 and sent as text/xml, so licenseData has to be UTF-8
            // encoded text.
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Post, $"realm/{UrlSafeRealmName}/license/master/update/getlicenseresourcemappings")
                .WithSessionKey(GetSessionToken().Token);
            request.Content = new StringContent(Encoding.UTF8.GetString(licenseData), Encoding.UTF8, "text/xml");
            return await client.RetrieveLmObjectsAsync<LicenseMappingResult>(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Generate license resource mapping object from activation key and a feature mask.
        /// </summary>
        /// <param name="activationKey">The activation key</param>
        /// <param name="featureMask">An integer mask that represent all features to activate. Look up
        /// <see cref="GetLicenseFeatures"/> for all available feature. This integer will be
        /// converted to a bit addressable string when store inside license file.
        /// Use <see cref="LicenseFeatures.ConvertToAddressableString(int)"/></param>
        /// <returns>The license resource mapping object</returns>
        public async Task<LicenseMappingResult> GetLicenseResourceMappingsFromActivationKey(string activationKey, int featureMask)
        {
            // The activation key and feature mask are query parameters; there is no body.
            var client = HttpClientHelper.GetHttpClient(Server);
            var queryParams = HttpUtility.ParseQueryString("")
                .Append("activationKey", activationKey, true)
                .Append("featureMask", featureMask);
            var request = new HttpRequestMessage(HttpMethod.Post, $"realm/{UrlSafeRealmName}/license/master/update/getlicenseresourcemappingsfromactivationkey?{queryParams}")
                .WithSessionKey(GetSessionToken().Token);
            return await client.RetrieveLmObjectsAsync<LicenseMappingResult>(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Generate license resource mapping object from feature mask for reactivation.
        /// </summary>
        /// <param name="featureMask">An integer mask that represent all features to activate. Look up
        /// <see cref="GetLicenseFeatures"/> for all available feature. This integer will be
        /// converted to a bit addressable string when store inside license file.
        /// Use <see cref="LicenseFeatures.ConvertToAddressableString(int)"/></param>
        /// <returns>The license resource mapping object</returns>
        public async Task<LicenseMappingResult> GetLicenseResourceMappingsFromReactivation(int featureMask)
        {
            // Only the feature mask is sent, because a reactivation reuses the license already on
            // the server.
            var client = HttpClientHelper.GetHttpClient(Server);
            var queryParams = HttpUtility.ParseQueryString("")
                .Append("featureMask", featureMask);
            var request = new HttpRequestMessage(HttpMethod.Post, $"realm/{UrlSafeRealmName}/license/master/update/getlicenseresourcemappingsfromreactivation?{queryParams}")
                .WithSessionKey(GetSessionToken().Token);
            return await client.RetrieveLmObjectsAsync<LicenseMappingResult>(request).ConfigureAwait(false);
        }


        /// <summary>
        /// Validates the master license file with mappings. This is used to preemptively check a migration action
        /// before committing it to the server.
        /// </summary>
        /// <param name="licenseWithMapping">The container class that has the license file data and the migration
        /// information</param>
        /// <returns>The validation result for the input license file</returns>
        public async Task<LicenseValidateResult> ValidateLicenseFileWithMappings(LicenseWithMappings licenseWithMapping)
        {
            // The client is fetched before the try, so only the request building, serialization
            // and send below go through ConvertLMException.
            var client = HttpClientHelper.GetHttpClient(Server);
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"realm/{UrlSafeRealmName}/license/master/update/validatelicensewithmappings")
                    .WithSessionKey(GetSessionToken().Token);
                // Serializes the whole LicenseWithMappings to a string with the library
                // serializer, then sends it as application/json.
                var serializer = WebUtils.GetSerializer();
                string serialized;
                using (var sw = new StringWriter())
                {
                    serializer.Serialize(sw, licenseWithMapping);
                    serialized = sw.ToString();
                }

                request.Content = new StringContent(serialized, Encoding.UTF8, "application/json");
                return await client.RetrieveLmObjectsAsync<LicenseValidateResult>(request).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Uploads and committed the application solution license with database, virtual room and role remapping.
        /// ValidateLicenseFileWithMappings should be called to test the remapping before committing the action.
        /// This also clears the invalid bit in the current database so other LMS system functionality can be used
        /// (that have previously been blocked because of an invalid license).
        /// </summary>
        /// <param name="licenseWithMapping">The container class that has the license file data and the migration
        /// information</param>
        /// <returns>The validation result for the input license file</returns>
        public async Task<LicenseValidateResult> UploadLicenseFileWithMappings(LicenseWithMappings licenseWithMapping)
        {
            // Same request shape as ValidateLicenseFileWithMappings, aimed at the import endpoint,
            // so this call commits.
            var client = HttpClientHelper.GetHttpClient(Server);
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"realm/{UrlSafeRealmName}/license/master/import/migratelicensewithmappings")
                    .WithSessionKey(GetSessionToken().Token);
                var serializer = WebUtils.GetSerializer();
                string serialized;
                using (var sw = new StringWriter())
                {
                    serializer.Serialize(sw, licenseWithMapping);
                    serialized = sw.ToString();
                }

                request.Content = new StringContent(serialized, Encoding.UTF8, "application/json");
                var returnResult = await client.RetrieveLmObjectsAsync<LicenseValidateResult>(request).ConfigureAwait(false);

                // As with the activation methods, an empty error list clears the cached invalid
                // bit.
                if (returnResult.LicenseUsageErrorList.Count == 0)
                {
                    m_Database.Flags &= ~(int) LicenseDatabaseFlags.kLicenseInvalid;
                }

                return returnResult;
            }
            catch (Exception e)
            {
                throw Utils.ConvertLMException(e);
            }
        }

        /// <summary>
        /// Blocks on GetAuthenticationContext through Task.Run. Because .Result is read directly,
        /// failures arrive wrapped in AggregateException, unlike in CallAsync.
        /// </summary>
        public LfdsAuthenticationContext GetAuthenticationContextSync()
        {
            return Task.Run(async () => await GetAuthenticationContext().ConfigureAwait(false)).Result;
        }

        /// <summary>
        /// Gets the authentication metadata of the current realm.
        /// </summary>
        /// <returns>An async task that represents the operation</returns>
        public async Task<LfdsAuthenticationContext> GetAuthenticationContext()
        {
            // Sends no session key, so it can be called before login to learn how the realm
            // authenticates.
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Get, $"realm/{UrlSafeRealmName}/auth-context");
            return await client.RetrieveLmObjectsAsync<LfdsAuthenticationContext>(request).ConfigureAwait(false);
        }

        /// <summary>
        /// REST lookup used by GetUser(int) through CallAsync; the id is formatted with the
        /// invariant culture.
        /// </summary>
        public async Task<User> GetUserAsync(int id)
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Get, $"realm/{UrlSafeRealmName}/users/{id.ToString(CultureInfo.InvariantCulture)}")
                .WithSessionKey(GetSessionToken().Token);
            var user = await client.RetrieveLmObjectsAsync<LicenseManagerService.User>(request).ConfigureAwait(false);
            return User.Create(this, user);
        }

        /// <summary>
        /// REST lookup used by GetUser(string) through CallAsync; the SID goes into the path as is.
        /// </summary>
        public async Task<User> GetUserAsync(string sid)
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Get, $"realm/{UrlSafeRealmName}/users/{sid}")
                .WithSessionKey(GetSessionToken().Token);
            var user = await client.RetrieveLmObjectsAsync<LicenseManagerService.User>(request).ConfigureAwait(false);
            return User.Create(this, user);
        }

        /// <summary>
        /// REST equivalent of GetAllUsers; the reply is an array mapped through User.Create.
        /// </summary>
        internal async Task<List<User>> GetAllUsersAsync()
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Get, $"realm/{UrlSafeRealmName}/users")
                .WithSessionKey(GetSessionToken().Token);
            var users = await client.RetrieveLmObjectsAsync<LicenseManagerService.User[]>(request).ConfigureAwait(false);
            return users.Select(u => User.Create(this, u)).ToList();
        }

        /// <summary>
        /// Both flags become path segments formatted with the invariant culture.
        /// </summary>
        internal async Task<List<User>> GetAllUsersExAsync(int posFlag, int negFlag)
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Get, $"realm/{UrlSafeRealmName}/users/flags/{posFlag.ToString(CultureInfo.InvariantCulture)}/{negFlag.ToString(CultureInfo.InvariantCulture)}")
                .WithSessionKey(GetSessionToken().Token);
            var users = await client.RetrieveLmObjectsAsync<LicenseManagerService.User[]>(request).ConfigureAwait(false);
            return users.Select(u => User.Create(this, u)).ToList();
        }

        /// <summary>
        /// The "s" before the organization marks lookup by name, and the "i" in the next method
        /// marks lookup by id. For example, org "Sales Team" and name "user1" give
        /// orgs/sSales%20Team/users/user1.
        /// </summary>
        internal async Task<User> GetUserAsync(string name, string organizationName)
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Get, $"realm/{UrlSafeRealmName}/orgs/s{Uri.EscapeDataString(organizationName)}/users/{Uri.EscapeDataString(name)}")
                .WithSessionKey(GetSessionToken().Token);
            var user = await client.RetrieveLmObjectsAsync<LicenseManagerService.User>(request).ConfigureAwait(false);
            return User.Create(this, user);
        }

        /// <summary>
        /// Same route as the name lookup, with "i" and the numeric organization id.
        /// </summary>
        internal async Task<User> GetUserAsync(string name, int organizationId)
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Get, $"realm/{UrlSafeRealmName}/orgs/i{organizationId.ToString(CultureInfo.InvariantCulture)}/users/{Uri.EscapeDataString(name)}")
                .WithSessionKey(GetSessionToken().Token);
            var user = await client.RetrieveLmObjectsAsync<LicenseManagerService.User>(request).ConfigureAwait(false);
            return User.Create(this, user);
        }

        /// <summary>
        /// REST equivalent of GetUsersByContainer, with the container id in the path.
        /// </summary>
        internal async Task<List<User>> GetUsersByContainerAsync(int containerId)
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Get, $"realm/{UrlSafeRealmName}/containers/{containerId.ToString(CultureInfo.InvariantCulture)}/users")
                .WithSessionKey(GetSessionToken().Token);
            var users = await client.RetrieveLmObjectsAsync<LicenseManagerService.User[]>(request).ConfigureAwait(false);
            return users.Select(u => User.Create(this, u)).ToList();
        }

        /// <summary>
        /// Posts the helper's ListingObject as the payload and wraps the reply with this instance.
        /// </summary>
        internal async Task<UserPaginationResult> GetUserPaginationAsync(TrusteeListingHelper listingHelper)
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Post, $"realm/{UrlSafeRealmName}/users/pagination")
                .WithSessionKey(GetSessionToken().Token)
                .WithPayload(listingHelper.ListingObject);
            var result = await client.RetrieveLmObjectsAsync<LicenseManagerService.UserPaginationResult>(request).ConfigureAwait(false);
            return new UserPaginationResult(this, result);
        }
        
        /// <summary>
        /// Applies the same defaults as GetAllUsersListing, mutating the caller's object, before
        /// the payload is attached.
        /// </summary>
        internal async Task<List<User>> GetAllUsersListingAsync(UserListingParameters userListingParams)
        {
            if (userListingParams.NegativeFlag == 0)
            {
                userListingParams.NegativeFlag |= (int) TrusteeListingFlags.kSystemUser;
            }

            if (userListingParams.Quirks == 0)
            {
                userListingParams.Quirks = (int) UserListingQuirks.kDefaultQuirks;
            }

            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Post, $"realm/{UrlSafeRealmName}/users/searching")
                .WithSessionKey(GetSessionToken().Token)
                .WithPayload(userListingParams.Object);
            var users = await client.RetrieveLmObjectsAsync<LicenseManagerService.User[]>(request).ConfigureAwait(false);
            return users.Select(u => User.Create(this, u)).ToList();
        }

        /// <summary>
        /// Returns the operation Guid that GetUserListingPageAsync and EndUserListingAsync take.
        /// </summary>
        internal async Task<Guid> BeginUserListingAsync(UserListingParameters listingParameters)
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Post, $"realm/{UrlSafeRealmName}/users/searching/async")
                .WithSessionKey(GetSessionToken().Token)
                .WithPayload(listingParameters.Object);
            return await client.RetrieveLmObjectsAsync<Guid>(request).ConfigureAwait(false);
        }

        internal async Task EndUserListingAsync(Guid operationId)
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            // The "b" format writes the Guid in braces, 32 hex digits grouped by hyphens. The
            // DELETE targets the same resource that GetUserListingPageAsync reads.
            var request = new HttpRequestMessage(HttpMethod.Delete, string.Format("realm/{0}/users/searching/async/{1:b}", UrlSafeRealmName, operationId))
                .WithSessionKey(GetSessionToken().Token);
            // The response is only disposed; nothing is read from it.
            using (await client.SendLmRequestAsync(request).ConfigureAwait(false))
            {
            }
        }

        /// <summary>
        /// Reads one page of the asynchronous listing started by BeginUserListingAsync, using the
        /// same braced Guid path as EndUserListingAsync.
        /// </summary>
        internal async Task<List<User>> GetUserListingPageAsync(Guid opToken)
        {
            var client = HttpClientHelper.GetHttpClient(Server);
            var request = new HttpRequestMessage(HttpMethod.Get, string.Format("realm/{0}/users/searching/async/{1:b}", UrlSafeRealmName, opToken))
                .WithSessionKey(GetSessionToken().Token);
            var users = await client.RetrieveLmObjectsAsync<LicenseManagerService.User[]>(request).ConfigureAwait(false);
            return users.Select(u => User.Create(this, u)).ToList();
        }
        #endregion

        #endregion
    }

    #endregion
}
