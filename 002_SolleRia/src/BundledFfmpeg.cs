using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolleRia
{
    /// <summary>
    /// The ffmpeg builds the media worker may use: the one shipped in the app folder first, then one
    /// found on PATH. Each is asked for its version; one that does not run is left out.
    /// </summary>
    internal static class BundledFfmpeg
    {
        internal sealed class Candidate
        {
            public string Path;
            public string Version;
            /// <summary>"bundled" for the app's own copy, "system" for one found on PATH.</summary>
            public string Role;
        }

        static string ExecutableName { get { return Environment.OSVersion.Platform == PlatformID.Win32NT ? "ffmpeg.exe" : "ffmpeg"; } }

        internal static List<Candidate> Candidates()
        {
            return Candidates(AppDomain.CurrentDomain.BaseDirectory, Environment.GetEnvironmentVariable("PATH"));
        }

        internal static List<Candidate> Candidates(string appFolder, string searchPath)
        {
            var found = new List<Candidate>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string bundled in new[] { System.IO.Path.Combine(appFolder, "ffmpeg", ExecutableName), System.IO.Path.Combine(appFolder, ExecutableName) })
                Add(found, seen, bundled, "bundled");
            foreach (string folder in (searchPath ?? "").Split(System.IO.Path.PathSeparator).Where(f => f.Trim().Length > 0))
                Add(found, seen, System.IO.Path.Combine(folder.Trim(), ExecutableName), "system");
            return found;
        }

        static void Add(List<Candidate> found, HashSet<string> seen, string path, string role)
        {
            if (!File.Exists(path) || !seen.Add(System.IO.Path.GetFullPath(path))) return;
            string version = Version(path);
            if (version != null) found.Add(new Candidate { Path = path, Version = version, Role = role });
        }

        /// <summary>The version from the first line of "ffmpeg -version", or null when it does not run.</summary>
        internal static string Version(string path)
        {
            try
            {
                var start = new ProcessStartInfo(path, "-hide_banner -version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                using (var process = Process.Start(start))
                {
                    string first = process.StandardOutput.ReadLine() ?? "";
                    process.StandardOutput.ReadToEnd();
                    if (!process.WaitForExit(10000)) { try { process.Kill(); } catch (InvalidOperationException) { } return null; }
                    Match match = Regex.Match(first, @"^ffmpeg version (\S+)");
                    return process.ExitCode == 0 && match.Success ? match.Groups[1].Value : null;
                }
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is IOException || ex is InvalidOperationException) { return null; }
        }
    }
}
