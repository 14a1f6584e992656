// Stands in for the routes of the LFDS licence and directory server's web service: "METHOD route" (below /lflicmgr/, matched without
// regard to case, as the client spells some routes both ways) -> handler over the realm's in-memory objects. Routes, verbs, query
// parameters and bodies are those of the call sites in 005_LMO; a route not listed answers 501 (v3 routes: 404, so the client falls
// back to the legacy route).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace LicenseManagerServer
{
	static class Routes
	{
		/// <summary>Routes that need no session (the client sends none).</summary>
		public static readonly HashSet<string> Anonymous = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"POST licensemanager/testConnection", "GET licdb/lookupByRealmName", "POST sts/issuetoken", "GET licdb/lookupDefault", "GET licdb/listall",
			"GET licdb/lookupconfiguration", "GET licdb/lookupscimserviceconfiguration", "POST licdb/refreshserviceconfiguration", "GET licensemanager/getfeatureenabled",
			"POST licensemanager/getsecuritytokenstring", "POST session/refreshsession", "POST trustee/checktokenvalid", "GET licensemanager/getlicensefeatures",
			"POST trustee/beginpasswordreset", "POST trustee/completepasswordreset", "POST licdb/create", "POST licdb/attach", "DELETE licdb/detach", "GET identityprovider/listallfederationloginoptions",
			"GET identityprovider/lookupfederationloginredirecturl", "GET identityprovider/lookupdefaultlandingurl", "GET licdb/listallpublishednamespaces", "GET /api/auth-context"
		};

		static void Audit(Call c, string auditObject, string operation, string name) => c.Realm.Audit(c.Who, c.Session?.Sid, auditObject, operation, $"{operation} {auditObject} {name}");

		/// <summary>This server issues no licence: the request is refused (403), audited as a failure and shown in the activity feed.</summary>
		static object Refuse(Call c, string what)
		{
			c.Realm?.Audit(c.Who, c.Session?.Sid, "MasterLicense", "Refused", what + " refused", true);
			c.Realm?.Event(1, what + " refused");
			throw new Refusal(403, what + " refused: this licence server stand-in issues and changes no licences.");
		}

		/// <summary>Users and devices carry licences: a body that assigns any is refused like every other licence request.</summary>
		public static void RefuseLicenceAssignment(Call c)
		{
			if (c.Body?.TrimStart().StartsWith("{") == true && c.Obj.Properties().Any(p => string.Equals(p.Name, "Licenses", StringComparison.OrdinalIgnoreCase) && p.Value is JArray licences && licences.Count > 0))
				Refuse(c, "Assigning licences");
		}

		static T Remember<T>(Call c, string auditObject, string name, T row) { Audit(c, auditObject, "Register", name); return row; }

		static object Aces(Call c, string key) => c.Realm.AcesOf(key);
		static object SetAces(Call c, string key) { Audit(c, "ACEs", "Update", key); return c.Realm.SetAces(key, JArray.Parse(c.Body)); }
		static SidAndName Sid(User u) => new SidAndName { SID = u.SIDString, Name = u.Name, Namespace = u.Namespace };
		static SidAndName Sid(Group g) => new SidAndName { SID = g.SIDString, Name = g.Name, Namespace = g.EffectiveNamespace };
		static string Decode(string encoded) => encoded == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
		static SamlSettings SamlOf(Call c, string parameter)
		{
			int id = c.Realm.Providers.Get(c.Int(parameter)).ID;
			return c.Realm.Saml.TryGetValue(id, out SamlSettings s) ? s : c.Realm.Saml[id] = new SamlSettings { ProviderID = id };
		}

		static TokenSigningCertificate Certificate(Call c) => c.Realm.Providers.Get(c.Int("providerid")).Certificates?.FirstOrDefault(x => x.Thumbprint == c.Q("thumbprint"))
			?? throw new Refusal(404, $"No certificate {c.Q("thumbprint")} on provider {c.Q("providerid")}.");

		static User Self(Call c) => c.Realm.FindUser(u => u.Name == c.Session.User, c.Session.User);

		/// <summary>trustee/register: a Trustee2 packet, ObjType 0 = user (with its EasyEncoded password), 1 = group.</summary>
		static object RegisterTrustee(Call c)
		{
			JObject packet = c.Obj;
			var flags = (UserFlags)((int?)packet["Flags"] ?? 0);
			string sid = (string)packet["SIDString"];
			if (!string.IsNullOrEmpty(sid) && (c.Realm.Users.All.Any(u => u.SIDString == sid) || c.Realm.Groups.All.Any(g => g.SIDString == sid)))
				throw new Refusal(409, $"A trustee with the SID {sid} is already registered.");
			if ((int?)packet["ObjType"] == 1)
			{
				var group = c.Read<Group>();
				group.FlagsEnum = flags;
				c.Realm.Groups.Add(group);
				group.SIDString = string.IsNullOrEmpty(group.SIDString) ? $"S-1-9-{Math.Abs(c.Realm.Name.GetHashCode()) % 100000}-{group.ID}" : group.SIDString;
				group.ContainerID = group.ContainerID == 0 ? 1 : group.ContainerID;
				group.EffectiveNamespace = group.EffectiveNamespace ?? (string)packet["Namespace"] ?? c.Realm.Name;
				c.Realm.Members[group.SIDString] = new List<string>();
				return Remember(c, "Group", group.Name, group);
			}
			var user = c.Realm.AddUser(c.Read<User>());
			user.FlagsEnum = flags;
			if ((string)packet["Password"] is string password)
				c.Realm.Passwords[user.SIDString] = Decode(password);
			return Remember(c, "User", user.Name, user);
		}

		/// <summary>trustee/update?id: a Trustee2UpdateHelper (Flags for FlagsEnum, EasyEncoded passwords).</summary>
		static object UpdateTrustee(Call c)
		{
			int id = c.Int("id");
			JObject helper = c.Obj;
			if (c.Realm.Groups.Rows.TryGetValue(id, out Group group))
			{
				c.Merge(group);
				group.FlagsEnum = (UserFlags?)(int?)helper["Flags"] ?? group.FlagsEnum;
				Audit(c, "Group", "Update", group.Name);
				return 1;
			}
			User user = c.Realm.Users.Get(id);
			if ((string)helper["Password"] is string password)
			{
				if ((string)helper["OldPassword"] is string old && c.Realm.Passwords.TryGetValue(user.SIDString, out string current) && Decode(old) != current)
					throw new Refusal(403, "The old password is incorrect.");
				c.Realm.Passwords[user.SIDString] = Decode(password);
			}
			helper.Remove("Password");
			c.Body = helper.ToString();
			c.Merge(user);
			user.FlagsEnum = (UserFlags?)(int?)helper["Flags"] ?? user.FlagsEnum;
			Audit(c, "User", "Update", user.Name);
			return 1;
		}

		static object UnregisterTrustee(Call c)
		{
			string sid = c.Q("sid");
			if (c.Realm.Groups.All.FirstOrDefault(g => g.SIDString == sid) is Group group)
			{
				c.Realm.Groups.Remove(group.ID);
				c.Realm.Members.Remove(sid);
				Audit(c, "Group", "Unregister", group.Name);
				return Program.Void;
			}
			User user = c.Realm.FindUser(u => u.SIDString == sid, "with SID " + sid);
			c.Realm.Users.Remove(user.ID);
			c.Realm.Passwords.Remove(sid);
			foreach (var members in c.Realm.Members.Values)
				members.Remove(sid);
			Audit(c, "User", "Unregister", user.Name);
			return Program.Void;
		}

		static object Trustee(Call c, int id) => c.Realm.Users.Rows.TryGetValue(id, out User u) ? u : c.Realm.Groups.Rows.TryGetValue(id, out Group g) ? (object)g
			: throw new Refusal(404, $"No trustee {id}.", Obnevio.LicenseManager.LMO.Utils.TrusteeNotFoundCode);

		static object TrusteeBySid(Call c, string sid) => c.Realm.Users.All.FirstOrDefault(u => u.SIDString == sid) ?? (object)c.Realm.Groups.All.FirstOrDefault(g => g.SIDString == sid)
			?? throw new Refusal(404, $"No trustee with SID {sid}.", Obnevio.LicenseManager.LMO.Utils.TrusteeNotFoundCode);

		static IEnumerable<object> Trustees(Call c, int? container) => c.Q("type") == "1"
			? c.Realm.Groups.All.Where(g => container == null || g.ContainerID == container).Cast<object>() : c.Realm.Users.All.Where(u => container == null || u.ContainerID == container);

		static List<SidAndName> MembershipOf(Call c, string sid) => c.Realm.Members.Where(m => m.Value.Contains(sid))
			.Select(m => Sid(c.Realm.FindGroup(g => g.SIDString == m.Key, m.Key))).ToList();

		static List<MemberAttributes> MembersOf(Call c, string groupSid) =>
			(c.Realm.Members.TryGetValue(groupSid ?? "", out var m) ? m : throw new Refusal(404, "No group " + groupSid, Obnevio.LicenseManager.LMO.Utils.TrusteeNotFoundCode))
			.Select(sid => TrusteeBySid(c, sid)).Select(t => t is User u
				? new MemberAttributes { ID = u.ID, SIDString = u.SIDString, Name = u.Name, DisplayName = u.DisplayName, AccountType = 0, Flags = (int)u.FlagsEnum, Licenses = u.Licenses, LastLoginSuccessTime = u.LastLoginSuccessTime }
				: new MemberAttributes { ID = ((Group)t).ID, SIDString = ((Group)t).SIDString, Name = ((Group)t).Name, DisplayName = ((Group)t).Name, AccountType = 1, Flags = (int)((Group)t).FlagsEnum }).ToList();

		static readonly Dictionary<Guid, List<User>> listings = new Dictionary<Guid, List<User>>();
		static readonly Dictionary<string, string> resets = new Dictionary<string, string>(); // password-reset token -> SID

		/// <summary>licdb/create and licdb/attach: a new, unlicensed realm, for the Windows user of the negotiation token.</summary>
		static object CreateRealm(Call c, bool attach)
		{
			JObject args = c.Obj;
			string user = Program.WindowsUser((string)args["NegoToken"]);
			var db = args["LicenseDB"].ToObject<LicenseDatabase>();
			string name = db.RealmName ?? db.Name;
			if (Program.Realms.ContainsKey(name))
				throw new Refusal(409, $"The realm '{name}' exists already.");
			var realm = Program.Realms[name] = new Realm(name, null, Program.Config.Users);
			realm.WindowsUser(user);
			realm.Audit(user, null, "Database", attach ? "Attach" : "Create", $"Realm {name} on {db.SQLServer}");
			return realm.Database;
		}

		static List<User> Listing(Call c)
		{
			var p = c.Read<UserListingParameters>() ?? new UserListingParameters();
			int pos = int.TryParse(c.Q("posflag"), out int q) ? q : p.PosFlag, neg = int.TryParse(c.Q("negflag"), out int n) ? n : p.NegFlag;
			return c.Realm.Users.All.Where(u => (pos == 0 || ((int)u.FlagsEnum & pos) != 0) && ((int)u.FlagsEnum & neg) == 0
				&& (p.Name == null || u.Name.IndexOf(p.Name, StringComparison.OrdinalIgnoreCase) >= 0) && (p.ContainerID == null || u.ContainerID == p.ContainerID)).ToList();
		}

		static readonly string[] LicenceChanges =
		{
			"importmasterlicense", "importmasterlicense2", "importmasterlicense3", "importmasterlicensewithmap", "activatemasterlicense", "activatemasterlicense2",
			"activatemasterlicensewithmask", "reactivatemasterlicense", "reactivatemasterlicense2", "reactivatemasterlicensewithmask", "reactivatemasterlicensewithmap",
			"useactivationkeywithmap", "retrypendingmasterlicense"
		};

		public static readonly Dictionary<string, Func<Call, object>> Table = new Dictionary<string, Func<Call, object>>(StringComparer.OrdinalIgnoreCase)
		{
			// 1. Server and realms
			["POST licensemanager/testConnection"] = c => true,
			["GET licensemanager/getfeatureenabled"] = c => new List<string>(),
			["GET licdb/lookupByRealmName"] = c => Program.FindRealm(c.Q("licensedatabase")).Database,
			["GET licdb/lookupDefault"] = c => Program.Realms.Values.First().Database,
			["GET licdb/listall"] = c => Program.Realms.Values.Select(r => r.Database).ToList(),
			["GET licdb/lookupconfiguration"] = c => Program.FindRealm(c.Q("realmname")).Database,
			["GET licdb/lookupscimserviceconfiguration"] = c => new JObject { ["RealmName"] = Program.FindRealm(c.Q("realmname")).Name, ["ScimEnabled"] = false },
			["POST licdb/refreshserviceconfiguration"] = c => Program.Void,
			["GET licdb/listallpublishednamespaces"] = c => new List<string> { c.Realm?.Name ?? Program.Realms.Values.First().Name },
			["POST licdb/lookupsettings"] = c =>
			{
				string[] keys = c.Read<string[]>();
				return c.Realm.Settings.Where(s => keys == null || keys.Contains(s.Key)).ToDictionary(s => s.Key, s => s.Value);
			},
			["PUT licdb/setsettings"] = c =>
			{
				var settings = c.Read<Dictionary<string, string>>();
				foreach (var s in settings)
					c.Realm.Settings[s.Key] = s.Value;
				Audit(c, "DatabaseSetting", "Update", string.Join(",", settings.Keys));
				return settings.Count;
			},
			["GET licdb/lookupaces"] = c => Aces(c, "database"),
			["PUT licdb/setaces"] = c => SetAces(c, "database"),
			["GET cluster/listAllHosts"] = c => Program.ClusterHosts.ToList(),
			["POST cluster/addHost"] = c => { Program.ClusterHosts.Add(c.Read<string>()); Audit(c, "Database", "Update", "cluster host " + c.Body); return Program.Void; },
			["DELETE cluster/removeHost"] = c => Program.ClusterHosts.Remove(c.Q("fqdn")) ? Program.Void : throw new Refusal(404, $"{c.Q("fqdn")} is not a host of this cluster."),
			["POST licdb/create"] = c => CreateRealm(c, false),
			["POST licdb/attach"] = c => CreateRealm(c, true),
			["DELETE licdb/detach"] = c =>
			{
				JObject args = c.Obj;
				Program.WindowsUser((string)args["NegoToken"]);
				Realm realm = Program.FindRealm((string)args["LicenseDB"]?["RealmName"]);
				Program.Realms.Remove(realm.Name);
				Program.EndSessions(realm);
				return Program.Void;
			},
			["PUT licdb/setconnectionstring"] = c => { c.Realm.Settings["ConnectionString"] = c.Q("connectionstring"); Audit(c, "DatabaseSetting", "Update", "connection string"); return Program.Void; },
			["POST licensemanager/closeOperation"] = c => { lock (listings) listings.Remove(c.Read<Guid>()); return Program.Void; },

			// 2. Sign-in and session
			["POST sts/issuetoken"] = Program.IssueToken,
			["POST session/refreshsession"] = c => Program.FindSession(c.Read<string>()) != null ? Program.Void : throw new Refusal(401, "The session has expired.", "SessionExpired"),
			["POST trustee/checktokenvalid"] = c => Program.FindSession(c.Read<string>()) != null ? Program.Void : throw new Refusal(401, "The token is not valid."),
			["POST licensemanager/getsecuritytokenstring"] = c => Program.FindSession(c.Read<string>()) is Session s ? $"<Assertion xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\"><Subject><NameID>{s.User}</NameID></Subject></Assertion>" : throw new Refusal(401, "The token is not valid."),
			["GET trustee/randompassword"] = c => Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 16),
			["POST trustee/beginpasswordreset"] = c =>
			{
				var args = c.Read<Obnevio.LicenseManager.LMO.BeginPasswordResetArgs>();
				Realm realm = Program.FindRealm(c.Q("licensedatabase"));
				User user = realm.FindUser(u => string.Equals(u.Name, args.Username, StringComparison.OrdinalIgnoreCase) && realm.Passwords.ContainsKey(u.SIDString), "named " + args.Username);
				string token = Guid.NewGuid().ToString("N");
				resets[token] = user.SIDString;
				Console.WriteLine($"password reset for {user.Name}: {args.URL}?token={token}"); // the mail the server would send
				realm.Audit(user.Name, user.SIDString, "User", "PasswordReset", "Password reset begun for " + user.Name);
				return Program.Void;
			},
			["POST trustee/completepasswordreset"] = c =>
			{
				var args = c.Read<Obnevio.LicenseManager.LMO.CompletePasswordResetArgs>();
				Realm realm = Program.FindRealm(c.Q("licensedatabase"));
				if (args.Token == null || !resets.TryGetValue(args.Token, out string sid) || !realm.Passwords.ContainsKey(sid))
					throw new Refusal(403, "The password reset token is not valid.");
				resets.Remove(args.Token);
				realm.Passwords[sid] = Decode(args.Password);
				realm.Audit(sid, sid, "User", "PasswordReset", "Password reset completed");
				return 0;
			},
			["POST trustee/setmfa"] = c => { User u = c.Realm.Users.Get(c.Int("id")); u.HasMfaSecret = true; Audit(c, "User", "Update", u.Name + " MFA secret"); return Guid.NewGuid().ToString("N").ToUpperInvariant().Substring(0, 16); },
			["PUT trustee/clearmfa"] = c => { User u = c.Realm.Users.Get(c.Int("id")); u.HasMfaSecret = false; Audit(c, "User", "Update", u.Name + " MFA secret cleared"); return Program.Void; },
			["PUT trustee/clearallmfa"] = c => { foreach (User u in c.Realm.Users.All) u.HasMfaSecret = false; Audit(c, "User", "Update", "all MFA secrets cleared"); return Program.Void; },
			["GET licensemanager/getlicensefeatures"] = c => (Program.FindRealm(c.Q("licensedatabase")).MasterLicense.Features ?? new string[0]).ToList(),

			// 3. Master-licence lifecycle: never changed by this server
			["POST license/deactivatemasterlicense"] = c => Refuse(c, "Deactivation of the master licence"),
			["GET license/lookupmasterlicenserenewalinfo"] = c => new MasterLicenseRenewalInfo { Status = (int)Obnevio.LicenseManager.LMO.LicenseRenewalStatus.Failure, RenewalTime = DateTime.UtcNow },
			["POST license/declinependingmasterlicense"] = c => new MasterLicenseRenewalInfo { Status = (int)Obnevio.LicenseManager.LMO.LicenseRenewalStatus.Declined, RenewalTime = DateTime.UtcNow },

			// 4. Licences and usage
			["GET license/getmasterlicense"] = c => c.Realm.MasterLicense,
			["GET license/getmasterlicensefile"] = c => throw new Refusal(404, "This server keeps no signed master licence file."),
			["GET license/lookupaliases"] = c => c.Realm.Aliases,
			["PUT license/setaliases"] = c => { c.Realm.Aliases = c.Read<Dictionary<Guid, string>>(); Audit(c, "MasterLicense", "Update", "aliases"); return 0; },
			["GET license/lookupusage"] = c => c.Realm.MasterLicense.UserLicenses.ToDictionary(l => l.Guid, l => c.Realm.Users.All.Count(u => u.Licenses != null && u.Licenses.Contains(l.Guid))),

			// 5. Application instances: a registration would allocate licence resources, so it is refused like every licence
			["GET application/listAll"] = c => c.Realm.Applications.Values.ToList(),
			["GET application/listByHostID"] = c => c.Realm.Applications.Values.Where(a => a.HostID == c.Int("hostID")).ToList(),
			["GET application/listByLicenseBlock"] = c => c.Realm.Applications.Values.Where(a => a.LicenseBlockUuid == c.Uuid("licenseUuid")).ToList(),
			["GET application/lookupByUuid"] = c => c.Realm.Applications.TryGetValue(c.Uuid("uuid"), out Application a) ? a : throw new Refusal(404, $"No application {c.Q("uuid")} is registered."),
			["PUT application/update"] = c =>
			{
				Application a = c.Realm.Applications.TryGetValue(c.Uuid("uuid"), out Application found) ? found : throw new Refusal(404, $"No application {c.Q("uuid")} is registered.");
				c.Merge(a);
				Audit(c, "Application", "Update", a.ApplicationUuid.ToString());
				return 0;
			},
			["DELETE application/unregister"] = c => c.Realm.Applications.Remove(c.Uuid("uuid")) ? Program.Void : throw new Refusal(404, $"No application {c.Q("uuid")} is registered."),
			["POST application/register"] = c => Refuse(c, $"Registration of an application instance of licence block {c.Read<Application>()?.LicenseBlockUuid}"),
			["POST license/getlicense"] = c => Refuse(c, "Issuing an application licence"),
			["GET application/lookupaces"] = c => Aces(c, "application:" + c.Q("uuid")),
			["PUT application/setaces"] = c => SetAces(c, "application:" + c.Q("uuid")),
			["POST datacollection/metricsproxy"] = c =>
			{
				JObject record = c.Obj;
				record["Realm"] = c.Realm.Name;
				record["User"] = c.Who;
				record["Time"] = DateTime.UtcNow;
				Console.WriteLine("metricsproxy " + record.ToString(Formatting.None));
				if (Program.Config.MetricsFile != null)
					lock (Program.Config) File.AppendAllText(Program.Config.MetricsFile, record.ToString(Formatting.None) + "\n");
				c.Realm.Event(2, $"Installed product reported: {record["CurrentlyInstalledProductName"]} {record["CurrentlyInstalledProductVersion"]}");
				return Program.Void;
			},

			// 6. Hosts and devices
			["GET host/listall"] = c => c.Realm.Hosts.All.ToList(),
			["GET host/listAllByContainer"] = c => c.Realm.Hosts.All.Where(h => h.ContainerID == c.Int("containerID")).ToList(),
			["GET host/lookupByID"] = c => c.Realm.Hosts.Get(c.Int("id")),
			["POST host/register"] = c =>
			{
				Host host = c.Realm.Hosts.Add(c.Read<Host>());
				host.ContainerID = host.ContainerID == 0 ? 1 : host.ContainerID;
				c.Realm.Event(2, $"Host {host.Name} registered (fingerprint {host.Fingerprint2 ?? host.Fingerprint1})");
				return Remember(c, "Host", host.Name, host);
			},
			["PUT host/update"] = c => { Audit(c, "Host", "Update", c.Merge(c.Realm.Hosts.Get(c.Int("id"))).Name); return 1; },
			["DELETE host/unregister"] = c =>
			{
				Host host = c.Realm.Hosts.Remove(c.Int("id"));
				c.Realm.Event(2, $"Host {host.Name} unregistered");
				Audit(c, "Host", "Unregister", host.Name);
				return Program.Void;
			},
			["GET host/lookupACEs"] = c => Aces(c, "host:" + c.Q("id")),
			["PUT host/setACEs"] = c => SetAces(c, "host:" + c.Q("id")),
			["GET device/listall"] = c => c.Realm.Devices.All.ToList(),
			["GET device/listallbycontainer"] = c => c.Realm.Devices.All.Where(d => d.ContainerID == c.Int("containerid")).ToList(),
			["GET device/lookupbyid"] = c => c.Realm.Devices.Get(c.Int("id")),
			["GET device/lookupbymac"] = c => c.Realm.Devices.All.FirstOrDefault(d => string.Equals(d.MACAddress, c.Q("macaddress"), StringComparison.OrdinalIgnoreCase)) ?? throw new Refusal(404, $"No device with MAC address {c.Q("macaddress")}."),
			["POST device/register"] = c =>
			{
				Device device = c.Realm.Devices.Add(c.Read<Device>());
				device.ContainerID = device.ContainerID == 0 ? 1 : device.ContainerID;
				return Remember(c, "Device", device.Name, device);
			},
			["PUT device/update"] = c => { Audit(c, "Device", "Update", c.Merge(c.Realm.Devices.Get(c.Int("id"))).Name); return 1; },
			["DELETE device/unregisterbyid"] = c => { Audit(c, "Device", "Unregister", c.Realm.Devices.Remove(c.Int("id")).Name); return Program.Void; },

			// 7. Containers
			["GET container/lookupByID"] = c => c.Realm.Containers.Get(c.Int("id")),
			["GET container/listAllByParentID"] = c => c.Realm.Containers.All.Where(x => (int)x["ParentID"] == c.Int("parentID")).ToList(),
			["GET container/listAll"] = c => c.Realm.Containers.All.ToList(),
			["GET selfregistration/getselfusercontainer"] = c => c.Realm.Containers.Get(Self(c).ContainerID),

			// 8. Users and 9. groups (one trustee ID space; type 0 = users, 1 = groups)
			["POST trustee/register"] = RegisterTrustee,
			["PUT trustee/update"] = UpdateTrustee,
			["DELETE trustee/unregisterbysid"] = UnregisterTrustee,
			["GET trustee/lookupByID"] = c => Trustee(c, c.Int("id")),
			["GET trustee/lookupBySID"] = c => TrusteeBySid(c, c.Q("sid")),
			["GET trustee/lookupByNameAndOrg"] = c => c.Realm.FindUser(u => string.Equals(u.Name, c.Q("name"), StringComparison.OrdinalIgnoreCase), "named " + c.Q("name")),
			["GET trustee/listall"] = c => Trustees(c, null).ToList(),
			["GET trustee/listAllByContainer"] = c => Trustees(c, c.Int("containerid")).ToList(),
			["GET trustee/listallusersex"] = c => Listing(c),
			["POST trustee/listalluserslisting"] = c => Listing(c),
			["POST trustee/beginuserlisting"] = c => { var key = Guid.NewGuid(); lock (listings) listings[key] = Listing(c); return key; },
			["GET trustee/lookupuserlistingpage"] = c => { lock (listings) return listings.TryGetValue(c.Uuid("optoken"), out var page) && listings.Remove(c.Uuid("optoken")) ? page : new List<User>(); },
			["POST trustee/userlistingpagination"] = c =>
			{
				var helper = c.Read<TrusteeListingHelper>();
				var users = c.Realm.Users.All.ToList();
				int size = helper.PageSize > 0 ? helper.PageSize : users.Count;
				return new UserPaginationResult { TotalNumber = users.Count, Users = users.Skip(Math.Max(0, helper.PageNumber) * size).Take(size).ToArray() };
			},
			["PUT trustee/unlockuser"] = c => { User u = c.Realm.Users.Get(c.Int("id")); u.Locked = false; u.UnlockTime = null; Audit(c, "User", "Unlock", u.Name); return 1; },
			["GET trustee/lookupclaims"] = c => c.Realm.Claims.TryGetValue(c.Q("sid"), out var claims) ? claims : new TrusteeClaims { StringClaims = new Dictionary<string, string[]>(), BinaryClaims = new Dictionary<string, byte[][]>() },
			["PUT trustee/setclaims"] = c => { c.Realm.Claims[c.Q("sid")] = c.Read<TrusteeClaims>(); Audit(c, "TrusteeClaims", "Update", c.Q("sid")); return 0; },
			["GET trustee/lookupattributes"] = c => c.Realm.Attributes.TryGetValue(c.Q("sid"), out var a) ? a : new TrusteeAttributes { StringAttributes = new Dictionary<string, string>(), BinaryAttributes = new Dictionary<string, byte[]>() },
			["PUT trustee/setattributes"] = c => { c.Realm.Attributes[c.Q("sid")] = c.Read<TrusteeAttributes>(); Audit(c, "TrusteeAttributes", "Update", c.Q("sid")); return 0; },
			["GET trustee/lookupACEs"] = c => Aces(c, "trustee:" + c.Q("sid")),
			["PUT trustee/setACEs"] = c => SetAces(c, "trustee:" + c.Q("sid")),
			["GET trustee/lookupGroupMembership"] = c => MembershipOf(c, c.Q("sid")),
			["GET trustee/lookupnestedgroupmembership"] = c => MembershipOf(c, c.Q("sidorname")),
			["GET trustee/lookupgroupmembers"] = c => (c.Realm.Members.TryGetValue(c.Q("sid"), out var m) ? m : throw new Refusal(404, "No group " + c.Q("sid"), Obnevio.LicenseManager.LMO.Utils.TrusteeNotFoundCode))
				.ToDictionary(sid => sid, sid => c.Realm.Users.All.FirstOrDefault(u => u.SIDString == sid)?.Name ?? c.Realm.Groups.All.FirstOrDefault(g => g.SIDString == sid)?.Name),
			["PUT trustee/setgroupmembers"] = c =>
			{
				Group g = c.Realm.FindGroup(x => x.SIDString == c.Q("sid"), c.Q("sid"));
				var members = c.Read<List<string>>();
				foreach (string sid in members)
					TrusteeBySid(c, sid);
				c.Realm.Members[g.SIDString] = members;
				Audit(c, "GroupMembers", "Update", g.Name);
				return 0;
			},

			["GET trustee/lookupmemberswithattributes"] = c => MembersOf(c, c.Q("sid")),
			["POST trustee/groupmemberpagination"] = c =>
			{
				JObject args = c.Obj;
				var helper = args["ListingHelper"]?.ToObject<TrusteeListingHelper>() ?? new TrusteeListingHelper();
				var members = MembersOf(c, (string)args["SID"]);
				int size = helper.PageSize > 0 ? helper.PageSize : Math.Max(1, members.Count);
				return new MemberPaginationResult
				{
					PageSize = size, PageNumber = helper.PageNumber, TotalNumber = members.Count, QueryKey = helper.QueryKey == Guid.Empty ? Guid.NewGuid() : helper.QueryKey,
					Members = members.Skip(Math.Max(0, helper.PageNumber) * size).Take(size).ToArray()
				};
			},
			["PUT trustee/lookuporsetsamlgroup"] = c =>
			{
				int provider = c.Realm.Providers.Get(c.Int("providerid")).ID;
				Group g = c.Realm.Groups.All.FirstOrDefault(x => x.ProviderId == provider && x.Name == c.Q("samlnameid"));
				if (g == null)
				{
					c.Body = Program.Serialize(new { Name = c.Q("samlnameid"), ObjType = 1, Flags = (int)UserFlags.SamlUser });
					g = (Group)RegisterTrustee(c);
					g.ProviderId = provider;
				}
				return g.SIDString;
			},
			["GET trustee/lookupAttributesEx"] = c =>
			{
				string account = c.Q("accountname");
				TrusteeBySid(c, account);
				var own = c.Realm.Attributes.TryGetValue(account, out var a) ? a : new TrusteeAttributes { StringAttributes = new Dictionary<string, string>(), BinaryAttributes = new Dictionary<string, byte[]>() };
				var result = new Dictionary<string, TrusteeAttributes> { [account] = own };
				foreach (SidAndName g in MembershipOf(c, account))
					if (c.Realm.Attributes.TryGetValue(g.SID, out var inherited))
						result[g.SID] = inherited;
				return result;
			},

			// 10. Self-service
			["GET selfregistration/getselfuser"] = c => Self(c),
			["GET selfregistration/getselfuserlfdsgroup"] = c => MembershipOf(c, Self(c).SIDString),
			["POST selfregistration/registerselfuser"] = c =>
			{
				var user = (User)RegisterTrustee(c);
				return new SessionToken { Token = Program.NewSession(c.Realm, user.Name).Token };
			},
			["PUT selfregistration/selfuserlicenserequest"] = c => Refuse(c, "Assigning user licences to " + Self(c).Name),
			["PUT selfregistration/setselfuserclaims"] = c => { c.Realm.Claims[Self(c).SIDString] = c.Read<TrusteeClaims>(); Audit(c, "TrusteeClaims", "Update", Self(c).Name); return 0; },
			["GET selfregistration/getselfregistrationlicenses"] = c => c.Realm.MasterLicense.UserLicenses.Where(l => c.Realm.SelfRegistrationLicenses.Contains(l.Guid)).ToList(),
			["PUT selfregistration/setselfregistrationlicenses"] = c => { c.Realm.SelfRegistrationLicenses = c.Read<Guid[]>(); Audit(c, "SelfServiceLicenses", "Update", "self-registration"); return 0; },
			["GET selfregistration/getselflicensinglicenses"] = c => c.Realm.MasterLicense.UserLicenses.Where(l => c.Realm.SelfLicensingLicenses.Contains(l.Guid)).ToList(),
			["PUT selfregistration/setselflicensinglicenses"] = c => { c.Realm.SelfLicensingLicenses = c.Read<Guid[]>(); Audit(c, "SelfServiceLicenses", "Update", "self-licensing"); return 0; },
			["GET selfregistration/getassignedlicenses"] = c => c.Realm.MasterLicense.UserLicenses.Where(l => Self(c).Licenses?.Contains(l.Guid) == true).ToList(),

			// 11. Identity providers and directory synchronisation
			["POST identityprovider/register"] = c =>
			{
				IdentityProvider p = c.Realm.Providers.Add(c.Read<IdentityProvider>());
				Audit(c, "IdentityProvider", "Register", p.Name);
				return p.ID;
			},
			["GET identityprovider/lookupByID"] = c => c.Realm.Providers.Get(c.Int("id")),
			["GET identityprovider/listAll"] = c => c.Realm.Providers.All.Where(p => c.Q("host") == null || p.Host == c.Q("host")).ToList(),
			["GET identityprovider/listByOptions"] = c => c.Realm.Providers.All.ToList(),
			["PUT identityprovider/update"] = c => { Audit(c, "IdentityProvider", "Update", c.Merge(c.Realm.Providers.Get(c.Int("id"))).Name); return 1; },
			["DELETE identityprovider/unregister"] = c => { Audit(c, "IdentityProvider", "Unregister", c.Realm.Providers.Remove(c.Int("id")).Name); return Program.Void; },
			["DELETE identityprovider/unregisterex"] = c => { Audit(c, "IdentityProvider", "Unregister", c.Realm.Providers.Remove(c.Int("id")).Name); return Program.Void; },
			["GET identityprovider/lookupaces"] = c => Aces(c, "provider:" + c.Q("id")),
			["PUT identityprovider/setaces"] = c => SetAces(c, "provider:" + c.Q("id")),
			["GET adgs/listrulesbyidentityprovider"] = c => new List<JObject>(),
			["POST adgs/executeadgs"] = c => { c.Realm.LastSync = DateTime.UtcNow; Audit(c, "ADGSRule", "Execute", "directory group synchronisation"); return Program.Void; },
			["POST adgs/getadgsstate"] = c => new ADGSState { LastAttempted = c.Realm.LastSync, State = ADGSSTATETYPE.Success },

			// 12. SAML, federation and STS
			["GET identityprovider/lookupsamlsettings"] = c => c.Realm.Saml.TryGetValue(c.Int("id"), out var s) ? s : new SamlSettings { ProviderID = c.Realm.Providers.Get(c.Int("id")).ID },
			["PUT identityprovider/setsamlsettings"] = c => { c.Realm.Saml[c.Realm.Providers.Get(c.Int("id")).ID] = c.Read<SamlSettings>(); Audit(c, "SamlSettings", "Update", c.Q("id")); return 0; },
			["PUT identityprovider/setclaimmappings"] = c => { SamlOf(c, "providerid").ClaimMappings = c.Read<ClaimMapping[]>(); Audit(c, "ClaimMappings", "Update", c.Q("providerid")); return 0; },
			["PUT identityprovider/setproxiedproviders"] = c => { SamlOf(c, "samlproviderid").ProxiedProviders = c.Read<ProxyFederatedProvider[]>(); Audit(c, "ProxyFederatedProvider", "Update", c.Q("samlproviderid")); return 0; },
			["PUT identityprovider/setsamlcontacts"] = c => { SamlOf(c, "providerid").Contacts = c.Read<SamlContact[]>(); Audit(c, "SamlSettings", "Update", c.Q("providerid") + " contacts"); return 0; },
			["POST identityprovider/registercertificate"] = c =>
			{
				var cert = c.Read<TokenSigningCertificate>();
				IdentityProvider p = c.Realm.Providers.Get(cert.ProviderID);
				if (p.Certificates?.Any(x => x.Thumbprint == cert.Thumbprint) == true)
					throw new Refusal(409, $"The certificate {cert.Thumbprint} is registered already.");
				p.Certificates = (p.Certificates ?? new TokenSigningCertificate[0]).Concat(new[] { cert }).ToArray();
				Audit(c, "TokenSigningCertificate", "Register", cert.Thumbprint);
				return 0;
			},
			["GET identityprovider/lookupCertificate"] = c => Certificate(c),
			["PUT identityprovider/updatecertificate"] = c => { Certificate(c).Notes = c.Read<TokenSigningCertificateUpdateHelper>().Notes; Audit(c, "TokenSigningCertificate", "Update", c.Q("thumbprint")); return 1; },
			["DELETE identityprovider/unregistercertificate"] = c =>
			{
				TokenSigningCertificate cert = Certificate(c);
				IdentityProvider p = c.Realm.Providers.Get(c.Int("providerid"));
				p.Certificates = p.Certificates.Where(x => x != cert).ToArray();
				Audit(c, "TokenSigningCertificate", "Unregister", cert.Thumbprint);
				return Program.Void;
			},
			["GET identityprovider/listallfederationloginoptions"] = c => Program.FindRealm(c.Q("licensedatabase")).Providers.All.Where(p => p.IdentityProviderType == (int)IdentityProviderType.SAML)
				.Select(p => new JObject { ["ProviderID"] = p.ID, ["Name"] = p.Name }).ToList(),
			["GET sts/listAll"] = c => c.Realm.Sts.All.ToList(),
			["GET sts/lookupByID"] = c => c.Realm.Sts.Get(c.Int("id")),
			["POST sts/register"] = c => { STSSettings s = c.Realm.Sts.Add(c.Read<STSSettings>()); Audit(c, "STS", "Register", s.DisplayName); return s.ID; },
			["PUT sts/update"] = c => { Audit(c, "STS", "Update", c.Merge(c.Realm.Sts.Get(c.Int("id"))).DisplayName); return 1; },
			["DELETE sts/unregister"] = c => { Audit(c, "STS", "Unregister", c.Realm.Sts.Remove(c.Int("id")).DisplayName); return Program.Void; },
			["GET sts/listallstshosts"] = c => c.Realm.Sts.All.ToDictionary(s => s.ID, s => (s.HostAliases ?? new string[0]).Select(h => new JObject { ["HostName"] = h }).ToList()),

			// 13. SCIM
			["GET identityprovider/lookupscimsettings"] = c => c.Realm.Scim.TryGetValue(c.Int("providerid"), out var s) ? s : new ScimSettings { ProviderID = c.Realm.Providers.Get(c.Int("providerid")).ID },
			["PUT identityprovider/setscimsettings"] = c => { c.Realm.Scim[c.Realm.Providers.Get(c.Int("providerid")).ID] = c.Read<ScimSettings>(); Audit(c, "ScimSettings", "Update", c.Q("providerid")); return 0; },
			["PUT identityprovider/setscimcredentials"] = c => { c.Realm.Providers.Get(c.Int("providerid")); Audit(c, "ScimCredentials", "Update", c.Q("providerid")); return 0; },

			// 14. Claim and attribute definitions
			["POST propertydefinition/registerClaimDefinition"] = c => { var d = c.Realm.ClaimDefinitions.Add(c.Read<ClaimDefinition>()); Audit(c, "ClaimDefinition", "Register", d.URI); return d.ID; },
			["GET propertydefinition/lookupClaimDefinition"] = c => c.Realm.ClaimDefinitions.All.FirstOrDefault(d => d.URI == c.Q("uri")) ?? throw new Refusal(404, "No claim definition " + c.Q("uri")),
			["GET propertydefinition/listAllClaimDefinitions"] = c => c.Realm.ClaimDefinitions.All.ToList(),
			["GET propertydefinition/lookupClaimDefinitionACEs"] = c => Aces(c, "claim:" + c.Q("uri")),
			["PUT propertydefinition/setClaimDefinitionACEs"] = c => SetAces(c, "claim:" + c.Q("uri")),
			["GET propertydefinition/lookupTrusteeAttributeDefinitionACEs"] = c => Aces(c, "attribute:" + c.Q("uri")),
			["PUT propertydefinition/setTrusteeAttributeDefinitionACEs"] = c => SetAces(c, "attribute:" + c.Q("uri")),
			["DELETE propertydefinition/unregisterClaimDefinition"] = c => { var d = c.Realm.ClaimDefinitions.All.First(x => x.URI == c.Q("uri")); c.Realm.ClaimDefinitions.Remove(d.ID); Audit(c, "ClaimDefinition", "Unregister", d.URI); return Program.Void; },
			["POST propertydefinition/registerTrusteeAttributeDefinition"] = c => { var d = c.Realm.AttributeDefinitions.Add(c.Read<AttributeDefinition>()); Audit(c, "AttributeDefinition", "Register", d.URI); return d.ID; },
			["GET propertydefinition/lookupTrusteeAttributeDefinition"] = c => c.Realm.AttributeDefinitions.All.FirstOrDefault(d => d.URI == c.Q("uri")) ?? throw new Refusal(404, "No attribute definition " + c.Q("uri")),
			["GET propertydefinition/listAllTrusteeAttributeDefinitions"] = c => c.Realm.AttributeDefinitions.All.ToList(),
			["DELETE propertydefinition/unregisterTrusteeAttributeDefinition"] = c => { var d = c.Realm.AttributeDefinitions.All.First(x => x.URI == c.Q("uri")); c.Realm.AttributeDefinitions.Remove(d.ID); Audit(c, "AttributeDefinition", "Unregister", d.URI); return Program.Void; },

			// 15. Mail servers and templates
			["POST mailnotification/registerserver"] = c => { var m = c.Realm.MailServers.Add(c.Obj["MailServer"].ToObject<MailServer>()); Audit(c, "MailServer", "Register", m.Name); return m.ID; },
			["GET mailnotification/lookupserverbyid"] = c => c.Realm.MailServers.Get(c.Int("id")),
			["GET mailnotification/listallservers"] = c => c.Realm.MailServers.All.ToList(),
			["PUT mailnotification/updateserver"] = c => { Audit(c, "MailServer", "Update", c.Merge(c.Realm.MailServers.Get(c.Int("id"))).Name); return 1; },
			["DELETE mailnotification/unregisterserver"] = c => { Audit(c, "MailServer", "Unregister", c.Realm.MailServers.Remove(c.Int("id")).Name); return Program.Void; },
			["POST mailnotification/registerserverwithaces"] = c =>
			{
				JObject args = c.Obj;
				var m = c.Realm.MailServers.Add(args["MailServer"].ToObject<MailServer>());
				c.Realm.SetAces("mailserver:" + m.ID, (JArray)args["ACEs"] ?? new JArray());
				Audit(c, "MailServer", "Register", m.Name);
				return m.ID;
			},
			["GET mailnotification/lookupmailserveraces"] = c => Aces(c, "mailserver:" + c.Realm.MailServers.Get(c.Int("id")).ID),
			["PUT mailnotification/setmailserveraces"] = c => SetAces(c, "mailserver:" + c.Realm.MailServers.Get(c.Int("id")).ID),
			["POST mailnotification/registertemplatewithaces"] = c =>
			{
				JObject args = c.Obj;
				var t = c.Realm.Templates.Add(args["Template"].ToObject<MailNotificationTemplate>());
				c.Realm.SetAces("template:" + t.ID, (JArray)args["ACEs"] ?? new JArray());
				Audit(c, "MailNotificationTemplate", "Register", t.Name);
				return t.ID;
			},
			["GET mailnotification/lookuptemplateaces"] = c => Aces(c, "template:" + c.Realm.Templates.Get(c.Int("id")).ID),
			["PUT mailnotification/settemplateaces"] = c => SetAces(c, "template:" + c.Realm.Templates.Get(c.Int("id")).ID),
			["POST mailnotification/registertemplate"] = c => { var t = c.Realm.Templates.Add(c.Read<MailNotificationTemplate>()); Audit(c, "MailNotificationTemplate", "Register", t.Name); return t.ID; },
			["GET mailnotification/lookuptemplatebyid"] = c => c.Realm.Templates.Get(c.Int("id")),
			["GET mailnotification/listalltemplates"] = c => c.Realm.Templates.All.ToList(),
			["PUT mailnotification/updatetemplate"] = c => { Audit(c, "MailNotificationTemplate", "Update", c.Merge(c.Realm.Templates.Get(c.Int("id"))).Name); return 1; },
			["DELETE mailnotification/unregistertemplate"] = c => { Audit(c, "MailNotificationTemplate", "Unregister", c.Realm.Templates.Remove(c.Int("id")).Name); return Program.Void; },

			// 16. Audit
			["POST audit/getauditreport"] = c =>
			{
				var q = c.Read<AuditQueryHelper>();
				var events = c.Realm.AuditLog.Where(e => (q.IncludeFailureEvent != false || !(bool)e["IsFailureEvent"]) && (q.OperatorSID == null || (string)e["SID"] == q.OperatorSID)
					&& (q.StartTime == default || (DateTime)e["EventTime"] >= q.StartTime) && (q.EndTime == default || (DateTime)e["EventTime"] <= q.EndTime)).ToList();
				if (!q.AscendingTimeOrder)
					events.Reverse();
				int size = q.PageSize > 0 ? q.PageSize : events.Count;
				return new JObject { ["TotalSize"] = events.Count, ["Events"] = new JArray(events.Skip(Math.Max(0, q.PageNumber) * size).Take(size)) };
			},
			["GET audit/lookupconfig"] = c => c.Realm.AuditConfig,
			["PUT audit/setconfig"] = c => { c.Realm.AuditConfig = c.Read<AuditConfig>(); Audit(c, "AuditConfig", "Update", "audit"); return 0; },
			["PUT audit/trimRecords"] = c => { c.Realm.AuditLog.RemoveAll(e => (DateTime)e["EventTime"] < DateTime.UtcNow.AddDays(-1)); c.Realm.AuditConfig.LastTrimTime = DateTime.UtcNow; return Program.Void; },
			["GET audit/listoperators"] = c => c.Realm.AuditLog.Select(e => new SidAndName { SID = (string)e["SID"], Name = (string)e["Name"] }).GroupBy(s => s.Name).Select(g => g.First()).ToList(),
			["GET audit/listeventtypesettings"] = c => c.Realm.EventTypeSettings,
			["PUT audit/seteventtypesettings"] = c =>
			{
				foreach (var s in c.Read<Dictionary<int, EventTypeSetting>>())
					c.Realm.EventTypeSettings[s.Key] = s.Value;
				Audit(c, "EventTypeSetting", "Update", "event types");
				return 0;
			},

			// 17. Activity feed
			["GET activityevent/lookupCurrentID"] = c => c.Realm.Activity.Count,
			["GET activityevent/lookupByID"] = c => c.Realm.Activity.FirstOrDefault(e => (int)e["ID"] == c.Int("eventID")) ?? throw new Refusal(404, "No activity event " + c.Q("eventID")),
			["GET activityevent/listByLimitAndMask"] = c => c.Realm.Activity.Where(e => ((int)e["EventClass"] & c.Int("classMask")) != 0).Reverse().Take(c.Int("countLimit")).ToList(),
			["GET activityevent/listSinceID"] = c => c.Realm.Activity.Where(e => (int)e["ID"] > c.Int("eventID") && ((int)e["EventClass"] & c.Int("classMask")) != 0).Take(c.Int("countLimit")).ToList(),
			["POST activityevent/createrelicensingevent"] = c => c.Realm.Event(4, $"Relicensing requested by {c.Who}"),

			// v3 routes: the realm's sign-in options, synchronisation jobs (run at once here) and data collection (RecordApplicationLogin)
			["GET /api/auth-context"] = c => new JObject
			{
				["Organizations"] = new JArray(Program.FindRealm(c.Q("licensedatabase")).Name), ["Federations"] = new JArray(),
				["MfaEnabled"] = false, ["WinAuthEnabled"] = Program.Config.WindowsUsers.Count > 0
			},
			["POST /api/sync"] = c => { c.Realm.LastSync = DateTime.UtcNow; Audit(c, "ADGSRule", "Execute", "directory synchronisation"); return new Answer { Status = 202 }; },
			["POST /api/scim-licensing"] = c => { c.Realm.LastScimSync = DateTime.UtcNow; Audit(c, "ScimSettings", "Execute", "SCIM licensing synchronisation"); return new Answer { Status = 202 }; },
			["GET /api/scim-licensing"] = c => c.Q("seg1") == null ? new JObject { ["LastAttempted"] = c.Realm.LastScimSync, ["State"] = 0 }
				: (object)c.Realm.Groups.All.Where(g => g.ProviderId == c.Int("seg1") && (g.FlagsEnum & UserFlags.ManagedByScim) != 0).ToArray(),
			["POST /api/data-collection"] = c => { c.Realm.Event(2, $"Application sign-in recorded: {c.Body}"); return Program.Void; },
		};

		static Routes()
		{
			foreach (string route in LicenceChanges)
				Table["POST license/" + route] = c => Refuse(c, "Changing the master licence");
			Table["POST license/importmasterlicense"] = c => Refuse(c, "Import of a master licence");
			Table["POST license/reactivatemasterlicense"] = c => Refuse(c, "Reactivation of the master licence");
		}
	}
}
