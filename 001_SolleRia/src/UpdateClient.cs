using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SolleRia
{
	/// <summary>
	/// Checks releases against the signed manifest. The manifest is a JSON envelope with the
	/// release JSON as base64 "Payload" and an RSA PKCS#1 SHA-256 "Signature" over those bytes;
	/// a staged update keeps its copy as manifest.json in the transaction folder.
	/// </summary>
	public sealed class UpdateClient
	{
		private readonly string feedUrl;
		private readonly string publicKeyXml;
		private readonly int currentBuild;

		public UpdateClient(string feedUrl, string publicKeyXml, int currentBuild)
		{
			this.feedUrl = feedUrl;
			this.publicKeyXml = publicKeyXml;
			this.currentBuild = currentBuild;
		}

		private static JavaScriptSerializer Json()
		{
			return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
		}

		/// <summary>
		/// Verifies the envelope's signature with this client's key and returns the release it
		/// signs, with Envelope and VerifiedPayload set. With no key nothing can be checked, so
		/// every envelope is refused.
		/// </summary>
		internal UpdateRelease Verify(string envelopeText)
		{
			if (String.IsNullOrEmpty(publicKeyXml)) throw new InvalidOperationException("Updates are not configured: no signing key is set.");
			Dictionary<string, object> envelope = Json().Deserialize<Dictionary<string, object>>(envelopeText);
			object payload, signature;
			if (envelope == null || !envelope.TryGetValue("Payload", out payload) || !envelope.TryGetValue("Signature", out signature) || !(payload is string) || !(signature is string))
				throw new InvalidDataException("The update manifest is not signed.");
			byte[] data = Convert.FromBase64String((string)payload);
			using (RSA rsa = RSA.Create())
			{
				rsa.FromXmlString(publicKeyXml);
				if (!rsa.VerifyData(data, Convert.FromBase64String((string)signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
					throw new InvalidDataException("The update manifest signature is not valid.");
			}
			string text = Encoding.UTF8.GetString(data);
			UpdateRelease release = Json().Deserialize<UpdateRelease>(text);
			if (release == null || release.Files == null) throw new InvalidDataException("The signed update manifest lists no files.");
			release.Envelope = envelopeText;
			release.VerifiedPayload = text;
			return release;
		}

		/// <summary>
		/// Run by the updater before it moves anything: the staged application folder must hold
		/// exactly the files of the signed manifest kept beside the journal, each with its size
		/// and SHA-256, and no links. Throws to refuse.
		/// </summary>
		public void VerifyStagedForHelper(string transactionPath)
		{
			string transaction = Path.GetDirectoryName(Path.GetFullPath(transactionPath));
			UpdateRelease release = Verify(File.ReadAllText(Path.Combine(transaction, "manifest.json")));
			string stage = Path.Combine(transaction, "application");
			if (!Directory.Exists(stage) || IsLink(stage)) throw new InvalidDataException("The staged update folder is missing.");
			Dictionary<string, UpdateFile> expected = new Dictionary<string, UpdateFile>(StringComparer.OrdinalIgnoreCase);
			foreach (UpdateFile file in release.Files)
			{
				string name = RelativeName(file == null ? null : file.Path);
				if (expected.ContainsKey(name)) throw new InvalidDataException("The update manifest lists a file twice.");
				expected.Add(name, file);
			}
			CheckFolder(stage, stage, expected);
			if (expected.Count > 0) throw new InvalidDataException("The staged update is missing files.");
		}

		/// <summary>
		/// A manifest path is relative and stays inside the application folder; both separators
		/// are accepted.
		/// </summary>
		internal static string RelativeName(string path)
		{
			if (String.IsNullOrEmpty(path)) throw new InvalidDataException("The update manifest lists a file without a path.");
			string[] parts = path.Split('\\', '/');
			foreach (string part in parts)
				if (part.Length == 0 || part == "." || part == ".." || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("The update manifest lists an unsafe path.");
			return String.Join(Path.DirectorySeparatorChar.ToString(), parts);
		}

		private static bool IsLink(string path)
		{
			return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
		}

		private static void CheckFolder(string root, string folder, Dictionary<string, UpdateFile> expected)
		{
			// Links are refused before a folder is entered, so the walk never leaves the stage.
			foreach (string entry in Directory.GetFileSystemEntries(folder))
			{
				if (IsLink(entry)) throw new InvalidDataException("Linked files are not allowed in an update.");
				if (Directory.Exists(entry)) { CheckFolder(root, entry, expected); continue; }
				string name = entry.Substring(root.Length + 1);
				UpdateFile file;
				if (!expected.TryGetValue(name, out file)) throw new InvalidDataException("The staged update holds a file the manifest does not list: " + name);
				if (new FileInfo(entry).Length != file.Size || !String.Equals(Sha256(entry), file.Sha256, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("A staged update file does not match the signed manifest: " + name);
				expected.Remove(name);
			}
		}

		internal static string Sha256(string path)
		{
			using (SHA256 sha = SHA256.Create())
			using (FileStream stream = File.OpenRead(path))
				return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
		}
	}
}
