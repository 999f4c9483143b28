/*
 * Starts the external Studio application, optionally passing it a saved .jrstudio project to open.
 * Open asks the caller to authorize the workspace first and then picks the project. It uses the
 * given application path only if that file exists, asks the chooser otherwise, and hands a ready
 * ProcessStartInfo to the launch callback. OpenWithPreference wraps Open with a path remembered in
 * the registry and saves a newly chosen path only after launch returns.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SolleRia
{
    internal static class StudioHandoff
    {
        internal static void OpenWithPreference(string workspace, bool savedProject, string defaultPath, string preferenceKey,
            Action<string, string> authorize, Func<string> chooseProject, Func<string> chooseStudio, Action<ProcessStartInfo> launch)
        {
            string path = null;
            try { path = Microsoft.Win32.Registry.GetValue(preferenceKey, "StudioPath", null) as string; }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            // This is set only when the user was asked to pick the application, which marks the
            // launch as one whose path should be remembered.
            string selected = null;
            // File.Exists is false for a null or missing stored path, so the default path is
            // passed to Open in that case.
            Open(workspace, savedProject, File.Exists(path) ? path : defaultPath, authorize, chooseProject,
                delegate { return selected = chooseStudio(); },
                delegate(ProcessStartInfo info) {
                    launch(info);
                    if (string.IsNullOrEmpty(selected)) return;
                    // info.FileName is the full path that Open resolved, not the raw text the
                    // chooser returned.
                    try { Microsoft.Win32.Registry.SetValue(preferenceKey, "StudioPath", info.FileName, Microsoft.Win32.RegistryValueKind.String); }
                    catch (System.Security.SecurityException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (IOException) { }
                });
        }
        internal static void Open(string workspace, bool savedProject, string installedPath,
            Action<string, string> authorize, Func<string> chooseProject, Func<string> chooseStudio, Action<ProcessStartInfo> launch)
        {
            authorize(workspace, "studio");
            string argument = "";
            if (savedProject)
            {
                string project = chooseProject();
                // A blank choice counts as cancellation and returns without launching.
                if (string.IsNullOrWhiteSpace(project)) return;
                project = Path.GetFullPath(project);
                if (!string.Equals(Path.GetExtension(project), ".jrstudio", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Choose a saved MM Studio project (.jrstudio).");
                if (!File.Exists(project)) throw new FileNotFoundException("The selected Studio project could not be found.", project);
                // The quotes keep a project path that contains spaces as a single argument.
                argument = "--open-project \"" + project + "\"";
            }
            string path = File.Exists(installedPath) ? installedPath : chooseStudio();
            if (string.IsNullOrWhiteSpace(path)) return;
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) throw new FileNotFoundException("The selected Studio application could not be found.", path);
            // With UseShellExecute off, the file is started directly as a process rather than
            // through file associations.
            launch(new ProcessStartInfo(path, argument) { WorkingDirectory = Path.GetDirectoryName(path), UseShellExecute = false });
        }
    }
}
