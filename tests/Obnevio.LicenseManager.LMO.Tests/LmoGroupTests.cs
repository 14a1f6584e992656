using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Obnevio.LicenseManager.LMO;
using Xunit;

namespace Obnevio.LicenseManager.LMO.Tests
{
	/// <summary>The licence-server stand-in (stubs/LicenseManagerServer) started as its own process on a free loopback port.</summary>
	public sealed class StandInServer : IDisposable
	{
		/// <summary>
		/// UUID of the only application limit in the config written below; the tests look it up by
		/// this value.
		/// </summary>
		public static readonly Guid Limit = new Guid("0b8f3c2e-4a1d-4e55-9a0e-3f7c1d2b6a10");
		readonly Process process;
		public readonly List<string> Output = new List<string>();
		/// <summary>
		/// A fresh folder per fixture instance, deleted in Dispose.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "lms-" + Guid.NewGuid().ToString("N"));
		public string Authority { get; }

		public StandInServer()
		{
			Directory.CreateDirectory(folder);
			string config = Path.Combine(folder, "config.json");
			File.WriteAllText(config, "{\"Realms\":{\"realm1\":{\"MasterLicense\":{\"Company\":\"Acme\",\"ApplicationLimits\":{\"" + Limit
				+ "\":{\"ProductID\":30,\"Name\":\"Web Client\",\"Version\":\"11.0\"}}}}},\"Users\":{\"alice\":\"secret\"},\"WindowsUsers\":[\"*\"]}");
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseManagerServer.exe");
			// Port 0 lets the server pick a free port. The address it got comes back as its first
			// line of output.
			process = Process.Start(new ProcessStartInfo(exe, "0 \"" + config + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
			// Blocks until the server prints its first line. Null means it exited without printing
			// one.
			string line = process.StandardOutput.ReadLine();
			if (line == null)
			{
				process.Kill();
				throw new InvalidOperationException("The licence-server stand-in did not start.");
			}
			Authority = new Uri(line.Substring(line.IndexOf("http://", StringComparison.Ordinal))).Authority;
			// The rest of the output is drained on a background thread so the pipe never fills,
			// and tests can search it, e.g. for the reset mail. Being a background thread, it does
			// not keep the test run alive.
			new System.Threading.Thread(() =>
			{
				for (string next; (next = process.StandardOutput.ReadLine()) != null;)
					lock (Output) Output.Add(next);
			}) { IsBackground = true }.Start();
		}

		public Database SignIn()
		{
			var database = Server.Connect(Authority, false).GetDatabaseByRealmName("realm1");
			database.LoginObnevio(null, "alice", "secret");
			return database;
		}

		public void Dispose()
		{
			// Kill throws InvalidOperationException once the process has exited. That is ignored
			// so the folder is still deleted.
			try { process.Kill(); } catch (InvalidOperationException) { }
			process.Dispose();
			Directory.Delete(folder, true);
		}
	}

	/// <summary>One call of each group of the library's public API, through the library against the licence-server stand-in.</summary>
	public class LmoGroupTests : IClassFixture<StandInServer>
	{
		readonly StandInServer lms;
		readonly Database db;
		/// <summary>
		/// xUnit makes a new class instance per test, so every test gets its own eight-character
		/// stamp. That keeps names unique on the one shared server.
		/// </summary>
		readonly string stamp = Guid.NewGuid().ToString("N").Substring(0, 8);

		public LmoGroupTests(StandInServer lms)
		{
			this.lms = lms;
			// Each test signs in on a session of its own.
			db = lms.SignIn();
		}

		[Fact]
		public void ServersAndRealms_ListsTheRealmAndKeepsSettings()
		{
			var server = Server.Connect(lms.Authority, false);
			Assert.Equal(new[] { "realm1" }, server.GetAllDatabases().Select(d => d.RealmName));
			Assert.Throws<LMServerException>(() => server.GetDatabaseByRealmName("nowhere"));
			db.SetSettings(new Dictionary<string, string> { ["k" + stamp] = "v" });
			Assert.Equal("v", db.GetSettings(new List<string> { "k" + stamp })["k" + stamp]);
			var created = Database.Create(new DatabaseSpec { Server = server, DatabaseName = "r" + stamp, SQLServerName = "sql" });
			Assert.False(created.IsLicenseValid);
			created.LoginWindows();
			// The detached realm is no longer found by name.
			Assert.Equal(0, created.Detach(0));
			Assert.Throws<LMServerException>(() => server.GetDatabaseByRealmName("r" + stamp));
		}

		[Fact]
		public void SignIn_RefusesWrongPassword_AndAcceptsWindowsSignIn()
		{
			var other = Server.Connect(lms.Authority, false).GetDatabaseByRealmName("realm1");
			// A wrong password gives a session-invalid error, not a forbidden one.
			Assert.Throws<LicenseSessionInvalidException>(() => other.LoginObnevio(null, "alice", "wrong"));
			other.LoginWindows();
			Assert.Equal(Environment.UserName, other.GetSelfUser().Name);
			Assert.True(other.RefreshSession());
			Assert.True(other.GetAuthenticationContextSync().WinAuthEnabled);
		}

		[Fact]
		public void PasswordReset_TokenFromTheServersMailSetsANewPassword()
		{
			var user = ObnevioUser.Create(db);
			user.Name = "r" + stamp;
			user.Password = "old";
			user.Register();
			var anonymous = Server.Connect(lms.Authority, false).GetDatabaseByRealmName("realm1");
			anonymous.BeginPasswordReset(user.Name, null, "http://reset");
			string mail;
			// Locked because the reader thread adds lines concurrently. Last takes the newest mail
			// for this user.
			lock (lms.Output) mail = lms.Output.Last(l => l.StartsWith("password reset for " + user.Name));
			// Adding 6 skips "token=", so the token is the rest of the line.
			Assert.Equal(0, anonymous.CompletePasswordReset(mail.Substring(mail.IndexOf("token=", StringComparison.Ordinal) + 6), "new"));
			anonymous.LoginObnevio(null, user.Name, "new");
			// Any token not issued by the server is refused as forbidden.
			Assert.Throws<LicenseServerForbiddenException>(() => anonymous.CompletePasswordReset("used-or-unknown", "x"));
		}

		[Fact]
		public void MasterLicenceLifecycle_IsRefused()
		{
			Assert.Throws<LicenseServerForbiddenException>(() => db.Reactivate());
			Assert.Throws<LicenseServerForbiddenException>(() => db.ImportMasterLicense(new byte[] { 1, 2, 3 }));
			Assert.Throws<LicenseServerForbiddenException>(() => db.Activate("KEY-1"));
		}

		[Fact]
		public void Licences_MasterLicenceCarriesItsApplicationLimits()
		{
			ApplicationLimit limit = db.GetApplicationLimitByUuid(StandInServer.Limit);
			Assert.Equal(30, limit.ProductID);
			Assert.True(limit.CanLicenseVersion(new Version(11, 0)));
			Assert.Throws<LicenseServerForbiddenException>(() => limit.GetLicense(new Version(11, 0), LicenseType.LT_MAINTENANCE));
		}

		[Fact]
		public void ApplicationInstances_RegistrationRefused_NothingRegistered()
		{
			var app = Application.Create(db, StandInServer.Limit);
			Assert.Throws<LicenseServerForbiddenException>(() => app.Register());
			Assert.Empty(db.GetRegisteredApplicationsByLimit(db.GetApplicationLimitByUuid(StandInServer.Limit)));
			Assert.Throws<LMServerException>(() => db.GetRegisteredApplication(Guid.NewGuid()));
		}

		[Fact]
		public void Hosts_RegisterStoresFingerprint_UpdateAndUnregister()
		{
			var host = Host.Create(db);
			host.Name = "host-" + stamp;
			host.Fingerprint2 = "FP-" + stamp;
			host.Register();
			Assert.Equal("FP-" + stamp, db.GetHost(host.ID).Fingerprint2);
			host.Comments = "moved";
			host.Update();
			Assert.Equal("moved", db.GetAllHosts().Single(h => h.ID == host.ID).Comments);
			host.Unregister();
			Assert.DoesNotContain(db.GetAllHosts(), h => h.ID == host.ID);
		}

		[Fact]
		public void Devices_RegisterAndFindByMac()
		{
			var device = Device.Create(db);
			device.Name = "dev-" + stamp;
			device.MACAddress = stamp;
			device.Register();
			Assert.Equal(device.ID, db.GetDevice(stamp).ID);
		}

		[Fact]
		public void Containers_RootHoldsTheTree()
		{
			Assert.NotNull(db.GetRootContainer());
			// Exactly one container has parent 0.
			Assert.Single(db.GetContainersByParent(0));
			Assert.Throws<LMServerException>(() => db.GetContainer(999));
		}

		[Fact]
		public void Users_RegisteredUserSignsInWithItsPassword_AndIsFoundAfterV3Fallback()
		{
			var user = ObnevioUser.Create(db);
			user.Name = "u" + stamp;
			user.Password = "pw" + stamp;
			user.Register();
			Assert.Equal(user.Name, db.GetUser(user.ID).Name);
			var other = Server.Connect(lms.Authority, false).GetDatabaseByRealmName("realm1");
			other.LoginObnevio(null, user.Name, "pw" + stamp);
			Assert.Equal(user.Name, other.GetSelfUser().Name);
			user.Licenses = new[] { Guid.NewGuid() };
			Assert.Throws<LicenseServerForbiddenException>(() => user.Update()); // no licence is ever assigned
			user.Unregister();
			// After unregistering, a lookup by SID no longer finds the trustee.
			Assert.Throws<LicenseServerTrusteeNotFoundException>(() => db.GetUser(user.SIDString));
		}

		[Fact]
		public void Groups_MembersAreKept()
		{
			var group = Group.Create(db);
			group.Name = "g" + stamp;
			group.Register();
			string alice = db.GetSelfUser().SIDString;
			group.SetMembers(new List<string> { alice });
			// Members come back keyed by SID, with the user name as value.
			Assert.Equal("alice", group.GetMembers()[alice]);
			Assert.Contains(db.GetAllGroups(), g => g.Name == group.Name);
		}

		[Fact]
		public void SelfService_SelfUserIsTheSignedInUser()
		{
			Assert.Equal("alice", db.GetSelfUser().Name);
			Assert.Empty(db.GetSelfRegistrationLicenses());
		}

		[Fact]
		public void IdentityProviders_RegisterUpdateUnregister()
		{
			var provider = IdentityProvider.Create(db);
			provider.Name = "idp" + stamp;
			provider.Register();
			provider.Host = "ldap.example";
			provider.Update();
			Assert.Equal("ldap.example", db.GetIdentityProvider(provider.ID).Host);
			provider.Unregister();
			Assert.DoesNotContain(db.GetAllIdentityProviders(), p => p.ID == provider.ID);
		}

		[Fact]
		public void SecurityTokenServices_RegisterAndList()
		{
			var sts = SecurityTokenService.Create(db);
			sts.DisplayName = "sts" + stamp;
			sts.Register();
			Assert.Equal("sts" + stamp, db.GetSecurityTokenService(sts.ID).DisplayName);
		}

		[Fact]
		public void Scim_SettingsAreStoredPerProvider()
		{
			var provider = IdentityProvider.Create(db);
			provider.Name = "scim" + stamp;
			provider.Register();
			provider.SetScimSettings(new ScimSettings { ProviderID = provider.ID, ScimEnabled = true, BaseUrl = "https://scim/" + stamp });
			Assert.Equal("https://scim/" + stamp, provider.GetScimSettings().BaseUrl);
			Assert.True(db.StartScimLicensingSync());
			Assert.Empty(provider.GetScimImportedGroups());
		}

		[Fact]
		public void ClaimDefinitions_RegisterAndLookUp()
		{
			var claim = ClaimDefinition.Create(db);
			claim.URI = "http://claims/" + stamp;
			claim.Register();
			Assert.Equal(claim.ID, db.GetClaimDefinition("http://claims/" + stamp).ID);
		}

		[Fact]
		public void MailServers_RegisterAndLookUp()
		{
			var mail = MailServer.Create(db);
			mail.Name = "mail" + stamp;
			mail.Host = "smtp.example";
			mail.Register();
			Assert.Equal("smtp.example", db.GetMailServer(mail.ID).Host);
		}

		[Fact]
		public void Audit_ServerOperationsLeaveRecords()
		{
			// Only growth is checked, since other tests on the shared server also add audit
			// records.
			int before = AuditQuery.CreateAuditQuery(db).GetReport().TotalSize;
			var host = Host.Create(db);
			host.Name = "audited-" + stamp;
			host.Register();
			Assert.True(AuditQuery.CreateAuditQuery(db).GetReport().TotalSize > before);
		}

		[Fact]
		public void ActivityFeed_RelicensingEventIsListed()
		{
			db.CreateRelicensingEvent();
			int current = db.GetCurrentActivityEventID();
			Assert.NotNull(db.GetActivityEventByID(current));
			Assert.NotEmpty(db.GetActivityEvents(4, 10));
		}
	}
}
