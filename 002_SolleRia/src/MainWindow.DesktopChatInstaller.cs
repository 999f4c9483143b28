using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Applies a change to the settings, then saves them.
        /// </summary>
        private void Save(Action change)
        {
            change();
            Save();
        }

        /// <summary>
        /// Posts JSON to the app's local API (a string body is sent as it is); null when it does
        /// not answer.
        /// </summary>
        static string Post(int port, string path, object body, string accessToken)
        {
            string json = body as string ?? JS.Serialize(body);
            return Task.Run(() => LocalApi.SendAsync(port, path, "POST", json, accessToken)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A ChatGPT draft that brings a title but no caption keeps the caption the request was
        /// made with.
        /// </summary>
        static void PreserveOriginalCaption(Video video, string text, VideoReviewMetadata drafted)
        {
            if (drafted == null || string.IsNullOrWhiteSpace(text) || !string.IsNullOrWhiteSpace(drafted.Description)) return;
            drafted.Description = text.Trim();
        }

        /// <summary>
        /// Adds the ChatGPT folder beside the app as the plugin marketplace and installs the
        /// plugin from it for this Windows user, as the settings page's install button does.
        /// </summary>
        static Task InstallNativeManifestAsync()
        {
            return Task.Run(() =>
            {
                string cli = DesktopPluginCli();
                if (cli == null) throw new InvalidOperationException("Open ChatGPT desktop once on this PC, then install the plugin again.");
                RunPluginInstaller(cli, "plugin marketplace add \"" + DesktopChatInstaller.Catalog + "\"");
                RunPluginInstaller(cli, "plugin install solleria@midnight-local --scope user");
            });
        }

        /// <summary>
        /// Registration of the local ChatGPT plugin and the wording of its failures.
        /// </summary>
        private static class DesktopChatInstaller
        {
            internal sealed class Registration
            {
                public string Message;
            }

            internal static string Catalog { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChatGPT"); } }

            /// <summary>
            /// Registers the plugin folder with the desktop tools; the message tells what is left
            /// for the creator to do.
            /// </summary>
            internal static Registration EnableAndRegister()
            {
                if (!Directory.Exists(Catalog)) throw new InvalidOperationException("The ChatGPT plugin folder is missing beside Midnight. Reinstall Midnight to restore it.");
                string cli = DesktopPluginCli();
                if (cli == null) throw new InvalidOperationException("Open ChatGPT desktop once on this PC, then repair the plugin again.");
                string output = RunPluginInstaller(cli, "plugin marketplace add \"" + Catalog + "\"");
                string last = (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                return new Registration { Message = string.IsNullOrWhiteSpace(last) ? "Registered. Restart ChatGPT desktop, then enable the Midnight plugin." : Sanitize(last) };
            }

            /// <summary>
            /// A message for the creator: the Windows profile folder is not shown, line breaks
            /// become spaces, and it is cut to 220 characters.
            /// </summary>
            internal static string Sanitize(string message)
            {
                string text = message ?? "";
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(profile)) text = text.Replace(profile, "%USERPROFILE%");
                text = string.Join(" ", text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
                if (text.Length == 0) return "The local connector could not finish. Try again.";
                return text.Substring(0, Math.Min(220, text.Length));
            }
        }
    }
}
