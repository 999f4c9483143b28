using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace SolleRia {
    /// <summary>
    /// The app's diagnostic log: one timestamped line per entry in logs/app.log under the data
    /// directory. Writing never throws; a failed write is dropped.
    /// </summary>
    internal static class Logs {
        static readonly object Gate = new object();
        /// <summary>
        /// Above this size the log starts again, keeping one previous file.
        /// </summary>
        const long MaxBytes = 1024 * 1024;

        internal static string FilePath { get { return Path.Combine(Store.DataDirectory, "logs", "app.log"); } }

        internal static void Write(string area, string message) {
            try {
                lock (Gate) {
                    string path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (File.Exists(path) && new FileInfo(path).Length > MaxBytes) {
                        string previous = path + ".1";
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(path, previous);
                    }
                    // One entry is one line, so a message's own line breaks are flattened.
                    File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " [" + area + "] " + (message ?? "").Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
                }
            } catch (Exception) { }
        }
    }

    /// <summary>
    /// General messages for the log; diagnostic ones are kept only with the diagnostic detail
    /// (exception or value) beside them.
    /// </summary>
    internal static class Logger {
        internal static void Write(string message, object detail = null, bool diagnostic = false) {
            Logs.Write(diagnostic ? "Diagnostic" : "App", detail == null ? message : message + " · " + detail);
        }

        /// <summary>
        /// Opens the record of one platform copy being prepared: a small file under logs/copies
        /// that names the video, its destinations and length. Returns the record's path.
        /// </summary>
        internal static string GeneratedPreview(string name, string label, TimeSpan? duration) {
            string path = Path.Combine(Path.GetDirectoryName(Logs.FilePath), "copies", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log");
            string entry = "Prepared copy of “" + name + "” for " + label + (duration.HasValue ? " (" + duration.Value.ToString(@"h\:mm\:ss") + ")" : "");
            try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + entry + Environment.NewLine); } catch (Exception) { }
            Write(entry, Path.GetFileName(path), true);
            return path;
        }

        /// <summary>
        /// Adds the copy's final state ("posted", "replaced") to its record.
        /// </summary>
        internal static void TransitionCopy(string path, string state) {
            try { if (!string.IsNullOrEmpty(path)) File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + state + Environment.NewLine); } catch (Exception) { }
            Write("Copy " + state, path == null ? null : Path.GetFileName(path), true);
        }
    }

    /// <summary>
    /// How a failure is told to the user and whether it was the user's own cancel.
    /// </summary>
    internal static class ErrorLog {
        /// <summary>
        /// ERROR_CANCELLED from a Windows dialog or sign-in window.
        /// </summary>
        const int Cancelled = 1223;

        internal static bool IsUserCancellation(Exception error) {
            if (error == null) return false;
            if (error is OperationCanceledException) return true;
            var win32 = error as Win32Exception;
            if (win32 != null && win32.NativeErrorCode == Cancelled) return true;
            return error.HResult == unchecked((int)0x800704C7);
        }

        /// <summary>
        /// The message is logged and shown without its exception type or inner stack.
        /// </summary>
        internal static string UserMessage(Exception error) {
            string text = UserFacingMessage.PlainText(error);
            Logs.Write("Error", (error == null ? "" : error.GetType().Name + ": ") + text);
            return string.IsNullOrWhiteSpace(text) ? "Something went wrong. Nothing further was changed." : text;
        }
    }

    internal static class UserFacingMessage {
        /// <summary>
        /// The innermost meaningful message on one line: aggregate and invocation wrappers are
        /// unwrapped, line breaks are joined.
        /// </summary>
        internal static string PlainText(Exception error) {
            while (error != null && error.InnerException != null && (error is AggregateException || error is System.Reflection.TargetInvocationException))
                error = error.InnerException;
            return UiNotice.PlainNoticeText(error);
        }
    }

    /// <summary>
    /// A recovery notice tied to the element the user was working in.
    /// </summary>
    internal static class UserRecovery {
        /// <summary>
        /// With only a message the notice just explains. With recover it offers that step
        /// ("Reset"); with an alternate it offers alternateLabel and runs recover on Close.
        /// </summary>
        internal static void Show(DependencyObject anchor, string message, Action recover = null, string alternateLabel = null, Action alternate = null) {
            var owner = anchor as Window ?? (anchor == null ? null : Window.GetWindow(anchor));
            if (alternate != null) {
                if (UiNotice.Show(owner, message, "Needs attention", MessageBoxButton.YesNo, MessageBoxImage.Warning, alternateLabel) == MessageBoxResult.Yes) alternate();
                else if (recover != null) recover();
            } else if (recover != null) {
                if (UiNotice.Show(owner, message, "Needs attention", MessageBoxButton.YesNo, MessageBoxImage.Warning, "Reset") == MessageBoxResult.Yes) recover();
            } else UiNotice.Show(owner, message, "Needs attention", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
