/*
 * Exercises the license manager library from the command line: it checks that a wrong password is
 * refused, signs in, then makes one call per feature group and prints a line for each. Show counts
 * an exception as a failure; Refused counts success as a failure, because those calls should be
 * forbidden. The steps run in order and share state, since the SCIM step uses the provider created
 * in the step before. The exit code is 2 for bad usage, 1 if any check failed, otherwise 0.
 */
using System;
using System.Linq;

namespace Obnevio.LicenseManager.LMO.Example
{
    /// <summary>
    /// Connects to a license manager, signs in and makes one call of each group of the library, printing what comes back.
    /// Usage: LmoExample.exe host:port realm user password [ssl]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Four arguments are required; the optional fifth turns on SSL only when it is exactly
            // ssl.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: LmoExample.exe <host:port> <realm> <user> <password> [ssl]");
                return 2;
            }
            int failures = 0;
            // Prints the group padded to 28 characters and the result; an exception is printed by
            // type and message instead and adds one to failures.
            void Show(string group, Func<object> call)
            {
                try
                {
                    Console.WriteLine($"{group,-28} {call()}");
                }
                catch (Exception e)
                {
                    failures++;
                    Console.WriteLine($"{group,-28} {e.GetType().Name}: {e.Message}");
                }
            }
            // Any exception other than LicenseServerForbiddenException escapes this helper and
            // ends the program, since Main has no outer catch.
            void Refused(string group, Func<object> call)
            {
                try
                {
                    Console.WriteLine($"{group,-28} granted?! {call()}");
                    failures++;
                }
                catch (LicenseServerForbiddenException e)
                {
                    Console.WriteLine($"{group,-28} refused: {e.Message}");
                }
            }

            // Init runs before any server call and ShutDown after the last; an exception escaping
            // Main skips ShutDown.
            LMOEngine.Init();
            Server server = Server.Connect(args[0], args.Length > 4 && args[4] == "ssl");
            Database database = server.GetDatabaseByRealmName(args[1]);
            try
            {
                // Reaching the next line means the wrong password was accepted, counted as a
                // failure; only LicenseSessionInvalidException is taken as the expected refusal.
                database.LoginObnevio(null, args[2], args[3] + "-wrong");
                failures++;
            }
            catch (LicenseSessionInvalidException e)
            {
                Console.WriteLine($"{"sign-in, wrong password",-28} refused: {e.Message}");
            }
            // This sign-in is not guarded, so if it fails the program stops with an unhandled
            // exception.
            database.LoginObnevio(null, args[2], args[3]);
            // The tick count makes the names of created hosts, users, groups and other objects
            // differ from run to run.
            string stamp = DateTime.UtcNow.Ticks.ToString();

            Show("1 servers and realms", () => string.Join(", ", server.GetAllDatabases().Select(d => d.RealmName + (d.IsLicenseValid ? " (licensed)" : " (unlicensed)"))));
            Show("2 sign-in and session", () =>
            {
                // A separate Database object for the same realm takes the Windows sign-in, so
                // database keeps its Obnevio session.
                Database windows = server.GetDatabaseByRealmName(args[1]);
                windows.LoginWindows();
                return $"session {database.GetSessionToken().Token}, refreshed: {database.RefreshSession()}; Windows sign-in as {windows.GetSelfUser().Name}";
            });
            // A granted reactivation is printed with its result and counted as a failure.
            Refused("3 master-licence lifecycle", () => database.Reactivate());
            Show("4 licences and usage", () => string.Join(", ", database.GetMasterLicense().ApplicationLimits.Values.Select(l => $"{l.Name} (product {l.ProductID})")));
            // FirstOrDefault gives the default key when the master licence lists no applications.
            Refused("5 application instances", () => Application.Create(database, database.GetMasterLicense().ApplicationLimits.Keys.FirstOrDefault()).Register());
            Show("6 hosts and devices", () =>
            {
                Host host = Host.Create(database);
                host.Name = "host-" + stamp;
                host.Register();
                return string.Join(", ", database.GetAllHosts().Select(h => $"{h.ID}:{h.Name}"));
            });
            Show("7 containers", () => $"{database.GetAllContainers().Count} container(s), root {database.GetRootContainer() != null}");
            Show("8 users", () =>
            {
                ObnevioUser user = ObnevioUser.Create(database);
                user.Name = "user" + stamp;
                user.Password = "pw" + stamp;
                user.Register();
                User found = database.GetUser(user.ID);
                return $"registered {found.Name} ({found.SIDString}); {database.GetAllUsers().Count} user(s)";
            });
            Show("9 groups", () =>
            {
                Group group = Group.Create(database);
                group.Name = "group" + stamp;
                group.Register();
                group.SetMembers(database.GetAllUsers().Select(u => u.SIDString).ToList());
                return $"{group.Name} has {group.GetMembers().Count} member(s)";
            });
            Show("10 self-service", () => $"signed in as {database.GetSelfUser().Name}");
            // Declared outside the lambda so step 13 can reuse it; if step 11 failed, provider is
            // still null and step 13 fails too, which Show counts.
            IdentityProvider provider = null;
            Show("11 identity providers", () =>
            {
                provider = IdentityProvider.Create(database);
                provider.Name = "idp" + stamp;
                provider.Register();
                return string.Join(", ", database.GetAllIdentityProviders().Select(p => $"{p.ID}:{p.Name}"));
            });
            Show("12 SAML, federation, STS", () =>
            {
                SecurityTokenService sts = SecurityTokenService.Create(database);
                sts.DisplayName = "sts" + stamp;
                sts.Register();
                return string.Join(", ", database.GetAllSecurityTokenServices().Select(s => $"{s.ID}:{s.DisplayName}"));
            });
            Show("13 SCIM", () =>
            {
                // The settings are written and then read back, so the printed values are what the
                // server returns.
                provider.SetScimSettings(new ScimSettings { ProviderID = provider.ID, ScimEnabled = true, BaseUrl = "https://scim.example/" + stamp });
                ScimSettings scim = provider.GetScimSettings();
                return $"provider {scim.ProviderID}: enabled {scim.ScimEnabled}, {scim.BaseUrl}";
            });
            Show("14 claim definitions", () =>
            {
                ClaimDefinition claim = ClaimDefinition.Create(database);
                claim.URI = "http://example/claims/" + stamp;
                claim.Register();
                return string.Join(", ", database.GetAllClaimDefinitions().Select(d => d.URI));
            });
            Show("15 mail servers", () =>
            {
                MailServer mail = MailServer.Create(database);
                mail.Name = "mail" + stamp;
                mail.Host = "smtp.example";
                mail.Register();
                return string.Join(", ", database.GetAllMailServers().Select(m => $"{m.ID}:{m.Name}@{m.Host}"));
            });
            Show("16 audit", () => $"{AuditQuery.CreateAuditQuery(database).GetReport().TotalSize} audit record(s)");
            Show("17 activity feed", () => $"current event {database.GetCurrentActivityEventID()}, licensing events: {database.GetActivityEvents(1, 10).Count}");
            LMOEngine.ShutDown();
            return failures == 0 ? 0 : 1;
        }
    }
}
