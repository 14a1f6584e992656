// Stands in for the LFDS licence and directory server ("Obnevio Directory Server"): the /lflicmgr web service (JSON over HTTP)
// and the few /api/v3.0 routes that 005_LMO (Obnevio.LicenseManager.LMO) calls, as one loopback HTTP program.
//
// Run:    mono LicenseManagerServer.exe <port> <config.json>      (port 0 = a free one; the URL is printed on stdout)
// Config (config.sample.json):
//         {"Realms":       {"<realm>": {"MasterLicense": {<MasterLicense data object; ApplicationLimits keyed by Uuid>}}},
//          "Users":        {"<name>": "<password>"},              named sign-in (Login2/LoginObnevio/LoginLDAP/LoginRepository), in every realm
//          "WindowsUsers": ["<name>" | "*"],                      users the secur32 stand-in's token "SSPI-STANDIN:<name>" may name
//          "MetricsFile":  "<path>"}                              optional: each datacollection/metricsproxy record is appended as a JSON line
// Policy: this server never issues a licence: license/getlicense, application/register, selfuserlicenserequest, any user or device
//         carrying licences, and every master-licence
//         import, activation, reactivation and deactivation answer 403. Sign-in is a plain stand-in (no Kerberos/NTLM, no signed assertion,
//         MFA codes not checked); a wrong password is refused (401). A password-reset mail is printed on stdout instead of being sent.
// State:  in memory, per realm, with real IDs; the server's own operations leave audit records and activity events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obnevio.LicenseManager.LMO;

namespace LicenseManagerServer
{
	/// <summary>An error answer: status and the {"Message","ErrorCode"} body the client turns into an LM exception.</summary>
	class Refusal : Exception
	{
		public readonly int Status;
		public readonly string Code;
		public Refusal(int status, string message, string code = null) : base(message) { Status = status; Code = code; }
	}

	/// <summary>One request as the handlers see it.</summary>
	class Call
	{
		public HttpListenerRequest Request;
		public System.Collections.Specialized.NameValueCollection Query;
		public string Body;
		public Realm Realm;
		public Session Session;

		public string Q(string name) => Query[name];
		public int Int(string name) => int.TryParse(Q(name), out int value) ? value : throw new Refusal(400, $"Query parameter '{name}' is missing or not a number.");
		public Guid Uuid(string name) => Guid.TryParse(Q(name), out Guid value) ? value : throw new Refusal(400, $"Query parameter '{name}' is missing or not a GUID.");
		public T Read<T>() => Program.Json.Deserialize<T>(new JsonTextReader(new StringReader(Body)));
		public JObject Obj => string.IsNullOrWhiteSpace(Body) ? new JObject() : JObject.Parse(Body);
		/// <summary>Copies the fields the body carries (an update helper) onto a stored object.</summary>
		public T Merge<T>(T target) { Program.Json.Populate(new JsonTextReader(new StringReader(Body)), target); return target; }
		public string Who => Session?.User ?? "anonymous";
	}

	/// <summary>A handler result with a status other than 200.</summary>
	class Answer
	{
		public int Status;
		public object Body;
	}

	class Session
	{
		public string Token, User, Sid;
		public Realm Realm;
	}

