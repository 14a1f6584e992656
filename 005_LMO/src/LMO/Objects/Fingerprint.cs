/*
 * Derives a 19-byte host fingerprint and a host ID. GetFingerprint hashes the version, the
 * upper-cased host name and, for version 2, a machine identity with SHA-256. The machine identity
 * comes from the Linux machine-id files or the Windows registry. It keeps 16 hash bytes after the
 * version byte and appends a 16-bit checksum. IsValidFingerprint recomputes that checksum on raw
 * or hex input without touching the host.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// Hardware fingerprint of a host: a version byte, 16 bytes of hash over the host name and the machine identity
    /// (/etc/machine-id, or the Windows MachineGuid) and a 2-byte checksum. HostID is the host's first physical MAC address.
    /// </summary>
    public class Fingerprint
    {
        private const int HashSize = 16;

        public byte[] Data { get; }

        /// <summary>
        /// Upper-case hex, two characters per byte, so a fingerprint prints as 38 characters that
        /// IsValidFingerprint(string) accepts back.
        /// </summary>
        public string HexData => string.Concat(Data.Select(b => b.ToString("X2")));

        public string HostID { get; }

        private Fingerprint(byte[] data, string hostID)
        {
            Data = data;
            HostID = hostID;
        }

        public static Fingerprint GetFingerprint(string computerName, int version)
        {
            if (version < 1 || version > 2)
                throw new ArgumentOutOfRangeException(nameof(version));
            // Upper-casing makes "host1" and "HOST1" hash the same; a null name falls back to the
            // local machine name.
            string name = (computerName ?? Environment.MachineName).ToUpperInvariant();
            // Version 1 never reads the machine identity, so its hash depends only on the version
            // and the name.
            string machineId = version == 1 ? "" : ReadMachineId();
            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(version + "|" + name + "|" + machineId));
            var data = new byte[1 + HashSize + 2];
            data[0] = (byte)version;
            Array.Copy(hash, 0, data, 1, HashSize);
            // Checksum ignores the last two bytes, so it can run before they are filled; the high
            // byte is stored first.
            int sum = Checksum(data);
            data[data.Length - 2] = (byte)(sum >> 8);
            data[data.Length - 1] = (byte)sum;
            // Without a usable MAC address the host ID is the first six hash bytes in the same
            // "XX-XX-..." form, stable for the same name and machine identity.
            return new Fingerprint(data, GetMacAddress() ?? string.Join("-", hash.Take(6).Select(b => b.ToString("X2"))));
        }

        public static int GetFingerprintVersion(ObnevioProduct product, Version version) => 2;

        public static int GetFingerprintVersion(int productID, Version version) => 2;

        public static bool IsValidFingerprint(byte[] data)
        {
            // Anything that is not 19 bytes long or whose version byte is outside 1..2 is rejected
            // before the checksum is computed.
            if (data == null || data.Length != 1 + HashSize + 2 || data[0] < 1 || data[0] > 2)
                return false;
            int sum = Checksum(data);
            return data[data.Length - 2] == (byte)(sum >> 8) && data[data.Length - 1] == (byte)sum;
        }

        public static bool IsValidFingerprint(string hexData)
        {
            // Empty, odd-length or non-hex strings return false here, so Convert.ToByte below
            // cannot throw; upper- and lower-case digits both pass.
            if (string.IsNullOrEmpty(hexData) || hexData.Length % 2 != 0 || !hexData.All(Uri.IsHexDigit))
                return false;
            return IsValidFingerprint(Enumerable.Range(0, hexData.Length / 2).Select(i => Convert.ToByte(hexData.Substring(i * 2, 2), 16)).ToArray());
        }

        private static int Checksum(byte[] data)
        {
            int sum = 0;
            // Rolling hash mod 65536 over all bytes but the trailing two; e.g. version byte 2
            // gives 2, then a next byte of 5 gives 2*31+5 = 67.
            for (int i = 0; i < data.Length - 2; i++)
                sum = (sum * 31 + data[i]) & 0xFFFF;
            return sum;
        }

        private static string ReadMachineId()
        {
            // The Linux files are tried before the registry; Trim drops a trailing newline so it
            // does not change the hash.
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                if (File.Exists(path))
                    return File.ReadAllText(path).Trim();
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                return key?.GetValue("MachineGuid") as string ?? "";
        }

        private static string GetMacAddress()
        {
            try
            {
                // Takes the first non-loopback interface in enumeration order whose address is six
                // bytes and not all zero; any exception yields null and so the hash-based host ID.
                var address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                    .FirstOrDefault(a => a.Length == 6 && a.Any(b => b != 0));
                return address == null ? null : string.Join("-", address.Select(b => b.ToString("X2")));
            }
            catch
            {
                return null;
            }
        }
    }
}
