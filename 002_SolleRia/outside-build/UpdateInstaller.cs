/*
 * Applies a staged application update by swapping folders under a JSON transaction record, and
 * rolls the swap back on failure. Main passes the transaction path to Run. Run either recovers an
 * interrupted run, or verifies the staged files and calls Apply with delegates for waiting,
 * launching and health polling. Apply and RecoverInterrupted both call Validate first and hold a
 * named per-install mutex, so only one of them acts on an install at a time. Each forward state is
 * saved before the folder move or launch it names, which lets RecoverUnlocked tell how far an
 * interrupted run got.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SolleRia
{
    public static class UpdateInstaller
    {
        private static Action<int> wait;
        private static Func<string,string,Process> launch;
        private static Func<string,string,bool> health;

        /// <summary>
        /// Derives the mutex suffix from the install path. The full path is lowercased so
        /// differently cased spellings of one folder share a lock, then hashed with SHA-256, and
        /// only the first 24 hex characters of the hyphen-free digest are kept.
        /// </summary>
        static string InstallKey(string path)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToLowerInvariant()))).Replace("-", "").Substring(0,24);
        }

        static System.Web.Script.Serialization.JavaScriptSerializer Json()
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        }

        /// <summary>
        /// Writes the record to a .tmp sibling and flushes it through to disk. It then swaps the
        /// file in with File.Replace, or File.Move when no record exists yet, so a crash mid-write
        /// leaves the previous record readable rather than a truncated one.
        /// </summary>
        static void Save(string path, UpdateTransaction tx)
        {
            string temp = path + ".tmp";
            using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(output)) { writer.Write(Json().Serialize(tx)); writer.Flush(); output.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }

        /// <summary>
        /// Throws unless the record has the expected layout. The file must be transaction.json
        /// inside a folder whose name starts with .mmm-update-, and that folder must sit beside the
        /// install folder. Stage, Backup and Health must be its application, previous and health
        /// subfolders. The process id must be positive, the nonce 32 lowercase hex characters, and
        /// the install not a drive root. Path comparisons are ordinal and exact, so paths that
        /// differ only in case are rejected.
        /// </summary>
        internal static void Validate(UpdateTransaction t, string path)
        {
            string root = Path.GetFullPath(Path.GetDirectoryName(path)).TrimEnd('\\');
            string dir = Path.GetFullPath(t.Install).TrimEnd('\\');
            if (Path.GetFileName(path) != "transaction.json" || !Path.GetFileName(root).StartsWith(".mmm-update-", StringComparison.Ordinal) || Path.GetDirectoryName(root) != Path.GetDirectoryName(dir) || t.Stage != Path.Combine(root, "application") || t.Backup != Path.Combine(root, "previous") || t.Health != Path.Combine(root, "health") || t.ProcessId <= 0 || t.Nonce == null || !Regex.IsMatch(t.Nonce, "^[a-f0-9]{32}$") || dir == Path.GetPathRoot(dir).TrimEnd('\\'))
                throw new InvalidDataException("Invalid installation transaction.");
            // Existing folders that are reparse points, such as symbolic links or junctions, are
            // refused, so the moves below act on the folders named in the record.
            foreach (string path2 in new[] { root, dir, t.Stage, t.Backup })
                if (Directory.Exists(path2) && (File.GetAttributes(path2) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked update folders are unsupported.");
        }

        /// <summary>
        /// Returns true only after the new build confirms its startup. Any failure after the lock
        /// is taken is recorded in the transaction and in update-error.txt, and the method returns
        /// false.
        /// </summary>
        internal static bool Apply(string path, Action<int> wait, Func<string,string,Process> launch, Func<string,string,bool> health)
        {
            UpdateTransaction t = Json().Deserialize<UpdateTransaction>(File.ReadAllText(path));
            Validate(t,path);
            Process child = null;
            using (Mutex mutex = new Mutex(false, @"Local\MidnightUpdate-" + InstallKey(t.Install)))
            {
                // moved marks that the state has reached moving-old, the point from which a
                // rollback may be needed. It is set before the move itself, so a failed move still
                // reaches the rollback check, which then finds no backup and records
                // failed-before-replace.
                bool locked = false, moved = false;
                try
                {
                    // WaitOne(0) does not block. An abandoned mutex still grants ownership, so an
                    // earlier holder that died does not lock out this run.
                    try { locked = mutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; }
                    if (!locked) throw new IOException("Another update is running.");
                    // Only a record still in ready is applied, so rerunning the same record cannot
                    // repeat the folder swap.
                    if (t.State != "ready") throw new InvalidDataException("This update transaction has already run. Review recovery records before retrying.");
                    wait(t.ProcessId);
                    // Backup must not exist yet, since it is the target of the first move, and
                    // both source folders must still be present once the old app has exited.
                    if (Directory.Exists(t.Backup) || !Directory.Exists(t.Install) || !Directory.Exists(t.Stage)) throw new IOException("Installation folders changed before update.");
                    t.State = "moving-old"; Save(path,t); moved = true;
                    Directory.Move(t.Install,t.Backup);
                    t.State = "moving-new"; Save(path,t);
                    Directory.Move(t.Stage,t.Install);
                    t.State = "starting"; Save(path,t);
                    // The new build receives the transaction path and the nonce; health then waits
                    // for that nonce to appear in the health file.
                    child = launch(Path.Combine(t.Install,"SolleRia.exe"),"--update-health \"" + path + "\" " + t.Nonce);
                    // The child id is saved so RecoverUnlocked can stop this process if the helper
                    // is interrupted before the outcome is known.
                    t.ChildProcessId = child == null ? 0 : child.Id;
                    Save(path,t);
                    if (!health(t.Health,t.Nonce)) throw new IOException("The updated application did not confirm a successful startup.");
                    t.State = "complete"; Save(path,t);
                    return true;
                }
                catch (Exception ex)
                {
                    // Failing to take the lock has changed nothing on disk, so the exception is
                    // passed on without touching the record.
                    if (!locked) throw;
                    if (child != null) { try { if (!child.HasExited) { child.Kill(); child.WaitForExit(10000); } } catch {} }
                    // A rollback is needed only once this run has moved the old install to the
                    // backup; a backup that was there before belongs to no move of this run.
                    if (moved && Directory.Exists(t.Backup))
                    {
                        try
                        {
                            // The replaced install is moved into the transaction folder under a
                            // unique failed- name, which frees the install path for the backup.
                            if (Directory.Exists(t.Install)) Directory.Move(t.Install, Path.Combine(Path.GetDirectoryName(path), "failed-" + Guid.NewGuid().ToString("N")));
                            Directory.Move(t.Backup,t.Install); t.State = "rolled-back"; Save(path,t);
                            try { launch(Path.Combine(t.Install,"SolleRia.exe"),""); } catch {}
                        }
                        catch { t.State = "recovery-required"; try { Save(path,t); } catch {} }
                    }
                    else { t.State = "failed-before-replace"; try { Save(path,t); } catch {} }
                    // This error file is written on every failure path once the lock is held,
                    // including after a successful rollback.
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(path),"update-error.txt"), ex.GetType().Name + ": " + ex.Message);
                    return false;
                }
                finally { if (locked) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Takes the same per-install mutex as Apply, without waiting, and then delegates to
        /// RecoverUnlocked. Returns whether a rollback was performed.
        /// </summary>
        internal static bool RecoverInterrupted(string path)
        {
            UpdateTransaction t = Json().Deserialize<UpdateTransaction>(File.ReadAllText(path));
            Validate(t, path);
            using (Mutex mutex = new Mutex(false, @"Local\MidnightUpdate-" + InstallKey(t.Install)))
            {
                bool locked = false;
                try { try { locked = mutex.WaitOne(0); } catch (AbandonedMutexException) { locked = true; } if (!locked) throw new IOException("Another update is running."); return RecoverUnlocked(path); }
                finally { if (locked) mutex.ReleaseMutex(); }
            }
        }

        static bool RecoverUnlocked(string path)
        {
            // Rereads the record under the lock, since another run may have changed it after the
            // caller read it.
            UpdateTransaction t = Json().Deserialize<UpdateTransaction>(File.ReadAllText(path));
            Validate(t, path);
            // Terminal states and a not-yet-started record need no recovery.
            if (t.State == "complete" || t.State == "rolled-back" || t.State == "failed-before-replace") return false;
            if (t.State == "ready") return false;
            // A present backup means the old install was moved away, so it is restored whatever
            // step the interrupted run reached.
            if (Directory.Exists(t.Backup))
            {
                if (t.ChildProcessId > 0)
                {
                    // The saved id is killed only when that process still runs the installed
                    // executable, since the id may belong to another process by now.
                    // GetProcessById throws ArgumentException when no such process runs.
                    try { using (Process child = Process.GetProcessById(t.ChildProcessId)) if (!child.HasExited && string.Equals(child.MainModule.FileName,Path.Combine(t.Install,"SolleRia.exe"), StringComparison.OrdinalIgnoreCase)) { child.Kill(); child.WaitForExit(10000); } }
                    catch (ArgumentException) {}
                }
                if (Directory.Exists(t.Install)) Directory.Move(t.Install, Path.Combine(Path.GetDirectoryName(path), "failed-" + Guid.NewGuid().ToString("N")));
                Directory.Move(t.Backup,t.Install); t.State = "rolled-back"; Save(path,t); return true;
            }
            // With no backup and no install, neither folder is where it belongs, so this throws
            // rather than guessing.
            if (!Directory.Exists(t.Install)) throw new IOException("Update recovery needs attention. The previous application is retained in the update transaction folder if available.");
            t.State = "failed-before-replace"; Save(path,t); return false;
        }

        public static int Run(string path)
        {
            UpdateTransaction t = Json().Deserialize<UpdateTransaction>(File.ReadAllText(path));
            // A record past ready is treated as interrupted: it is recovered, and the run reports
            // exit code 1.
            if (t.State != "ready") { RecoverInterrupted(path); return 1; }
            UpdateClient verifier = new UpdateClient("https://updates.example/updates/windows/stable/manifest.json", "", -1);
            // The staged files are checked before Apply touches any folder.
            verifier.VerifyStagedForHelper(path);
            bool installed=Apply(path, delegate(int pid){
                // Waits up to 120 s for the running app to exit. An id with no running process
                // counts as already exited.
                try { using (Process app = Process.GetProcessById(pid)) if (!app.WaitForExit(120000)) throw new IOException("Close SolleRia before installing the update."); }
                catch (ArgumentException) {}
            }, delegate(string exe, string args) {
                ProcessStartInfo info=new ProcessStartInfo(exe,args); info.UseShellExecute=false; info.WorkingDirectory=Path.GetDirectoryName(exe);
                return Process.Start(info);
            }, delegate(string file,string nonce){
                // Polls the health file 120 times at 500 ms intervals, about 60 s in all, and
                // needs its whole content to equal the nonce exactly.
                for(int i=0;i<120;i++){if(File.Exists(file)&&File.ReadAllText(file)==nonce)return true;Thread.Sleep(500);}
                return false;
            });
            return installed ? 0 : 1;
        }
    }

    public static class UpdaterProgram
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // Exit codes are 2 for wrong arguments, 0 for an installed update, and 1 for any
                // failure or exception.
                if (args.Length != 2 || args[0] != "--apply") return 2;
                return UpdateInstaller.Run(Path.GetFullPath(args[1]));
            }
            catch (Exception ex) { Console.Error.WriteLine("Update could not proceed: " + ex.Message); return 1; }
        }
    }
}
