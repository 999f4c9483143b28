/*
 * Keeps each workspace's supporter comments in one file encrypted with Windows DPAPI for the
 * current user, and merges fetched comment batches into it. Load decrypts and validates the file,
 * Save encrypts it and swaps it in, and Merge and Edit each run Load, a change and Save as one
 * step. Load, Save, Merge and Edit take a single static lock, which nested Load and Save calls
 * take again reentrantly. MergeInto takes no lock and works only on the in-memory inbox it is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public static class SupporterStore
    {
        static readonly object gate = new object();
        static string PathFor(string workspace)
        {
            // Rejects blank names, any invalid file-name character (path separators included) and
            // "..", so the workspace stays a single file name inside the supporters folder.
            if (string.IsNullOrWhiteSpace(workspace) ||
                workspace.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                workspace.Contains(".."))
                throw new ArgumentException("Invalid workspace.");
            return Path.Combine(Store.DataDirectory, "supporters", workspace + ".bin");
        }
        static byte[] Entropy(string workspace)
        {
            // Because the workspace is part of the entropy, a file decrypts only under the
            // workspace it was saved for; a copy renamed to another workspace fails in Unprotect.
            return Encoding.UTF8.GetBytes("Midnight.Supporters.v1|" + workspace);
        }
        public static SupporterInbox Load(string workspace)
        {
            lock (gate)
            {
            string path = PathFor(workspace);
            // With no file yet, a fresh inbox for the workspace is returned instead of an error.
            if (!File.Exists(path)) return new SupporterInbox { Workspace = workspace };
            byte[] bytes = null;
            try
            {
                bytes = ProtectedData.Unprotect(File.ReadAllBytes(path),
                    Entropy(workspace), DataProtectionScope.CurrentUser);
                var s = new JavaScriptSerializer { MaxJsonLength = 16000000 };
                var data = s.Deserialize<SupporterInbox>(Encoding.UTF8.GetString(bytes));
                // The decrypted inbox must name this workspace, have both lists and hold no
                // comment from another workspace.
                if (data == null || data.Workspace != workspace ||
                    data.Comments == null || data.Sources == null ||
                    data.Comments.Any(c => c.Workspace != workspace))
                    throw new Exception();
                return data;
            }
            catch
            {
                // Any failure, whether in decryption, parsing or the checks above, becomes this
                // one exception; Load never writes, so the file on disk is left as it was.
                throw new InvalidOperationException("Saved comments could not be read. The existing file was preserved.");
            }
            finally
            {
                // Clears the decrypted bytes whether or not reading succeeded.
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
            }
            }
        }
        public static void Save(SupporterInbox data)
        {
            lock (gate)
            {
            // A comment tagged with another workspace stops the save before anything is written.
            if (data == null || data.Comments.Any(c => c.Workspace != data.Workspace))
                throw new InvalidOperationException("Comment workspace mismatch.");
            string path = PathFor(data.Workspace);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] plain = Encoding.UTF8.GetBytes(
                new JavaScriptSerializer { MaxJsonLength = 16000000 }.Serialize(data));
            string tmp = path + ".tmp";
            try
            {
                File.WriteAllBytes(tmp, ProtectedData.Protect(plain,
                    Entropy(data.Workspace), DataProtectionScope.CurrentUser));
                // Replace swaps the new file in and keeps the previous one as .bak; a first save
                // just moves the temp file into place.
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
                else File.Move(tmp, path);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
            }
            }
        }
        /// <summary>
        /// Load, merge and save happen under one hold of the lock, so no other call in this class
        /// can save between this read and this write.
        /// </summary>
        public static SupporterInbox Merge(string workspace, SupporterSource source)
        {
            lock (gate)
            {
            var data = Load(workspace);
            MergeInto(data, source);
            Save(data);
            return data;
            }
        }
        public static void MergeInto(SupporterInbox data, SupporterSource source)
        {
            // All identity checks run before anything changes: each incoming comment must match
            // this workspace, account and platform and have an Id, or the inbox is left untouched.
            if (source.Comments.Any(c => c.Workspace != data.Workspace ||
                c.Account != source.Account || c.Platform != source.Platform ||
                string.IsNullOrWhiteSpace(c.Id)))
                throw new InvalidOperationException("Source returned mismatched comment identities.");
            var previous = data.Sources.FirstOrDefault(s => s.Platform == source.Platform);
            // A source that arrives without a receive time keeps the previous one, but only when
            // the platform's account is unchanged.
            if (!source.ReceivedUtc.HasValue && previous != null &&
                previous.Account == source.Account)
                source.ReceivedUtc = previous.ReceivedUtc;
            data.Sources.RemoveAll(s => s.Platform == source.Platform);
            // The stored source is a new object holding only these fields, so Sources does not
            // keep a reference to the incoming comments.
            data.Sources.Add(new SupporterSource {
                Platform = source.Platform, Account = source.Account,
                Complete = source.Complete, WindowStartUtc = source.WindowStartUtc,
                ReceivedUtc = source.ReceivedUtc, Message = source.Message });
            // Switching accounts on a platform drops every stored comment of the old account.
            data.Comments.RemoveAll(c => c.Platform == source.Platform &&
                c.Account != source.Account);
            var keys = new HashSet<string>(source.Comments.Select(c => c.Key));
            // Only a complete batch marks absences: stored comments on this platform created at or
            // after WindowStartUtc (at any time if there is no window) whose key is not in the
            // batch get Missing set.
            if (source.Complete)
                foreach (var c in data.Comments.Where(c => c.Platform == source.Platform &&
                    (!source.WindowStartUtc.HasValue ||
                    c.CreatedUtc >= source.WindowStartUtc.Value) && !keys.Contains(c.Key)))
                    c.Missing = true;
            foreach (var incoming in source.Comments)
            {
                var old = data.Comments.FirstOrDefault(c => c.Key == incoming.Key);
                if (old != null)
                {
                    // The incoming comment replaces the stored one with the same key, and the
                    // draft survives only when the text is unchanged: "hi" to "hi" keeps it, "hi"
                    // to "hi!" clears it.
                    incoming.Draft = old.Text == incoming.Text ? old.Draft : null;
                    // Send fields carry over unless the incoming comment already has a SentId of
                    // its own.
                    if (string.IsNullOrEmpty(incoming.SentId))
                    {
                        incoming.SentId = old.SentId;
                        incoming.SentText = old.SentText;
                        incoming.SendState = old.SendState;
                    }
                    data.Comments.Remove(old);
                }
                data.Comments.Add(incoming);
            }
        }
        public static void Edit(string workspace, string key, Action<SupporterComment> edit)
        {
            lock (gate)
            {
                var data = Load(workspace);
                // Single throws if the key is absent or matches more than one comment; if edit
                // throws, Save is skipped and the file keeps its earlier contents.
                SupporterComment c = data.Comments.Single(x => x.Key == key);
                edit(c);
                Save(data);
            }
        }
    }
}
