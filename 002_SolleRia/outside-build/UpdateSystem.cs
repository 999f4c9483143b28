/*
 * Defines the update feed settings and the data shapes for an update release, the files in it, a
 * staged copy and an install transaction. UpdateTrust holds the feed address, the public key text
 * and the running build and version. The other classes carry values only and have no behaviour of
 * their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace SolleRia
{
 public static class UpdateTrust
 {
  public const string Feed="https://updates.example/updates/windows/stable/manifest.json";
  public const string PublicKeyXml="";
  public const int CurrentBuild=2026110901;
  public const string CurrentVersion="0.1.14";
  /// <summary>
  /// This is true only when the key text has at least one character. It checks the length only and
  /// does not parse the key.
  /// </summary>
  public static bool IsConfigured{get{return PublicKeyXml.Length>0;}}
 }
 public sealed class UpdateFile{public string Path {get;set;}public long Size {get;set;}public string Sha256 {get;set;}}
 public sealed class UpdateRelease
 {
  public string Product {get;set;}public string Channel {get;set;}public string Version {get;set;}
  public int Build {get;set;}public string PackageUrl {get;set;}public long PackageSize {get;set;}
  public string PackageSha256 {get;set;}public string Notes {get;set;}
  public List<UpdateFile> Files {get;set;}
  /// <summary>
  /// These are internal fields rather than public properties. Serializers such as
  /// JavaScriptSerializer, which read public members, do not see them.
  /// </summary>
  internal string Envelope;internal string VerifiedPayload;
 }
 public sealed class UpdateStaging
 {
  /// <summary>
  /// The setters are internal, so only code in this assembly can fill in a staging result.
  /// </summary>
  public string StageDirectory {get;internal set;}public string TransactionDirectory {get;internal set;}
  public string Version {get;internal set;}public int Build {get;internal set;}
 }
 public sealed class UpdateTransaction
 {
  public string Install {get;set;}public string Stage {get;set;}public string Backup {get;set;}public string Health {get;set;}
  public string Nonce {get;set;}public int ProcessId {get;set;}public int ChildProcessId {get;set;}public string State {get;set;}
 }
}
