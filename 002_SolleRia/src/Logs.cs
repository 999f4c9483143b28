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
    }

    /// <summary>
    /// How a failure is told to the user and whether it was the user's own cancel.
    /// </summary>
    internal static class ErrorLog {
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
}
