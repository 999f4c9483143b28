/*
 * Saves and loads a single JSON policy that allows one disposable Facebook test post to be
 * rescheduled. Save checks the policy with Valid, then writes it through a temporary file. Load
 * reads the file back and returns null for anything malformed, invalid, or bound to a different
 * workspace or page. Both methods run the same Valid check against a caller-supplied UTC now, so a
 * saved policy can only be loaded while its target and expiry windows still hold.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolleRia
{
    /// <summary>A disposable test policy: one exact native Facebook video, caption,
    /// native post ID, future target and short expiry.</summary>
    public sealed class FacebookDisposablePolicy
    {
        public string WorkspaceId { get; set; }
        public string PageId { get; set; }
        public string VideoId { get; set; }
        public string NativePostId { get; set; }
        public string Caption { get; set; }
        public DateTime TargetUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
        /// <summary>
        /// All timestamps must have Kind Utc, the three IDs must be 10 to 30 digits, and the
        /// caption must be non-blank and at most 10000 characters. The target must be more than 15
        /// minutes and at most 30 days ahead, on a whole minute, and the expiry must fall within
        /// the next hour. For example, with now at 12:00:00Z, a target of 12:15:00Z fails,
        /// 12:16:00Z passes and 12:16:30Z fails.
        /// </summary>
        private static bool Valid(FacebookDisposablePolicy p, DateTime now)
        {
            return p != null && now.Kind == DateTimeKind.Utc && !string.IsNullOrWhiteSpace(p.WorkspaceId) &&
                p.WorkspaceId.Length <= 128 && Regex.IsMatch(p.PageId ?? "", "^[0-9]{10,30}$") &&
                Regex.IsMatch(p.VideoId ?? "", "^[0-9]{10,30}$") && Regex.IsMatch(p.NativePostId ?? "", "^[0-9]{10,30}$") &&
                !string.IsNullOrWhiteSpace(p.Caption) && p.Caption.Length <= 10000 && p.TargetUtc.Kind == DateTimeKind.Utc && p.TargetUtc > now.AddMinutes(15) &&
                p.TargetUtc <= now.AddDays(30) && p.TargetUtc.Ticks % TimeSpan.TicksPerMinute == 0 &&
                p.ExpiresUtc.Kind == DateTimeKind.Utc && p.ExpiresUtc > now && p.ExpiresUtc <= now.AddHours(1);
        }
        public static void Save(string directory, FacebookDisposablePolicy p, DateTime now)
        {
            if (!Valid(p, now)) throw new ArgumentException("An exact disposable Facebook copy, caption, future minute and short expiry are required.");
            Directory.CreateDirectory(directory);
            // The temp name is unique per call and sits beside the target, so the final Replace or
            // Move stays in one directory.
            string path = Path.Combine(directory, "facebook-native-test-policy.json"), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // If serializing or moving fails, the finally block removes the leftover temp file.
            // After a successful swap the temp file no longer exists.
            try
            {
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(new { version = 1, disposableTest = true, workspace = p.WorkspaceId,
                    pageId = p.PageId, videoId = p.VideoId, nativePostId = p.NativePostId, caption = p.Caption,
                    targetUtc = p.TargetUtc.ToString("o"), expiresUtc = p.ExpiresUtc.ToString("o") }));
                // File.Replace needs an existing destination, so the first save moves the file
                // into place instead.
                if (File.Exists(path)) File.Replace(temp, path, null, true); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static FacebookDisposablePolicy Load(string directory, string workspace, string page, DateTime now)
        {
            string path = Path.Combine(directory, "facebook-native-test-policy.json");
            if (!File.Exists(path)) return null;
            // The 16 KiB size check runs before the file is read into memory.
            if (new FileInfo(path).Length > 16 * 1024) throw new InvalidOperationException("The Facebook test policy is too large.");
            var o = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(path));
            // text yields null for missing keys and for non-string values, so a numeric ID becomes
            // null and later fails Valid.
            object version, disposable; Func<string, string> text = k => o.ContainsKey(k) ? o[k] as string : null;
            DateTime target, expires;
            // "o" timestamps written from UTC values end in Z, and RoundtripKind parsing turns
            // them back into Kind Utc, which Valid requires.
            if (o == null || !o.TryGetValue("version", out version) || Convert.ToInt32(version) != 1 ||
                !o.TryGetValue("disposableTest", out disposable) || !(disposable is bool) || !(bool)disposable ||
                !DateTime.TryParse(text("targetUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out target) ||
                !DateTime.TryParse(text("expiresUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires)) return null;
            var result = new FacebookDisposablePolicy { WorkspaceId = text("workspace"), PageId = text("pageId"),
                VideoId = text("videoId"), NativePostId = text("nativePostId"), Caption = text("caption"),
                TargetUtc = target, ExpiresUtc = expires };
            // A policy that fails validation or belongs to another workspace or page returns null,
            // just like a missing file.
            return Valid(result, now) && result.WorkspaceId == workspace && result.PageId == page ? result : null;
        }
    }
}
