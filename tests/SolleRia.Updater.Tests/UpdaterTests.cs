/*
 * Tests the updater's apply step on a staged update written straight to disk, without any feed.
 * StagedUpdate lays out an install folder and a transaction folder beside it. The transaction
 * folder holds the staged application, a manifest signed over that stage and a journal in the
 * "ready" state. Each test then runs the installer, directly or through UpdaterProgram.Main.
 * Afterwards it reads back the install contents, the backup, the health file and the journal state
 * to check the outcome: completion, rollback, a refusal before any move, or recovery of a
 * half-finished move.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// A staged update beside an install folder, laid out the way UpdateInstaller.Validate
    /// accepts it, with its manifest signed by a key of the test's own.
    /// </summary>
    internal sealed class StagedUpdate : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "solleria-updater-" + Guid.NewGuid().ToString("N"));
        public readonly string Install, Transaction, Journal;
        public readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        /// <summary>
        /// This per-update nonce is written into the journal, and the new build must echo it into
        /// the health file to confirm its start.
        /// </summary>
        public readonly string Nonce = Guid.NewGuid().ToString("N");

        public StagedUpdate(string newExe)
        {
            Install = Path.Combine(Root, "SolleRia");
            Transaction = Path.Combine(Root, ".mmm-update-test");
            Journal = Path.Combine(Transaction, "transaction.json");
            Write(Path.Combine(Install, "SolleRia.exe"), "#!/bin/sh\nexit 0\n");
            Write(Path.Combine(Install, "version.txt"), "old");
            // The new executable's script text is supplied by the caller, which sets whether the
            // started build reports healthy.
            Write(Path.Combine(Transaction, "application", "SolleRia.exe"), newExe);
            Write(Path.Combine(Transaction, "application", "data", "version.txt"), "new");
            // Signing runs after both stage files are written, so the manifest lists exactly the
            // stage as built.
            Sign(Key);
            // Each journal records the stage, the backup folder "previous" and the health file,
            // all inside the transaction folder.
            SaveJournal("ready");
        }

        public string Stage { get { return Path.Combine(Transaction, "application"); } }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // The fake executables are shell scripts, so they need the execute bit off Windows.
            if (path.EndsWith(".exe") && Path.DirectorySeparatorChar == '/') Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        /// <summary>Signs a manifest that lists the stage as it is now.</summary>
        public void Sign(RSA key)
        {
            var files = new List<object>();
            foreach (string file in Directory.GetFiles(Stage, "*", SearchOption.AllDirectories))
                files.Add(new { Path = file.Substring(Stage.Length + 1).Replace('/', '\\'), Size = new FileInfo(file).Length, Sha256 = UpdateClient.Sha256(file) });
            // The manifest sits in the transaction folder, outside the stage, so it never lists
            // itself.
            File.WriteAllText(Path.Combine(Transaction, "manifest.json"), LocalFeed.Sign(key, new { Product = "SolleRia", Channel = "stable", Version = "0.2.0", Build = 2027010101, Files = files }));
        }

        /// <summary>The id of a process that has already exited, as the closed app's.</summary>
        public static int ExitedProcessId()
        {
            // Starting "true" and waiting for it gives the id of a process that has certainly
            // ended.
            Process gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            gone.WaitForExit();
            return gone.Id;
        }

        public void SaveJournal(string state)
        {
            // Every call records a new exited process id, so a rewritten journal never points at a
            // running app.
            File.WriteAllText(Journal, new JavaScriptSerializer().Serialize(new UpdateTransaction { Install = Install, Stage = Stage, Backup = Path.Combine(Transaction, "previous"), Health = Path.Combine(Transaction, "health"), Nonce = Nonce, ProcessId = ExitedProcessId(), State = state }));
        }

        public UpdateTransaction ReadJournal()
        {
            return new JavaScriptSerializer().Deserialize<UpdateTransaction>(File.ReadAllText(Journal));
        }

        public UpdateClient Client()
        {
            return new UpdateClient(UpdateTrust.Feed, Key.ToXmlString(false), -1);
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    public class UpdaterTests
    {
        // The new build confirms its start the way the app does: the nonce, its third argument,
        // written to the health file beside the journal.
        const string HealthyExe = "#!/bin/sh\nprintf %s \"$3\" > \"$(dirname \"$2\")/health.tmp\" && mv \"$(dirname \"$2\")/health.tmp\" \"$(dirname \"$2\")/health\"\n";

        [Fact]
        public void AppliesAVerifiedStageAndCompletesOnHealth()
        {
            using (var update = new StagedUpdate(HealthyExe))
            {
                update.Client().VerifyStagedForHelper(update.Journal);
                // These are the real wait, launch and health steps, so the staged script must
                // actually start and write the health file.
                Assert.True(UpdateInstaller.Apply(update.Journal, UpdateInstaller.WaitForProcess, UpdateInstaller.Launch, UpdateInstaller.WaitForHealth));
                Assert.Equal("new", File.ReadAllText(Path.Combine(update.Install, "data", "version.txt")));
                // The old install is kept as previous/ inside the transaction folder.
                Assert.Equal("old", File.ReadAllText(Path.Combine(update.Transaction, "previous", "version.txt")));
                Assert.Equal(update.Nonce, File.ReadAllText(Path.Combine(update.Transaction, "health")));
                Assert.Equal("complete", update.ReadJournal().State);
            }
        }

        [Fact]
        public void RollsBackWhenNoHealthComes()
        {
            using (var update = new StagedUpdate("#!/bin/sh\nexit 0\n"))
            {
                // The script exits without writing health, and the health step is replaced by one
                // that always fails. Together they force the rollback path.
                Assert.False(UpdateInstaller.Apply(update.Journal, UpdateInstaller.WaitForProcess, UpdateInstaller.Launch, delegate { return false; }));
                Assert.Equal("old", File.ReadAllText(Path.Combine(update.Install, "version.txt")));
                Assert.Equal("rolled-back", update.ReadJournal().State);
                // The rejected new build is expected in exactly one failed-* folder.
                Assert.Single(Directory.GetDirectories(update.Transaction, "failed-*"));
                Assert.Contains("did not confirm", File.ReadAllText(Path.Combine(update.Transaction, "update-error.txt")));
            }
        }

        [Fact]
        public void LeavesTheInstallAloneWhenABackupIsAlreadyThere()
        {
            using (var update = new StagedUpdate(HealthyExe))
            {
                // A backup folder that this run did not make stops it before any move, and neither
                // that folder nor the install is moved.
                StagedUpdate.Write(Path.Combine(update.Transaction, "previous", "version.txt"), "older");
                Assert.False(UpdateInstaller.Apply(update.Journal, UpdateInstaller.WaitForProcess, UpdateInstaller.Launch, UpdateInstaller.WaitForHealth));
                Assert.Equal("old", File.ReadAllText(Path.Combine(update.Install, "version.txt")));
                // The earlier backup must survive unchanged, so the run cannot have moved it aside
                // or overwritten it.
                Assert.Equal("older", File.ReadAllText(Path.Combine(update.Transaction, "previous", "version.txt")));
                Assert.Equal("failed-before-replace", update.ReadJournal().State);
            }
        }

        [Fact]
        public void RefusesAStageThatDiffersFromTheSignedManifest()
        {
            using (var update = new StagedUpdate(HealthyExe))
            {
                // A changed file, an extra file and a manifest signed by another key are refused.
                File.WriteAllText(Path.Combine(update.Stage, "data", "version.txt"), "NEW");
                Assert.Throws<InvalidDataException>(() => update.Client().VerifyStagedForHelper(update.Journal));
                // Each tampered case is undone before the next one, so every refusal comes from a
                // single change.
                File.WriteAllText(Path.Combine(update.Stage, "data", "version.txt"), "new");
                File.WriteAllText(Path.Combine(update.Stage, "extra.dll"), "x");
                Assert.Throws<InvalidDataException>(() => update.Client().VerifyStagedForHelper(update.Journal));
                File.Delete(Path.Combine(update.Stage, "extra.dll"));
                // Re-signing over the restored stage leaves the listing correct, so only the wrong
                // key can cause this refusal.
                update.Sign(new RSACryptoServiceProvider(2048));
                Assert.Throws<InvalidDataException>(() => update.Client().VerifyStagedForHelper(update.Journal));
            }
        }

        [Fact]
        public void RefusesEveryStageWithTheEmptyKey()
        {
            using (var update = new StagedUpdate(HealthyExe))
            {
                // Run passes the empty key, so the updater itself refuses before anything moves.
                Assert.Equal(1, UpdaterProgram.Main(new[] { "--apply", update.Journal }));
                Assert.Equal("old", File.ReadAllText(Path.Combine(update.Install, "version.txt")));
                // The journal staying "ready" shows that the updater stopped before it recorded
                // any state change.
                Assert.Equal("ready", update.ReadJournal().State);
            }
        }

        [Fact]
        public void RecoversAnInterruptedJournal()
        {
            using (var update = new StagedUpdate(HealthyExe))
            {
                // Interrupted between the two moves: the old build sits in previous/.
                Directory.Move(update.Install, Path.Combine(update.Transaction, "previous"));
                // Recording "moving-new" while the install folder is missing reproduces a run that
                // stopped after the first move.
                update.SaveJournal("moving-new");
                // Main still returns 1, yet the old build is moved back in and the journal marked
                // rolled back.
                Assert.Equal(1, UpdaterProgram.Main(new[] { "--apply", update.Journal }));
                Assert.Equal("old", File.ReadAllText(Path.Combine(update.Install, "version.txt")));
                Assert.Equal("rolled-back", update.ReadJournal().State);
            }
        }
    }
}
