/*
 * Applies a staged application update described by a JSON transaction file, and rolls it back when
 * it fails or was interrupted. Apply validates the folder layout and takes a named mutex derived
 * from the install path. It then waits for the running app to exit, moves the install folder to
 * the backup and the staged folder into its place, launches the new executable, and waits for it
 * to write the nonce to the health file. Before each move or launch, the new state is saved to the
 * transaction file, so RecoverInterrupted can later read that state under the same mutex and
 * restore the backup. Run passes the three delegate fields to Apply as its defaults.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
namespace SolleRia
{
    public static class UpdateInstaller
    {
        /// <summary>
        /// Waits up to two minutes for the process to exit. The ArgumentException that
        /// GetProcessById raises for a process that is not running is swallowed, so an app that has
        /// already closed counts as exited.
        /// </summary>
        internal static Action<int> WaitForProcess = delegate(int pid)
        {
            try { using (Process p = Process.GetProcessById(pid)) { if (!p.WaitForExit(120000)) throw new IOException("Close SolleRia before installing the update."); } }
            catch (ArgumentException) { }
        };
        internal static Func<string, string, Process> Launch = delegate(string exe, string args)
        {
            return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
        };
        /// <summary>
        /// Polls 120 times at 500 ms, about 60 seconds, until the file's whole content equals the
        /// nonce exactly; other content keeps it polling.
        /// </summary>
        internal static Func<string, string, bool> WaitForHealth = delegate(string file, string nonce)
        {
            for (int i = 0; i < 120; i++)
            {
                if (File.Exists(file) && File.ReadAllText(file) == nonce) return true;
                Thread.Sleep(500);
            }
            return false;
        };
        private static string InstallKey(string path)
        {
            // The full path is lowercased so that case variants of one folder share a lock. It is
            // then hashed with SHA-256, hex-encoded without dashes and cut to 24 hex characters,
            // which are the first 12 bytes.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
        }
        internal static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        }
        /// <summary>
        /// Writes to a ".tmp" sibling, forces it to disk, then replaces or moves it over the
        /// target, so the transaction file is swapped whole rather than left half-written.
        /// </summary>
        internal static void Save(string path, UpdateTransaction tx)
        {
            string temp = path + ".tmp";
            using (FileStream file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(file))
            {
                writer.Write(Json().Serialize(tx));
                writer.Flush();
                file.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        internal static void Validate(UpdateTransaction t, string path)
        {
            string transaction = Path.GetFullPath(Path.GetDirectoryName(path)).TrimEnd('\\');
            string install = Path.GetFullPath(t.Install).TrimEnd('\\');
            // The file must be transaction.json in a folder named ".mmm-update-…" that sits beside
            // the install folder. Stage, Backup and Health must equal that folder's application,
            // previous and health subpaths as exact strings. The nonce must be 32 lowercase hex
            // characters, and install must not be a drive root. For example, install
            // C:\Apps\SolleRia needs C:\Apps\.mmm-update-x\transaction.json.
            if (Path.GetFileName(path) != "transaction.json" || !Path.GetFileName(transaction).StartsWith(".mmm-update-", StringComparison.Ordinal) ||
                Path.GetDirectoryName(transaction) != Path.GetDirectoryName(install) || t.Stage != Path.Combine(transaction, "application") ||
                t.Backup != Path.Combine(transaction, "previous") || t.Health != Path.Combine(transaction, "health") || t.ProcessId <= 0 || t.Nonce == null || !Regex.IsMatch(t.Nonce, "^[a-f0-9]{32}$") || install == Path.GetPathRoot(install).TrimEnd('\\'))
                throw new InvalidDataException("Invalid installation transaction.");
            // Any of these folders that exists and is a reparse point (junction or symlink) is
            // rejected; missing folders pass, because Stage or Backup are absent in some states.
            string[] folders = new string[] { transaction, install, t.Stage, t.Backup };
            foreach (string folder in folders)
                if (Directory.Exists(folder) && IsLink(folder)) throw new InvalidDataException("Linked update folders are unsupported.");
        }
        internal static bool IsLink(string path)
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        internal static bool Apply(string path, Action<int> wait, Func<string, string, Process> launch, Func<string, string, bool> health)
        {
            UpdateTransaction tx = Json().Deserialize<UpdateTransaction>(File.ReadAllText(path)); Validate(tx, path);
            Process newProcess = null;
            using (Mutex mutex = new Mutex(false, "Local\\MidnightUpdate-" + InstallKey(tx.Install)))
            {
                bool owned = false, moved = false;
                try
                {
                    // WaitOne(0) does not wait. An abandoned mutex means the previous holder died
                    // while holding it, and this thread then owns it, so it counts as acquired.
                    try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("Another update is running.");
                    if (tx.State != "ready") throw new InvalidDataException("This update transaction has already run. Review recovery records before retrying.");
                    wait(tx.ProcessId);
                    // Backup must not exist yet, while both install and stage must.
                    if (Directory.Exists(tx.Backup) || !Directory.Exists(tx.Install) || !Directory.Exists(tx.Stage)) throw new IOException("Installation folders changed before update.");
                    // The state is saved and moved is set before the first move, so a crash leaves
                    // "moving-old" for recovery. The catch below restores whenever the backup
                    // folder exists.
                    tx.State = "moving-old"; Save(path, tx); moved = true;
                    Directory.Move(tx.Install, tx.Backup);
                    tx.State = "moving-new"; Save(path, tx);
                    Directory.Move(tx.Stage, tx.Install);
                    tx.State = "starting"; Save(path, tx);
                    newProcess = launch(Path.Combine(tx.Install, "SolleRia.exe"), "--update-health \"" + path + "\" " + tx.Nonce);
                    // The child id is recorded so recovery can kill the new process; it is 0 when
                    // launch returned null.
                    tx.ChildProcessId = newProcess == null ? 0 : newProcess.Id; Save(path, tx);
                    if (!health(tx.Health, tx.Nonce)) throw new IOException("The updated application did not confirm a successful startup.");
                    tx.State = "complete"; Save(path, tx);
                    return true;
                }
                catch (Exception ex)
                {
                    // The new process is stopped before its folder is moved back.
                    if (newProcess != null) { try { if (!newProcess.HasExited) { newProcess.Kill(); newProcess.WaitForExit(10000); } } catch { } }
                    if (moved && Directory.Exists(tx.Backup))
                    {
                        try
                        {
                            // A half-installed folder is moved aside into the transaction folder
                            // under a random name, not deleted. Then the backup is restored and
                            // the old app is relaunched with no arguments.
                            if (Directory.Exists(tx.Install)) Directory.Move(tx.Install, Path.Combine(Path.GetDirectoryName(path), "failed-" + Guid.NewGuid().ToString("N")));
                            Directory.Move(tx.Backup, tx.Install);
                            tx.State = "rolled-back";
                            Save(path, tx);
                            try { launch(Path.Combine(tx.Install, "SolleRia.exe"), ""); } catch { }
                        }
                        catch
                        {
                            // If the restore itself fails, the state is left as recovery-required;
                            // saving that state is best-effort.
                            tx.State = "recovery-required";
                            try { Save(path, tx); } catch { }
                        }
                    }
                    else if (owned)
                    {
                        tx.State = "failed-before-replace";
                        try { Save(path, tx); } catch { }
                    }
                    // This write is unguarded, so a failure here propagates out of Apply instead
                    // of returning false.
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), "update-error.txt"), ex.GetType().Name + ": " + ex.Message);
                    return false;
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
        internal static bool RecoverInterrupted(string path)
        {
            UpdateTransaction tx = Json().Deserialize<UpdateTransaction>(File.ReadAllText(path));
            Validate(tx, path);
            using (Mutex mutex = new Mutex(false, "Local\\MidnightUpdate-" + InstallKey(tx.Install)))
            {
                bool owned = false;
                try
                {
                    try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("Another update is running.");
                    return RecoverUnlocked(path);
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
        private static bool RecoverUnlocked(string path)
        {
            // The file is re-read after the lock is taken, so the state reflects whichever run
            // held the lock last.
            UpdateTransaction tx = Json().Deserialize<UpdateTransaction>(File.ReadAllText(path));
            Validate(tx, path);
            // Finished and "ready" transactions need no recovery, so nothing is changed.
            if (tx.State == "complete" || tx.State == "rolled-back" || tx.State == "failed-before-replace") return false;
            if (tx.State == "ready") return false;
            if (Directory.Exists(tx.Backup))
            {
                // The recorded child is killed only while it still runs from the installed
                // executable's path, which guards against a reused process id. A process that no
                // longer exists is ignored.
                if (tx.ChildProcessId > 0)
                {
                    try
                    {
                        using (Process child = Process.GetProcessById(tx.ChildProcessId))
                            if (!child.HasExited && string.Equals(child.MainModule.FileName, Path.Combine(tx.Install, "SolleRia.exe"), StringComparison.OrdinalIgnoreCase)) { child.Kill(); child.WaitForExit(10000); }
                    }
                    catch (ArgumentException) { }
                }
                if (Directory.Exists(tx.Install)) Directory.Move(tx.Install, Path.Combine(Path.GetDirectoryName(path), "failed-" + Guid.NewGuid().ToString("N")));
                Directory.Move(tx.Backup, tx.Install);
                tx.State = "rolled-back"; Save(path, tx);
                return true;
            }
            // With no backup, the old install was never moved, so it is marked
            // failed-before-replace; a missing install cannot be fixed here.
            if (!Directory.Exists(tx.Install)) throw new IOException("Update recovery needs attention. The previous application is retained in the update transaction folder if available.");
            tx.State = "failed-before-replace"; Save(path, tx);
            return false;
        }
        public static int Run(string path)
        {
            UpdateTransaction tx = Json().Deserialize<UpdateTransaction>(File.ReadAllText(path));
            // A transaction that is not "ready" triggers recovery and exits with 1 whatever
            // recovery returns. Otherwise the staged files are verified before Apply, whose result
            // maps to 0 or 1.
            if (tx.State != "ready") { RecoverInterrupted(path); return 1; }
            UpdateClient client = new UpdateClient("https://updates.example/updates/windows/stable/manifest.json", "", -1);
            client.VerifyStagedForHelper(path);
            return Apply(path, WaitForProcess, Launch, WaitForHealth) ? 0 : 1;
        }
    }
}
