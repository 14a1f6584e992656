using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace LFGet.Tests
{
    /// <summary>
    /// Builds a local package "&lt;ProductId&gt; &lt;Version&gt;.exe" the way the engine expects one: a 7-Zip self-extractor for Linux
    /// (p7zip-full's 7zCon.sfx followed by a 7z archive) holding package.manifest and the product's ".msi" (a JSON file of
    /// tables for the Windows Installer stand-in).
    /// </summary>
    internal static class TestPackage
    {
        public const string ProductId = "AssessmentTool";
        public const string ProductName = "LFGet test product";
        public const string UpgradeCode = "{D606CD2B-BBAC-5973-B844-CE1873EFF53E}";
        private const string Sfx = "/usr/lib/p7zip/7zCon.sfx";

        /// <param name="productId">another product of the release list, with its <paramref name="upgradeCode"/></param>
        /// <param name="preambles">the package's preambles, e.g. GetLicense</param>
        public static string Create(string folder, string version, string installDir, object[] prereqs = null,
            string productId = ProductId, string upgradeCode = UpgradeCode, object[] preambles = null)
        {
            // Everything in this folder goes into the package, so files left here by an earlier
            // call with the same folder are packed too.
            string content = Path.Combine(folder, "content");
            Directory.CreateDirectory(content);
            // The manifest's InstallerFile and the installer file written below share this name;
            // that entry is how the package points at its installer.
            string msi = productId + ".msi";
            File.WriteAllText(Path.Combine(content, "package.manifest"), JsonConvert.SerializeObject(new
            {
                ID = productId,
                Name = ProductName,
                Version = version,
                InstallerFile = msi,
                PackageType = "LFMsi",
                PackageTypeVersion = 1,
                LaunchUnattended = true,
                RequiresElevation = false,
                Prereqs = prereqs ?? new object[0],
                Preambles = preambles ?? new object[0],
            }));
            // A new ProductCode is made on every call, so two packages of one product and version
            // differ in product code but share the upgrade code.
            File.WriteAllText(Path.Combine(content, msi), JsonConvert.SerializeObject(new
            {
                Property = new Dictionary<string, string>
                {
                    ["ProductCode"] = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}",
                    ["UpgradeCode"] = upgradeCode,
                    ["ProductName"] = ProductName,
                    ["ProductVersion"] = version,
                    ["ALLUSERS"] = "1",
                    ["INSTALLDIR"] = installDir,
                },
                Feature = new Dictionary<string, int> { ["Main"] = 1 },
                File = new Dictionary<string, string> { ["readme.txt"] = ProductName + " " + version },
            }));

            // The name follows "<productId> <version>.exe", e.g. "AssessmentTool 1.2.0.0.exe".
            return SelfExtractor(content, Path.Combine(folder, productId + " " + version + ".exe"));
        }

        /// <summary>The installer's plugins archive as the support site serves it: "DistributionPortalPlugins &lt;Version&gt;.exe" holding LFGet/plugin.txt.</summary>
        public static string CreatePluginsArchive(string folder, string version)
        {
            string content = Path.Combine(folder, "plugins", "LFGet");
            Directory.CreateDirectory(content);
            File.WriteAllText(Path.Combine(content, "plugin.txt"), "plugins " + version);
            // The parent of the LFGet folder is packed, so the archive holds LFGet/plugin.txt and
            // not a bare plugin.txt.
            return SelfExtractor(Path.GetDirectoryName(content), Path.Combine(folder, "DistributionPortalPlugins " + version + ".exe"));
        }

        private static string SelfExtractor(string content, string package)
        {
            // The archive is written beside the content folder, not in it, so packing "." from
            // inside the folder never picks up the archive itself.
            string archive = content + ".7z";
            // -bd turns off the progress indicator and -y answers yes to every prompt. "." with
            // the content folder as working directory stores entry paths relative to that folder.
            Exec("7z", "a -bd -y \"" + archive + "\" .", content);
            using (var output = File.Create(package))
            {
                // Order matters: the extractor stub must come first and the archive is appended
                // right after it.
                foreach (var part in new[] { Sfx, archive })
                {
                    using (var input = File.OpenRead(part))
                    {
                        input.CopyTo(output);
                    }
                }
            }
            // Without the executable bit the package could not be run directly.
            Exec("chmod", "+x \"" + package + "\"", content);
            return package;
        }

        /// <summary>Lists the package in the Authenticode stand-in's trust catalogue as signed by the maker.</summary>
        public static void Sign(string package, string catalog)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(package))
            {
                // Appends one line per package: the SHA-256 as 64 uppercase hex digits, then the
                // signer. The hash covers the finished file, so sign only after the package is
                // built.
                File.AppendAllText(catalog, BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "") + " CN=Obnevio Inc., O=Obnevio Inc., C=US\n");
            }
        }

        private static void Exec(string file, string arguments, string workingDirectory)
        {
            var psi = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workingDirectory };
            using (var process = Process.Start(psi))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot stall
                // the child process. The text is kept for the failure message.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(file + " " + arguments + " failed: " + output);
                }
            }
        }
    }
}
