/*
 * Keeps per-user encrypted copies of analytics reports on disk so they can be reused instead of
 * rebuilt. Each workspace gets its own subfolder under the root, and each report type and day
 * count maps to one file there, so a write replaces whatever was stored for that pair. Write
 * serializes the report with its workspace, account, Instagram and end-date values into XML,
 * encrypts it with Windows data protection for the current user, and swaps it in through a temp
 * file. Read reverses this and returns the report only when every stored value matches the
 * request.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace SolleRia
{
    internal sealed class AnalyticsReportStore
    {
        readonly string root;
        public AnalyticsReportStore(string directory) { root = directory; }
        /// <summary>
        /// The folder name is the uppercase hex SHA-256 of the UTF-8 workspace string, 64
        /// characters, so any workspace text yields a fixed-length path segment.
        /// </summary>
        string DirectoryFor(string workspace)
        {
            using (var hash = SHA256.Create())
                return Path.Combine(root, BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(workspace))).Replace("-", ""));
        }
        /// <summary>
        /// The name is the type name, a dash and the day count, so a type named Summary with 30
        /// days becomes "Summary-30.vault". Account, Instagram and end date are not in the name and
        /// are checked inside the file instead.
        /// </summary>
        string FileFor<T>(string workspace, int days)
        {
            return Path.Combine(DirectoryFor(workspace), typeof(T).Name + "-" + days.ToString(CultureInfo.InvariantCulture) + ".vault");
        }
        /// <summary>
        /// Only the calendar day is kept, so two end times on the same day count as the same
        /// request.
        /// </summary>
        static string DateKey(DateTime end) { return end.ToString("yyyyMMdd", CultureInfo.InvariantCulture); }
        public T Read<T>(string workspace, string account, string instagram, int days, DateTime end) where T : class
        {
            string file = FileFor<T>(workspace, days);
            if (!File.Exists(file)) return null;
            try
            {
                // Decryption succeeds only for the Windows user who wrote the file. Otherwise the
                // CryptographicException is caught below and the result is null.
                byte[] payload = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
                // DTDs are refused and the document is capped at 8388608 characters before it is
                // deserialized.
                using (var stream = new MemoryStream(payload, false))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 8388608 }))
                {
                    var saved = (SavedAnalyticsReport<T>)Format<T>.Serializer.Deserialize(reader);
                    // A file for the same type and days but with a different account, Instagram
                    // value or end day counts as a miss, not an error.
                    if (saved.Workspace == workspace && saved.Account == account && saved.Instagram == instagram && saved.Days == days && saved.EndDate == DateKey(end)) return saved.Report;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (CryptographicException) { }
            catch (InvalidOperationException) { }
            return null;
        }
        public void Write<T>(string workspace, string account, string instagram, int days, DateTime end, T report)
        {
            // A random temp name beside the target lets CreateNew fail rather than overwrite, and
            // the real file stays intact until the swap.
            string file = FileFor<T>(workspace, days), temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally block removes the temp file whenever the swap did not happen, including
            // after a caught failure.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                var saved = new SavedAnalyticsReport<T> { Workspace = workspace, Account = account, Instagram = instagram, Days = days, EndDate = DateKey(end), Report = report };
                using (var stream = new MemoryStream()) { Format<T>.Serializer.Serialize(stream, saved); byte[] protectedPayload = ProtectedData.Protect(stream.ToArray(), null, DataProtectionScope.CurrentUser); using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(protectedPayload, 0, protectedPayload.Length); output.Flush(true); } }
                // File.Replace needs an existing target, which is why the first write for a pair
                // takes the Move branch.
                if (File.Exists(file)) File.Replace(temp, file, null, true); else File.Move(temp, file);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (CryptographicException) { }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public void Clear(string workspace)
        {
            string cache = DirectoryFor(workspace);
            if (!Directory.Exists(cache)) return;
            foreach (string file in Directory.GetFiles(cache, "*.vault")) File.Delete(file);
        }
        /// <summary>
        /// Holds one XmlSerializer per report type, built on first use and shared by Read and
        /// Write.
        /// </summary>
        static class Format<T>
        {
            internal static readonly XmlSerializer Serializer = new XmlSerializer(typeof(SavedAnalyticsReport<T>));
        }
    }
    public sealed class SavedAnalyticsReport<T>
    {
        public string Workspace { get; set; }
        public string Account { get; set; }
        public string Instagram { get; set; }
        public int Days { get; set; }
        public string EndDate { get; set; }
        public T Report { get; set; }
    }
}
