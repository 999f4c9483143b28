using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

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

		public UpdateClient() : this(UpdateTrust.Feed, UpdateTrust.PublicKeyXml, UpdateTrust.CurrentBuild) { }

		public UpdateClient(string feedUrl, string publicKeyXml, int currentBuild)
		{
			this.feedUrl = feedUrl;
			this.publicKeyXml = publicKeyXml;
			this.currentBuild = currentBuild;
		}

		/// <summary>
		/// Verifies the envelope's signature with this client's key and returns the release it
		/// signs, with Envelope and VerifiedPayload set. With no key nothing can be checked, so
		/// every envelope is refused.
		/// </summary>
		internal UpdateRelease Verify(string envelopeText)
		{
			if (String.IsNullOrEmpty(publicKeyXml)) throw new InvalidOperationException("Updates are not configured: no signing key is set.");
			Dictionary<string, object> envelope = UpdateInstaller.Json().Deserialize<Dictionary<string, object>>(envelopeText);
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
			UpdateRelease release = UpdateInstaller.Json().Deserialize<UpdateRelease>(text);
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
			CheckStage(transaction, Verify(File.ReadAllText(Path.Combine(transaction, "manifest.json"))));
		}

		private static void CheckStage(string transaction, UpdateRelease release)
		{
			string stage = Path.Combine(transaction, "application");
			if (!Directory.Exists(stage) || UpdateInstaller.IsLink(stage)) throw new InvalidDataException("The staged update folder is missing.");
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
		/// Reads the signed feed; returns the release when its build is newer than this one,
		/// otherwise null.
		/// </summary>
		public async Task<UpdateRelease> CheckAsync(CancellationToken token)
		{
			if (String.IsNullOrEmpty(publicKeyXml)) throw new InvalidOperationException("Updates are not configured: no signing key is set.");
			using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
			using (HttpResponseMessage response = await http.GetAsync(feedUrl, token).ConfigureAwait(false))
			{
				response.EnsureSuccessStatusCode();
				UpdateRelease release = Verify(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
				return release.Build > currentBuild ? release : null;
			}
		}

		/// <summary>
		/// Downloads the package of a release this client verified and stages it beside the
		/// install folder.
		/// </summary>
		public Task<UpdateStaging> StageAsync(UpdateRelease release, string installDirectory, CancellationToken token)
		{
			// Only a release read through Verify carries its envelope; it is checked again here.
			if (release == null || release.VerifiedPayload == null) throw new InvalidOperationException("Check for an update first.");
			UpdateRelease verified = Verify(release.Envelope);
			return StageCoreAsync(verified, installDirectory, async delegate(string package)
			{
				using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
				using (HttpResponseMessage response = await http.GetAsync(verified.PackageUrl, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
				{
					response.EnsureSuccessStatusCode();
					using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
					using (FileStream target = File.Create(package))
						await source.CopyToAsync(target, 81920, token).ConfigureAwait(false);
				}
			}, token);
		}

		/// <summary>
		/// Offline import: a signed manifest file and its package zip, checked as a download is.
		/// </summary>
		public Task<UpdateStaging> StagePackageAsync(string manifestPath, string packageZipPath, string installDirectory, CancellationToken token)
		{
			UpdateRelease release = Verify(File.ReadAllText(manifestPath));
			return StageCoreAsync(release, installDirectory, delegate(string package) { File.Copy(packageZipPath, package); return Task.FromResult(0); }, token);
		}

		private static string InstallFolder(string installDirectory)
		{
			return Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}

		private async Task<UpdateStaging> StageCoreAsync(UpdateRelease release, string installDirectory, Func<string, Task> fetch, CancellationToken token)
		{
			string transaction = Path.Combine(Path.GetDirectoryName(InstallFolder(installDirectory)), ".mmm-update-" + Guid.NewGuid().ToString("N"));
			string stage = Path.Combine(transaction, "application");
			try
			{
				Directory.CreateDirectory(stage);
				string package = Path.Combine(transaction, "package.zip");
				await fetch(package).ConfigureAwait(false);
				token.ThrowIfCancellationRequested();
				if (new FileInfo(package).Length != release.PackageSize || !String.Equals(Sha256(package), release.PackageSha256, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException("The downloaded update does not match the signed manifest.");
				// Every entry must land inside the stage; a path that climbs out is refused.
				using (ZipArchive zip = ZipFile.OpenRead(package))
					foreach (ZipArchiveEntry entry in zip.Entries)
					{
						token.ThrowIfCancellationRequested();
						string target = Path.GetFullPath(Path.Combine(stage, entry.FullName));
						if (!target.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The update package holds an unsafe path.");
						if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) { Directory.CreateDirectory(target); continue; }
						Directory.CreateDirectory(Path.GetDirectoryName(target));
						entry.ExtractToFile(target);
					}
				File.Delete(package);
				File.WriteAllText(Path.Combine(transaction, "manifest.json"), release.Envelope);
				CheckStage(transaction, release);
				return new UpdateStaging { StageDirectory = stage, TransactionDirectory = transaction, Version = release.Version, Build = release.Build };
			}
			catch
			{
				try { Directory.Delete(transaction, true); } catch (IOException) { }
				throw;
			}
		}

		/// <summary>
		/// Writes the journal the updater applies and returns the updater's start, copied into the
		/// transaction folder so that it runs outside the install folder it moves.
		/// </summary>
		public ProcessStartInfo PrepareApply(UpdateStaging staging, string installDirectory, int processId)
		{
			string install = InstallFolder(installDirectory);
			string transaction = staging.TransactionDirectory;
			string path = Path.Combine(transaction, "transaction.json");
			UpdateTransaction tx = new UpdateTransaction { Install = install, Stage = staging.StageDirectory, Backup = Path.Combine(transaction, "previous"), Health = Path.Combine(transaction, "health"), Nonce = Guid.NewGuid().ToString("N"), ProcessId = processId, State = "ready" };
			UpdateInstaller.Validate(tx, path);
			if (Directory.Exists(tx.Backup)) throw new IOException("This update was already applied once. Download it again.");
			if (File.Exists(tx.Health)) File.Delete(tx.Health);
			string helper = Path.Combine(transaction, "updater");
			Directory.CreateDirectory(helper);
			foreach (string name in new[] { "SolleRia.Updater.exe", "SolleRia.Updater.exe.config" })
				if (File.Exists(Path.Combine(install, name))) File.Copy(Path.Combine(install, name), Path.Combine(helper, name), true);
			UpdateInstaller.Save(path, tx);
			return new ProcessStartInfo(Path.Combine(helper, "SolleRia.Updater.exe"), "--apply \"" + path + "\"") { UseShellExecute = false, WorkingDirectory = helper };
		}

		/// <summary>
		/// Run by the updated app once its window stands: writes the journal's nonce to the
		/// health file through a temporary file and a rename, so the updater never reads it half
		/// written.
		/// </summary>
		public static void AcknowledgeStartup(string transactionPath, string nonce)
		{
			string path = Path.GetFullPath(transactionPath);
			UpdateTransaction tx = UpdateInstaller.Json().Deserialize<UpdateTransaction>(File.ReadAllText(path));
			UpdateInstaller.Validate(tx, path);
			if (tx.Nonce != nonce) throw new InvalidDataException("This update start does not belong to the pending update.");
			string temp = tx.Health + ".tmp";
			File.WriteAllText(temp, nonce);
			if (File.Exists(tx.Health)) File.Replace(temp, tx.Health, null); else File.Move(temp, tx.Health);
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

		private static void CheckFolder(string root, string folder, Dictionary<string, UpdateFile> expected)
		{
			// Links are refused before a folder is entered, so the walk never leaves the stage.
			foreach (string entry in Directory.GetFileSystemEntries(folder))
			{
				if (UpdateInstaller.IsLink(entry)) throw new InvalidDataException("Linked files are not allowed in an update.");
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
