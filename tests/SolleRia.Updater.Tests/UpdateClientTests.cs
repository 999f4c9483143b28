/*
 * Tests the update client against a signed feed served over HTTP on the loopback address.
 * LocalFeed builds a package zip and a manifest envelope signed with its own RSA key, and serves
 * both from a background listener thread. Each test creates a client that holds only the public
 * half of that key. The tests check, stage and apply releases, then swap in tampered bytes or a
 * foreign signature to see the client refuse them. Because the listener reads Envelope and the
 * package file on every request, a test can change either one between calls without restarting the
 * feed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// A signed feed served on this machine: the manifest envelope and its package zip, beside
    /// an install folder.
    /// </summary>
    internal sealed class LocalFeed : IDisposable
    {
        /// <summary>
        /// Each feed gets a fresh GUID-named folder under the temp path, so tests running in
        /// parallel never share files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "solleria-feed-" + Guid.NewGuid().ToString("N"));
        public readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// Install holds the fake current build, Package is the zip the listener serves, and Url is
        /// the listener prefix, which ends in a slash.
        /// </summary>
        public readonly string Install, Package, Url;
        /// <summary>
        /// The listener reads this on every request, so a test can swap in another envelope after
        /// Publish.
        /// </summary>
        public string Envelope;
        readonly HttpListener listener = new HttpListener();

        public LocalFeed()
        {
            Install = Path.Combine(Root, "SolleRia");
            Package = Path.Combine(Root, "package.zip");
            StagedUpdate.Write(Path.Combine(Install, "SolleRia.exe"), "#!/bin/sh\nexit 0\n");
            StagedUpdate.Write(Path.Combine(Install, "SolleRia.Updater.exe"), "updater");
            Url = "http://127.0.0.1:" + Loopback.FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // The listener thread is a background thread, so a test that ends before Dispose
            // cannot keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Zips the given files and signs a manifest for them at the given build.</summary>
        public void Publish(int build, params string[] nameAndText)
        {
            // ZipArchiveMode.Create needs the path to be free, and a second Publish overwrites the
            // first package.
            if (File.Exists(Package)) File.Delete(Package);
            var files = new System.Collections.Generic.List<object>();
            // nameAndText is read as entry-name and text pairs, so it needs an even count; the i +
            // 1 lookup reads each entry's text.
            using (ZipArchive zip = ZipFile.Open(Package, ZipArchiveMode.Create))
                for (int i = 0; i < nameAndText.Length; i += 2)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(nameAndText[i]).Open())) writer.Write(nameAndText[i + 1]);
                    // Size and hash are taken from the UTF-8 bytes of the text, which are the
                    // bytes the StreamWriter writes into the entry.
                    files.Add(new { Path = nameAndText[i], Size = Encoding.UTF8.GetByteCount(nameAndText[i + 1]), Sha256 = Hash(Encoding.UTF8.GetBytes(nameAndText[i + 1])) });
                }
            // The package hash and size are read from the finished zip after its using block has
            // closed it, so they cover the complete archive.
            Envelope = Sign(Key, new { Product = "SolleRia", Channel = "stable", Version = "0." + build, Build = build, PackageUrl = Url + "package.zip", PackageSize = new FileInfo(Package).Length, PackageSha256 = Hash(File.ReadAllBytes(Package)), Files = files });
        }

        /// <summary>
        /// The release is serialized to JSON, and those exact bytes are both base64-encoded as
        /// Payload and signed with SHA-256 and PKCS#1 v1.5 padding. A verifier must therefore check
        /// the signature against the decoded payload bytes, not against a re-serialized object.
        /// </summary>
        public static string Sign(RSA key, object release)
        {
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(release));
            return new JavaScriptSerializer().Serialize(new { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
        }

        static string Hash(byte[] data)
        {
            // BitConverter writes hex pairs as "AB-CD"; removing the dashes and lowering the case
            // gives plain lowercase hex, e.g. bytes 0xAB 0x01 become "ab01".
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public UpdateClient Client(int currentBuild)
        {
            // ToXmlString(false) exports only the public parameters, so the client can verify
            // signatures but cannot create them.
            return new UpdateClient(Url + "manifest.json", Key.ToXmlString(false), currentBuild);
        }

        void Serve()
        {
            // Closing the listener in Dispose makes GetContext throw, and the catch ends the
            // thread.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                // Only a path ending in package.zip gets the zip; any other path, including
                // manifest.json, gets the current envelope.
                byte[] body = context.Request.Url.AbsolutePath.EndsWith("package.zip") ? File.ReadAllBytes(Package) : Encoding.UTF8.GetBytes(Envelope);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    public class UpdateClientTests
    {
        [Fact]
        public void ChecksTheSignedFeed()
        {
            using (var feed = new LocalFeed())
            {
                feed.Publish(20, "SolleRia.exe", "new");
                // The feed is at build 20, so a client at build 10 receives the release, while a
                // client already at build 20 receives null.
                Assert.Equal(20, feed.Client(10).CheckAsync(CancellationToken.None).Result.Build);
                Assert.Null(feed.Client(20).CheckAsync(CancellationToken.None).Result);
                // A manifest signed by another key is refused, and so is every check with no key.
                feed.Envelope = LocalFeed.Sign(new RSACryptoServiceProvider(2048), new { Build = 30 });
                // Task.Wait wraps the client's exception in an AggregateException, so the test
                // unwraps InnerException to check its type.
                Assert.IsType<InvalidDataException>(Assert.Throws<AggregateException>(() => feed.Client(10).CheckAsync(CancellationToken.None).Wait()).InnerException);
                // An empty key string fails with InvalidOperationException, which is a different
                // type from the InvalidDataException a bad signature raises.
                Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => new UpdateClient(feed.Url + "manifest.json", "", 10).CheckAsync(CancellationToken.None).Wait()).InnerException);
            }
        }

        [Fact]
        public void StagesOnlyAVerifiedPackageInsideTheStage()
        {
            using (var feed = new LocalFeed())
            {
                feed.Publish(20, "SolleRia.exe", "new", "data/notes.txt", "notes");
                UpdateRelease release = feed.Client(10).CheckAsync(CancellationToken.None).Result;
                UpdateStaging staging = feed.Client(10).StageAsync(release, feed.Install, CancellationToken.None).Result;
                Assert.Equal("notes", File.ReadAllText(Path.Combine(staging.StageDirectory, "data", "notes.txt")));
                // The transaction folder is expected to be a sibling of the install folder, not
                // inside it.
                Assert.Equal(Path.GetDirectoryName(feed.Install), Path.GetDirectoryName(staging.TransactionDirectory));
                // A package whose bytes differ from the signed hash, and a signed package whose
                // entry climbs out of the stage, leave nothing staged.
                File.AppendAllText(feed.Package, "x");
                Assert.IsType<InvalidDataException>(Assert.Throws<AggregateException>(() => feed.Client(10).StageAsync(release, feed.Install, CancellationToken.None).Wait()).InnerException);
                feed.Publish(21, "../escaped.txt", "x");
                // The envelope for build 21 is validly signed, so StagePackageAsync can only
                // reject it because the entry path leaves the stage.
                File.WriteAllText(Path.Combine(feed.Root, "manifest.json"), feed.Envelope);
                Assert.IsType<InvalidDataException>(Assert.Throws<AggregateException>(() => feed.Client(10).StagePackageAsync(Path.Combine(feed.Root, "manifest.json"), feed.Package, feed.Install, CancellationToken.None).Wait()).InnerException);
                Assert.False(File.Exists(Path.Combine(feed.Root, "escaped.txt")));
                // Exactly one update folder remains, the one from the first successful staging, so
                // both failed attempts must have removed their own folders.
                Assert.Single(Directory.GetDirectories(feed.Root, ".mmm-update-*"));
            }
        }

        [Fact]
        public void PreparedJournalIsAppliedAndTheStartAcknowledged()
        {
            using (var feed = new LocalFeed())
            {
                feed.Publish(20, "SolleRia.exe", "#!/bin/sh\nexit 0\n", "version.txt", "new");
                UpdateClient client = feed.Client(10);
                // The install path is passed with a trailing separator here, to check that the
                // client handles that form.
                UpdateStaging staging = client.StageAsync(client.CheckAsync(CancellationToken.None).Result, feed.Install + Path.DirectorySeparatorChar, CancellationToken.None).Result;
                // The id of an already exited process stands in for the closed app, so waiting on
                // it returns at once.
                ProcessStartInfo start = client.PrepareApply(staging, feed.Install + Path.DirectorySeparatorChar, StagedUpdate.ExitedProcessId());
                string journal = Path.Combine(staging.TransactionDirectory, "transaction.json");
                Assert.Equal("--apply \"" + journal + "\"", start.Arguments);
                Assert.True(File.Exists(start.FileName));
                // The helper to run is expected to sit outside the install folder, which the apply
                // step replaces.
                Assert.False(start.FileName.StartsWith(feed.Install + Path.DirectorySeparatorChar));
                // The updater checks the stage with the key, then applies; the new build's start
                // acknowledges itself the way Program.Main does for --update-health.
                client.VerifyStagedForHelper(journal);
                Assert.True(UpdateInstaller.Apply(journal, UpdateInstaller.WaitForProcess, delegate(string exe, string args)
                {
                    // Splitting on quote characters takes the single quoted value as parts[1] and
                    // whatever follows it, trimmed, as the nonce in parts[2].
                    string[] parts = args.Split('"');
                    UpdateClient.AcknowledgeStartup(parts[1], parts[2].Trim());
                    return null;
                }, UpdateInstaller.WaitForHealth));
                // Apply must finish by writing the "complete" state back to the journal.
                Assert.Equal("complete", new JavaScriptSerializer().Deserialize<UpdateTransaction>(File.ReadAllText(journal)).State);
                Assert.Equal("new", File.ReadAllText(Path.Combine(feed.Install, "version.txt")));
            }
        }
    }
}
