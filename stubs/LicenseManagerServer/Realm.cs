// Stands in for one LFDS realm (licence database) of the licence and directory server: its objects held in memory with real IDs,
// the master licence from the configuration, and the audit records and activity events the server's own operations leave.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Obnevio.LicenseManager.LMO.LicenseManagerService;

namespace LicenseManagerServer
{
	/// <summary>Rows with IDs the table hands out (1, 2, ...).</summary>
	class Table<T>
	{
		readonly Func<T, int> id;
		readonly Action<T, int> setId;
		readonly string kind;
		public readonly SortedDictionary<int, T> Rows = new SortedDictionary<int, T>();
		public Func<int> NextId;

		public Table(string kind, Func<T, int> id, Action<T, int> setId)
		{
			int next = 1;
			this.kind = kind;
			this.id = id;
			this.setId = setId;
			NextId = () => next++;
		}

		public T Add(T row)
		{
			setId(row, NextId());
			Rows[id(row)] = row;
			return row;
		}

		public T Get(int key) => Rows.TryGetValue(key, out T row) ? row : throw new Refusal(404, $"{kind} {key} does not exist.");
		public T Remove(int key) { T row = Get(key); Rows.Remove(key); return row; }
		public IEnumerable<T> All => Rows.Values;
	}

	class Realm
	{
		public readonly string Name;
		public MasterLicense MasterLicense;
		public readonly Table<JObject> Containers = new Table<JObject>("Container", c => (int)c["ID"], (c, i) => c["ID"] = i);
		public readonly Table<Host> Hosts = new Table<Host>("Host", h => h.ID, (h, i) => h.ID = i);
		public readonly Dictionary<Guid, Application> Applications = new Dictionary<Guid, Application>();
		public readonly Table<Device> Devices = new Table<Device>("Device", d => d.ID, (d, i) => d.ID = i);
		public readonly Table<User> Users = new Table<User>("User", u => u.ID, (u, i) => u.ID = i);
		public readonly Table<Group> Groups = new Table<Group>("Group", g => g.ID, (g, i) => g.ID = i);
		public readonly Dictionary<string, string> Passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // SID -> password
		public readonly Dictionary<string, List<string>> Members = new Dictionary<string, List<string>>();                       // group SID -> member SIDs
		public readonly Dictionary<string, TrusteeClaims> Claims = new Dictionary<string, TrusteeClaims>();
		public readonly Dictionary<string, TrusteeAttributes> Attributes = new Dictionary<string, TrusteeAttributes>();
		public readonly Table<IdentityProvider> Providers = new Table<IdentityProvider>("Identity provider", p => p.ID, (p, i) => p.ID = i);
		public readonly Dictionary<int, SamlSettings> Saml = new Dictionary<int, SamlSettings>();
		public readonly Dictionary<int, ScimSettings> Scim = new Dictionary<int, ScimSettings>();
		public readonly Table<STSSettings> Sts = new Table<STSSettings>("Security token service", s => s.ID, (s, i) => s.ID = i);
		public readonly Table<AttributeDefinition> AttributeDefinitions = new Table<AttributeDefinition>("Attribute definition", d => d.ID, (d, i) => d.ID = i);
		public readonly Table<ClaimDefinition> ClaimDefinitions = new Table<ClaimDefinition>("Claim definition", d => d.ID, (d, i) => d.ID = i);
		public readonly Table<MailServer> MailServers = new Table<MailServer>("Mail server", m => m.ID, (m, i) => m.ID = i);
		public readonly Table<MailNotificationTemplate> Templates = new Table<MailNotificationTemplate>("Mail template", t => t.ID, (t, i) => t.ID = i);
		public readonly Dictionary<string, JArray> ACEs = new Dictionary<string, JArray>();        // "<kind>:<key>" -> entries
		public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
		public Dictionary<Guid, string> Aliases = new Dictionary<Guid, string>();
		public Guid[] SelfRegistrationLicenses = new Guid[0], SelfLicensingLicenses = new Guid[0];
		public AuditConfig AuditConfig = new AuditConfig { EnableRecording = true, ExpirationPeriod = 1, FrequencyPeriod = 1 };
		public readonly Dictionary<int, EventTypeSetting> EventTypeSettings = new Dictionary<int, EventTypeSetting>();
		public readonly List<JObject> AuditLog = new List<JObject>();
		public readonly List<JObject> Activity = new List<JObject>();
		public DateTime? LastSync, LastScimSync;
		static readonly List<string> auditObjects = new List<string>(), auditEvents = new List<string>();

		public Realm(string name, MasterLicense license, Dictionary<string, string> users)
		{
			Name = name;
			MasterLicense = Complete(license ?? new MasterLicense());
			Containers.Add(new JObject { ["Name"] = "Root", ["ParentID"] = 0, ["Comments"] = "" });
			Users.NextId = Groups.NextId = Trustees(); // users and groups share one ID space
			foreach (var user in users)
				Passwords[AddUser(new User { Name = user.Key, FlagsEnum = UserFlags.ObnevioUser }).SIDString] = user.Value;
		}

		Func<int> Trustees()
		{
			int next = 1;
			return () => next++;
		}

