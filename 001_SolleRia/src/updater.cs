/*
 * Holds the updater's fixed settings and the plain data shapes it passes around: a release
 * description with package and per-file SHA-256 hashes, the result of staging a release, and a
 * transaction record. The types carry only data and no logic.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace SolleRia
{
	public static class UpdateTrust
	{
		public const string Feed = "https://updates.example/updates/windows/stable/manifest.json";
		public const string PublicKeyXml = "";
		public const int CurrentBuild = 2026110901;
		public const string CurrentVersion = "0.1.14";

		/// <summary>
		/// True only when PublicKeyXml is neither null nor empty.
		/// </summary>
		public static bool IsConfigured
		{
			get { return !String.IsNullOrEmpty(PublicKeyXml); }
		}
	}

	public sealed class UpdateFile
	{
		public string Path { get; set; }
		public long Size { get; set; }
		public string Sha256 { get; set; }
	}

	public sealed class UpdateRelease
	{
		public string Product { get; set; }
		public string Channel { get; set; }
		public string Version { get; set; }
		public int Build { get; set; }
		public string PackageUrl { get; set; }
		public long PackageSize { get; set; }
		public string PackageSha256 { get; set; }
		public string Notes { get; set; }
		/// <summary>
		/// Has no initializer, so Files stays null unless something assigns it.
		/// </summary>
		public List<UpdateFile> Files { get; set; }
		/// <summary>
		/// These are internal fields, not public properties, so JavaScriptSerializer, which handles
		/// only public members, leaves them out.
		/// </summary>
		internal string Envelope;
		internal string VerifiedPayload;
	}

	public sealed class UpdateStaging
	{
		/// <summary>
		/// The setters are internal, so only code in this assembly can fill an UpdateStaging.
		/// </summary>
		public string StageDirectory { get; internal set; }
		public string TransactionDirectory { get; internal set; }
		public string Version { get; internal set; }
		public int Build { get; internal set; }
	}

	public sealed class UpdateTransaction
	{
		public string Install { get; set; }
		public string Stage { get; set; }
		public string Backup { get; set; }
		public string Health { get; set; }
		public string Nonce { get; set; }
		public int ProcessId { get; set; }
		public int ChildProcessId { get; set; }
		public string State { get; set; }
	}
}
