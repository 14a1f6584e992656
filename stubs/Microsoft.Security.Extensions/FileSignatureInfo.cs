// Stand-in for Microsoft.Security.Extensions.FileSignatureInfo (Authenticode trust through WinVerifyTrust). Like Windows
// catalog signing, trust comes from a catalogue of file hashes: $AUTHENTICODE_CATALOG, else
// <LocalApplicationData>/StandIns/trust-catalog.txt (Mono on Linux: ~/.local/share/StandIns/trust-catalog.txt), one file a
// line: "<SHA-256 hex> <signer subject>", e.g. "9F86D0...0A08 CN=Obnevio Inc., O=Obnevio Inc., C=US"; '#' starts a comment.
// A file whose hash is listed is SignedAndTrusted by that subject; any other file is NotSigned.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Microsoft.Security.Extensions
{
	public enum SignatureState
	{
		NotSigned,
		SignedAndTrusted
	}

	public sealed class SigningCertificate
	{
		internal SigningCertificate(string subject)
		{
			Subject = subject;
		}

		public string Subject { get; }
	}

	public sealed class FileSignatureInfo
	{
		private FileSignatureInfo(SignatureState state, SigningCertificate signingCertificate)
		{
			State = state;
			SigningCertificate = signingCertificate;
		}

		public SignatureState State { get; }

		public SigningCertificate SigningCertificate { get; }

		public static FileSignatureInfo GetFromFileStream(Stream fileStream)
		{
			string hash;
			using (SHA256 sha256 = SHA256.Create())
			{
				hash = BitConverter.ToString(sha256.ComputeHash(fileStream)).Replace("-", string.Empty);
			}

			string catalog = Environment.GetEnvironmentVariable("AUTHENTICODE_CATALOG")
				?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StandIns", "trust-catalog.txt");
			string subject = (File.Exists(catalog) ? File.ReadAllLines(catalog) : new string[0])
				.Select(line => line.Trim().Split(new[] { ' ', '\t' }, 2))
				.Where(entry => entry.Length == 2 && !entry[0].StartsWith("#") && string.Equals(entry[0], hash, StringComparison.OrdinalIgnoreCase))
				.Select(entry => entry[1].Trim())
				.FirstOrDefault();
			return subject == null
				? new FileSignatureInfo(SignatureState.NotSigned, null)
				: new FileSignatureInfo(SignatureState.SignedAndTrusted, new SigningCertificate(subject));
		}
	}
}