	static class Program
	{
		public static readonly JsonSerializer Json = WebUtils.GetSerializer(); // the client's own settings (Version as string, nulls left out)
		public static readonly object Void = new object();                     // handler result: 200 with no body
		public static Config Config;
		public static readonly Dictionary<string, Realm> Realms = new Dictionary<string, Realm>(StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

		static int Main(string[] args)
		{
			if (args.Length != 2 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("usage: LicenseManagerServer.exe <port> <config.json>");
				return 2;
			}
			Config = JsonConvert.DeserializeObject<Config>(File.ReadAllText(args[1]));
			foreach (var realm in Config.Realms)
				Realms[realm.Key] = new Realm(realm.Key, realm.Value?.MasterLicense, Config.Users);
			if (port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			ClusterHosts.Add($"127.0.0.1:{port}");
			Console.WriteLine($"LicenseManagerServer listening on http://127.0.0.1:{port}/");
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				Task.Run(() => Handle(context));
			}
		}

		static void Handle(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			string path = request.Url.AbsolutePath.TrimEnd('/');
			int status = 200;
			string body = null;
			try
			{
				var call = new Call { Request = request, Query = new System.Collections.Specialized.NameValueCollection(request.QueryString), Body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd() };
				string key;
				if (path.StartsWith("/lflicmgr/", StringComparison.OrdinalIgnoreCase))
					key = request.HttpMethod + " " + path.Substring("/lflicmgr/".Length);
				else if (path.StartsWith("/api/v3.0/realm/", StringComparison.OrdinalIgnoreCase))
					key = V3Key(request.HttpMethod, path, call);
				else
					throw new Refusal(404, "Not found.");
				if (!Routes.Table.TryGetValue(key, out Func<Call, object> handler))
					throw new Refusal(key.Contains("/api/") ? 404 : 501, $"{key} is not served by this stand-in.");
				if (!Routes.Anonymous.Contains(key))
					Authorize(call);
				else if (call.Q("licensedatabase") is string realm)
					call.Realm = FindRealm(realm);
				object result;
				lock (Realms) // one request at a time: the objects are plain collections
				{
					Routes.RefuseLicenceAssignment(call);
					result = handler(call);
				}
				if (result is Answer answer)
				{
					status = answer.Status;
					result = answer.Body ?? Void;
				}
				if (result != Void)
					body = Serialize(result);
			}
			catch (Refusal refusal)
			{
				status = refusal.Status;
				body = JsonConvert.SerializeObject(new { refusal.Message, ErrorCode = refusal.Code });
			}
			catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is System.Xml.XmlException)
			{
				status = 400;
				body = JsonConvert.SerializeObject(new { ex.Message, ErrorCode = (string)null });
			}
			catch (Exception ex)
			{
				status = 500;
				body = JsonConvert.SerializeObject(new { ex.Message, ErrorCode = (string)null });
			}
			Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
			try
			{
				byte[] bytes = new UTF8Encoding(false).GetBytes(body ?? "");
				context.Response.StatusCode = status;
				context.Response.ContentType = "application/json; charset=utf-8";
				context.Response.ContentLength64 = bytes.Length;
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
			catch (Exception) { }
		}

		/// <summary>/api/v3.0/realm/{realm}/rest -> "METHOD /api/{first segment}", the realm and the remaining segments put in the query.</summary>
		static string V3Key(string method, string path, Call call)
		{
			string[] parts = path.Substring("/api/v3.0/realm/".Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
			call.Query["licensedatabase"] = parts[0];
			for (int i = 2; i < parts.Length; i++)
				call.Query["seg" + (i - 1)] = parts[i];
			return method + " /api/" + (parts.Length > 1 ? parts[1] : "");
		}

		public static string Serialize(object value)
		{
			using (var writer = new StringWriter())
			{
				Json.Serialize(writer, value);
				return writer.ToString();
			}
		}

		public static Realm FindRealm(string name)
		{
			lock (Realms)
				return name != null && Realms.TryGetValue(name, out Realm realm) ? realm : throw new Refusal(404, $"The realm '{name}' does not exist on this server.");
		}

		// The session travels as the query's sessiontoken, the X-LM-SessionToken header (v3) or the sesstoken cookie (data collection).
		static void Authorize(Call call)
		{
			string token = call.Q("sessiontoken") ?? call.Request.Headers["X-LM-SessionToken"] ?? call.Request.Cookies["sesstoken"]?.Value;
			lock (sessions)
				call.Session = token != null && sessions.TryGetValue(token, out Session session) ? session : throw new Refusal(401, "The session is not valid; sign in again.", "SessionExpired");
			call.Realm = call.Session.Realm;
			if (call.Q("licensedatabase") is string realm && !string.Equals(realm, call.Realm.Name, StringComparison.OrdinalIgnoreCase))
				throw new Refusal(401, $"The session was not issued for the realm '{realm}'.");
		}

		public static Session FindSession(string token)
		{
			lock (sessions)
				return token != null && sessions.TryGetValue(token, out Session session) ? session : null;
		}

		/// <summary>Ends the sessions of a realm that is detached.</summary>
		public static void EndSessions(Realm realm)
		{
			lock (sessions)
				foreach (string token in sessions.Where(s => s.Value.Realm == realm).Select(s => s.Key).ToList())
					sessions.Remove(token);
		}

		public static readonly List<string> ClusterHosts = new List<string>();

		/// <summary>The Windows user the secur32 stand-in's negotiation token (hex of "SSPI-STANDIN:&lt;user&gt;") names, if the configuration admits it.</summary>
		public static string WindowsUser(string hex)
		{
			if (hex == null)
				throw new Refusal(401, "Windows authentication is required: the request carries no negotiation token.");
			string token = Encoding.UTF8.GetString(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
			string user = token.StartsWith("SSPI-STANDIN:") ? token.Substring("SSPI-STANDIN:".Length) : throw new Refusal(401, "The negotiation token was not accepted.");
			if (!Config.WindowsUsers.Contains("*") && !Config.WindowsUsers.Contains(user, StringComparer.OrdinalIgnoreCase))
				throw new Refusal(401, $"The Windows user '{user}' may not sign in to this server.");
			return user;
		}

		/// <summary>A session of a known user of the realm (the caller holds the realm's lock).</summary>
		public static Session NewSession(Realm realm, string user)
		{
			var session = new Session { Token = Guid.NewGuid().ToString("N"), User = user, Realm = realm };
			session.Sid = realm.Users.Rows.Values.FirstOrDefault(u => u.Name == user)?.SIDString;
			realm.Audit(session.User, session.Sid, "Token", "STS", "Sign-in of " + user);
			lock (sessions) sessions[session.Token] = session;
			return session;
		}

		const string Sts = "http://obnevio.com/namespaces/sts", Saml2 = "urn:oasis:names:tc:SAML:2.0:assertion", SessionKey = "http://obnevio.com/identity/claims/sessionkey";

		/// <summary>
		/// POST sts/issuetoken {NegoToken, XMLBody}: the RST names the realm and either credentials, a SAML assertion this server issued,
		/// or nothing (then the NegoToken of the secur32 stand-in, hex of "SSPI-STANDIN:&lt;user&gt;", names the Windows user).
		/// Answers a JSON string: an RSTR whose SAML 2 assertion carries the session key as an attribute.
		/// </summary>
		public static object IssueToken(Call call)
		{
			JObject args = call.Obj;
			XElement rst = XElement.Parse((string)args["XMLBody"] ?? throw new Refusal(400, "The request carries no RST."));
			string Field(string name) => rst.Element(XName.Get(name, Sts))?.Value;
			Realm realm = FindRealm(Field("Realm"));
			string user;
			if (Field("Username") is string name)
			{
				user = realm.CheckPassword(name, Field("Password"), Field("Organization"));
			}
			else if (Field("FederationSamlResponse") is string assertion)
			{
				Session earlier = FindSession(XElement.Parse(assertion).Descendants(XName.Get("Attribute", Saml2))
					.FirstOrDefault(a => (string)a.Attribute("Name") == SessionKey)?.Value.Trim());
				user = earlier != null && earlier.Realm == realm ? earlier.User : throw new Refusal(401, "The SAML assertion was not issued by this server for this realm.");
			}
			else
			{
				user = WindowsUser((string)args["NegoToken"]);
				lock (realm)
					realm.WindowsUser(user);
			}
			Session session;
			lock (realm)
				session = NewSession(realm, user);
			XNamespace a = Saml2;
			var rstr = new XElement(XName.Get("RequestSecurityTokenResponse", SessionTokenFactory.TrustNamespace),
				new XElement(XName.Get("RequestedSecurityToken", SessionTokenFactory.TrustNamespace),
					new XElement(a + "Assertion", new XAttribute("ID", "_" + Guid.NewGuid().ToString("N")), new XAttribute("IssueInstant", DateTime.UtcNow.ToString("s") + "Z"),
						new XElement(a + "Issuer", call.Request.Url.Authority + "/" + realm.Name),
						new XElement(a + "Subject", new XElement(a + "NameID", user)),
						new XElement(a + "AttributeStatement",
							new XElement(a + "Attribute", new XAttribute("Name", SessionKey), new XElement(a + "AttributeValue", session.Token)),
							new XElement(a + "Attribute", new XAttribute("Name", "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name"), new XElement(a + "AttributeValue", user))))));
			return rstr.ToString(SaveOptions.DisableFormatting);
		}
	}

	class Config
	{
		public Dictionary<string, RealmConfig> Realms = new Dictionary<string, RealmConfig>();
		public Dictionary<string, string> Users = new Dictionary<string, string>();
		public List<string> WindowsUsers = new List<string>();
		public string MetricsFile;
	}

	class RealmConfig
	{
		public Obnevio.LicenseManager.LMO.LicenseManagerService.MasterLicense MasterLicense;
	}
}
