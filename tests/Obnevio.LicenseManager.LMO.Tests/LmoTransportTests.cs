using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Obnevio.LicenseManager.LMO;
using Xunit;

namespace Obnevio.LicenseManager.LMO.Tests
{
	/// <summary>A loopback HTTP listener answering each request with the handler's (status, JSON body).</summary>
	sealed class LoopbackServer : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		public readonly List<string> Requests = new List<string>();
		public string Authority { get; }

		public LoopbackServer(Func<HttpListenerRequest, string, (int, string)> handler)
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Authority = "127.0.0.1:" + port;
			listener.Prefixes.Add("http://" + Authority + "/");
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = listener.GetContext(); } catch { return; }
					string body = new StreamReader(context.Request.InputStream).ReadToEnd();
					lock (Requests) Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + body);
					var (status, json) = handler(context.Request, body);
					context.Response.StatusCode = status;
					var bytes = Encoding.UTF8.GetBytes(json ?? "");
					context.Response.ContentType = "application/json";
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					context.Response.Close();
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose() => listener.Close();
	}

	public class LmoTransportTests
	{
		const string Assertion = "<Assertion xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\"><AttributeStatement>"
			+ "<Attribute Name=\"http://obnevio.com/identity/claims/sessionkey\"><AttributeValue>sess-42</AttributeValue></Attribute></AttributeStatement></Assertion>";

		static (int, string) Common(HttpListenerRequest request, string body)
		{
			switch (request.Url.AbsolutePath)
			{
				case "/lflicmgr/licensemanager/testConnection": return (200, "true");
				case "/lflicmgr/licdb/lookupByRealmName": return (200, "{\"Name\":\"db\",\"RealmName\":\"" + request.QueryString["licensedatabase"] + "\",\"Flags\":1}");
				case "/lflicmgr/sts/issuetoken":
					var rstr = "<RequestSecurityTokenResponse xmlns=\"http://docs.oasis-open.org/ws-sx/ws-trust/200512\"><RequestedSecurityToken>" + Assertion + "</RequestedSecurityToken></RequestSecurityTokenResponse>";
					return body.Contains("alice") ? (200, Newtonsoft.Json.JsonConvert.SerializeObject(rstr)) : (401, "{\"Message\":\"bad credentials\"}");
			}
			return (0, null);
		}

		static Database SignIn(LoopbackServer lms)
		{
			var database = Server.Connect(lms.Authority, false).GetDatabaseByRealmName("realm1");
			database.Login2(new SessionTokenParameters { Username = "alice", Password = "pw" });
			return database;
		}

		[Fact]
		public void ConnectSignInAndReadMasterLicense_RoundTripsJson()
		{
			var limit = Guid.NewGuid();
			using (var lms = new LoopbackServer((request, body) =>
			{
				var answer = Common(request, body);
				if (answer.Item1 != 0) return answer;
				if (request.QueryString["sessiontoken"] != "sess-42" || request.QueryString["licensedatabase"] != "realm1")
					return (400, "{\"Message\":\"session or realm missing\"}");
				return (200, "{\"Company\":\"Acme\",\"ApplicationLimits\":{\"" + limit + "\":{\"Uuid\":\"" + limit + "\",\"ProductID\":7,\"Name\":\"Suite\"}}}");
			}))
			{
				var database = SignIn(lms);
				Assert.Equal("realm1", database.RealmName);
				Assert.False(database.IsLicenseValid);
				Assert.Equal("sess-42", database.GetSessionToken().Token);
				Assert.Contains(lms.Requests, r => r.StartsWith("POST /lflicmgr/sts/issuetoken") && r.Contains("\"NegoToken\"") == false && r.Contains("lfsts:Username"));

				var license = database.GetMasterLicense();
				Assert.Equal("Acme", license.Company);
				Assert.Equal(7, license.ApplicationLimits[limit].ProductID);
			}
		}

		[Fact]
		public void RefusedRequest_BecomesForbiddenException_AndFailedSignInBecomesInvalidSession()
		{
			using (var lms = new LoopbackServer((request, body) =>
			{
				var answer = Common(request, body);
				return answer.Item1 != 0 ? answer : (403, "{\"Message\":\"reactivation refused\"}");
			}))
			{
				var database = SignIn(lms);
				var refused = Assert.Throws<LicenseServerForbiddenException>(() => database.Reactivate());
				Assert.Equal("reactivation refused", refused.Message);

				var other = Server.Connect(lms.Authority, false).GetDatabaseByRealmName("realm1");
				Assert.Throws<LicenseSessionInvalidException>(() => other.Login2(new SessionTokenParameters { Username = "mallory", Password = "x" }));
			}
		}

		[Fact]
		public void GetUser_FallsBackToLegacyRoute_WhenServerLacksV3()
		{
			using (var lms = new LoopbackServer((request, body) =>
			{
				var answer = Common(request, body);
				if (answer.Item1 != 0) return answer;
				if (request.Url.AbsolutePath.StartsWith("/api/v3.0/")) return (404, "");
				if (request.Url.AbsolutePath != "/lflicmgr/trustee/lookupByID")
					return (400, "");
				return (200, "{\"ID\":" + request.QueryString["id"] + ",\"Name\":\"bob\",\"SIDString\":\"S-1-5-21-1\"}");
			}))
			{
				var user = SignIn(lms).GetUser(5);
				Assert.Equal("bob", user.Name);
				Assert.Contains(lms.Requests, r => r.StartsWith("GET /api/v3.0/realm/realm1/users/5"));
			}
		}
	}
}