		/// <summary>Fills what the configuration left out with empty collections, as a server always sends them.</summary>
		static MasterLicense Complete(MasterLicense m)
		{
			if (m.SiteGuid == Guid.Empty) m.SiteGuid = Guid.NewGuid();
			m.LicenseTypeOrder = m.LicenseTypeOrder ?? new Guid[0];
			m.DomainNames = m.DomainNames ?? new string[0];
			m.NamedUserLicenses = m.NamedUserLicenses ?? new Dictionary<Guid, int>();
			m.UserLicenseNames = m.UserLicenseNames ?? new Dictionary<Guid, string>();
			m.Restrictions = m.Restrictions ?? new Dictionary<Guid, string[]>();
			m.Features = m.Features ?? new string[0];
			m.PublicPortalBlockSizeToGuidMap = m.PublicPortalBlockSizeToGuidMap ?? new Dictionary<Guid, Dictionary<int, Guid>>();
			m.TalliedFeatureNameToGuidMap = m.TalliedFeatureNameToGuidMap ?? new Dictionary<Guid, Dictionary<string, Guid>>();
			m.TalliedFeatureGuidToNameMap = m.TalliedFeatureGuidToNameMap ?? new Dictionary<Guid, Dictionary<Guid, string>>();
			m.ApplicationLimits = m.ApplicationLimits ?? new Dictionary<Guid, ApplicationLimit>();
			m.KeyedConcurrentLicenses = m.KeyedConcurrentLicenses ?? new KeyedConcurrentLicense[0];
			m.UserLicenses = m.UserLicenses ?? new UserLicense[0];
			foreach (var limit in m.ApplicationLimits)
			{
				limit.Value.Uuid = limit.Key;
				limit.Value.SubscriptionProtocols = limit.Value.SubscriptionProtocols ?? new SubscriptionProtocol[0];
				limit.Value.PooledResources = limit.Value.PooledResources ?? new Dictionary<Guid, int>();
			}
			return m;
		}

		/// <summary>The realm's licence database record; its licence counts as valid while the master licence grants anything.</summary>
		public LicenseDatabase Database => new LicenseDatabase
		{
			Name = Name, RealmName = Name, SQLServer = "", DBMSType = 0,
			Flags = MasterLicense.ApplicationLimits.Count > 0 || MasterLicense.UserLicenses.Length > 0 ? 0 : (int)Obnevio.LicenseManager.LMO.LicenseDatabaseFlags.kLicenseInvalid
		};

		public User AddUser(User user)
		{
			Users.Add(user);
			user.SIDString = string.IsNullOrEmpty(user.SIDString) ? $"S-1-9-{Math.Abs(Name.GetHashCode()) % 100000}-{user.ID}" : user.SIDString;
			user.ContainerID = user.ContainerID == 0 ? 1 : user.ContainerID;
			user.ContainerName = (string)Containers.Get(user.ContainerID)["Name"];
			user.Namespace = user.Namespace ?? Name;
			user.Licenses = user.Licenses ?? new Guid[0];
			user.DisplayName = user.DisplayName ?? user.Name;
			return user;
		}

		/// <summary>A named sign-in: the user's password must match (users of the configuration and users registered with a password).</summary>
		public string CheckPassword(string name, string password, string organization)
		{
			User user = Users.All.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase) && Passwords.ContainsKey(u.SIDString));
			if (user == null || Passwords[user.SIDString] != password || (user.FlagsEnum & UserFlags.Disabled) != 0)
			{
				Audit(name, user?.SIDString, "Token", "SignIn", $"Sign-in of {name} refused", true);
				throw new Refusal(401, "The user name or password is incorrect.");
			}
			user.LastLoginSuccessTime = DateTime.UtcNow;
			return user.Name;
		}

		/// <summary>A Windows user that signed in through the secur32 stand-in becomes known to the realm.</summary>
		public void WindowsUser(string name)
		{
			User user = Users.All.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase)) ?? AddUser(new User { Name = name, UPN = name });
			user.LastLoginSuccessTime = DateTime.UtcNow;
		}

		public User FindUser(Func<User, bool> match, string what) => Users.All.FirstOrDefault(match) ?? throw new Refusal(404, $"No user {what}.", Obnevio.LicenseManager.LMO.Utils.TrusteeNotFoundCode);
		public Group FindGroup(Func<Group, bool> match, string what) => Groups.All.FirstOrDefault(match) ?? throw new Refusal(404, $"No group {what}.", Obnevio.LicenseManager.LMO.Utils.TrusteeNotFoundCode);

		/// <summary>An audit record (the AuditEvent data object) of an operation of this server.</summary>
		public void Audit(string who, string sid, string auditObject, string operation, string detail, bool failure = false)
		{
			if (!AuditConfig.EnableRecording)
				return;
			int Code(List<string> names, string name) { lock (names) { if (!names.Contains(name)) names.Add(name); return names.IndexOf(name); } }
			var record = JObject.FromObject(new AuditEvent
			{
				EventUuid = Guid.NewGuid(), EventTime = DateTime.UtcNow, SID = sid ?? "", Name = who, IsFailureEvent = failure,
				AuditObject = Code(auditObjects, auditObject), AuditClass = Code(auditObjects, auditObject), EventTypes = new[] { Code(auditEvents, operation) }
			});
			record["ObjectName"] = auditObject;
			record["Operation"] = operation;
			record["Detail"] = detail;
			AuditLog.Add(record);
		}

		/// <summary>An activity event; class bits: 1 licensing, 2 hosts and applications, 4 relicensing, 8 directory.</summary>
		public JObject Event(int eventClass, string description)
		{
			var e = new JObject { ["ID"] = Activity.Count + 1, ["EventClass"] = eventClass, ["EventTime"] = DateTime.UtcNow, ["Description"] = description };
			Activity.Add(e);
			return e;
		}

		public JArray AcesOf(string key) => ACEs.TryGetValue(key, out JArray aces) ? aces : new JArray();

		public int SetAces(string key, JArray aces)
		{
			int changes = aces.Count + AcesOf(key).Count;
			ACEs[key] = aces;
			return changes;
		}
	}
}
