/*
 * Opens platform pages in a separate browser profile for each creator workspace. StudioTarget
 * builds a YouTube Studio address from a checked channel and an optional video id.
 * IsPlatformAddress accepts only https addresses on a fixed set of hosts. Launch applies that
 * check, then starts one of two browser executables with a profile folder from ProfileDirectory,
 * or hands the address to the shell when neither executable is found. WorkspaceFilePath separately
 * rewrites long paths into extended-length form for file calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace SolleRia
{
    internal static class WorkspaceFilePath
    {
        internal static string ForIO(string path)
        {
            // Paths under 240 characters, and paths that already have the prefix, pass through
            // unchanged. A longer path is made absolute first, since the extended prefix turns off
            // relative-path handling.
            if (path.Length < 240 || path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\" + full;
            // A UNC path keeps everything after its two leading backslashes, so \\server\share\a
            // becomes \\?\UNC\server\share\a.
            return @"\\?\UNC\" + full.Substring(2);
        }
    }
    internal static class WorkspaceMediaBrowser
    {
        /// <summary>
        /// Names the profile folder by the lowercase hex SHA-256 of the workspace's UTF-8 bytes,
        /// which is always 64 characters. Any workspace text therefore gives a valid folder name,
        /// and the same workspace always maps to the same folder.
        /// </summary>
        internal static string ProfileDirectory(string root, string workspace)
        {
            if (string.IsNullOrWhiteSpace(workspace)) throw new ArgumentException("Choose a creator workspace first.");
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(workspace))).Replace("-", "").ToLowerInvariant();
                return Path.Combine(root, "media-browser", hash);
            }
        }
        internal static string StudioTarget(string connectedChannel, string expectedChannel, string videoId)
        {
            // The connected channel must be UC followed by 22 id characters, 24 characters in all,
            // and must equal the expected channel exactly. A null channel becomes empty and fails
            // the pattern.
            if (!Regex.IsMatch(connectedChannel ?? "", @"\AUC[A-Za-z0-9_-]{22}\z") || connectedChannel != expectedChannel)
                throw new InvalidOperationException("Connect the YouTube channel for this workspace in Accounts.");
            // A null video id means the channel's video list. Any other id must be exactly 11 id
            // characters, anchored with \z so that a trailing newline does not pass.
            if (videoId == null) return "https://studio.youtube.com/channel/" + connectedChannel + "/videos";
            if (!Regex.IsMatch(videoId, @"\A[A-Za-z0-9_-]{11}\z"))
                throw new InvalidOperationException("This video link is incomplete. Open the channel from Accounts.");
            return "https://studio.youtube.com/video/" + videoId + "/edit";
        }
        internal static bool IsPlatformAddress(string url)
        {
            Uri uri;
            // Only absolute https addresses on the default port with no user info pass. Control
            // characters and double quotes are rejected because Launch puts the address inside
            // double quotes on a command line.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo != "" || url.Any(c => char.IsControl(c) || c == '"')) return false;
            string[] domains = { "youtube.com", "facebook.com", "instagram.com", "tiktok.com" };
            // A host passes if it equals one of three fixed hosts, or equals one of the four
            // domains, or ends with a dot followed by one of them. The dot stops a host that only
            // ends in the same letters from matching.
            return uri.Host == "accounts.google.com" || uri.Host == "youtu.be" || uri.Host == "fb.watch" || domains.Any(domain => uri.Host == domain || uri.Host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
        }
        internal static bool Launch(string workspace, string url)
        {
            if (!IsPlatformAddress(url)) throw new ArgumentException("Unexpected media platform address.");
            var uri = new Uri(url);
            // Tries each browser path under all three folders before moving to the next browser,
            // so the first browser wins wherever it is installed. Empty special-folder results are
            // skipped.
            string[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
            string[] relatives = { @"Microsoft\Edge\Application\msedge.exe", @"Google\Chrome\Application\chrome.exe" };
            string app = relatives.SelectMany(relative => roots, (relative, dir) => new { relative, dir }).Where(a => !string.IsNullOrEmpty(a.dir)).Select(a => Path.Combine(a.dir, a.relative)).FirstOrDefault(File.Exists);
            if (app == null)
            {
                // With no browser found, the shell opens the address with its default handler, and
                // the method reports true without checking that anything started.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                return true;
            }
            string profile = ProfileDirectory(Store.DataDirectory, workspace);
            Directory.CreateDirectory(profile);
            // The profile path and the address are quoted as separate arguments. The two flags
            // skip the first-run and default-browser prompts in the new profile.
            var args = "--user-data-dir=\"" + profile + "\" --no-first-run --no-default-browser-check \"" + uri.AbsoluteUri + "\"";
            // Disposing the Process object only releases its handle, and the browser keeps
            // running. The result is false when Start returns no process.
            using (var browser = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(app, args) { UseShellExecute = false })) return browser != null;
        }
    }
}
