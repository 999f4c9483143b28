/*
 * Two main-window routines. One waits during startup until every preview task in frameCache has
 * settled and startupCoverageComplete is set, reporting progress in the 55–95 range and giving up
 * after a time budget. The other runs while studioReturnChecks holds entries. For due checks in
 * the current workspace it refreshes platform read caches, then reschedules or drops each check.
 * It keeps checkingStudioReturns and an Activated subscription in place only while it runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Mime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Windows.Media.SpeechRecognition;
using Windows.System.UserProfile;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FlowDirection = System.Windows.FlowDirection;
using Image = System.Windows.Controls.Image;
using IndexOutOfRangeException = System.IndexOutOfRangeException;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using LineSegment = System.Windows.Media.LineSegment;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using QueryText = System.Web.HttpUtility;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using UserControl = System.Windows.Controls.UserControl;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Progress counts one step per preview plus one for the cached status. With 4 previews, 2
        /// completed and status unread, done is 2 and steps is 5, so progress is 55 + (int)(40·2/5)
        /// = 71. It reaches 95 when done equals steps, and then the method returns.
        /// </summary>
        private async Task<string> WaitForStartupCaches(TimeSpan budget, CancellationToken cancellation, Action<int, string> progress)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                // A snapshot via ToList keeps all counts in one pass consistent while tasks finish
                // concurrently.
                var previews = frameCache.Values.ToList();
                // Reading Exception marks a faulted task's error as observed. A faulted task
                // counts as checked but never as ready.
                foreach (var faulted in previews.Where(t => t.IsFaulted))
                    _ = faulted.Exception;
                int total = previews.Count;
                int checkedCount = previews.Count(t => t.IsCompleted);
                // A preview is ready only if it ran to completion with a non-null result.
                int ready = previews.Count(t => t.Status == TaskStatus.RanToCompletion && t.Result != null);
                bool statusRead = startupCoverageComplete;
                int steps = total + 1;
                int done = checkedCount + (statusRead ? 1 : 0);
                progress(55 + (int)(40d * done / steps), $"{checkedCount} / {total} local previews checked · {ready} ready{(statusRead ? " · cached status read" : " · reading cached status")}");
                if (done == steps)
                    return $"Cached workspace ready · {ready} / {total} previews available";
                // The budget is checked after the completion test, so a pass that finishes
                // everything returns instead of timing out.
                if (clock.Elapsed >= budget)
                {
                    foreach (var faulted in previews.Where(t => t.IsFaulted))
                        _ = faulted.Exception;
                    throw new TimeoutException("Startup could not finish preparing previews or saved status. The studio has not opened. Close this message and start Midnight again to retry; your saved workspace is unchanged.");
                }
                // Cancelling during the delay throws OperationCanceledException out of the wait.
                await Task.Delay(80, cancellation);
            }
        }

        /// <summary>
        /// Loops until the window unloads or no checks remain. The finally block always removes the
        /// Activated handler and clears the flag, even when an exception leaves the loop.
        /// </summary>
        private async void CheckStudioReturns()
        {
            checkingStudioReturns = true;
            Activated += MarkStudioReturned;
            try
            {
                while (IsLoaded && studioReturnChecks.Count > 0)
                {
                    await Task.Delay(1500);
                    var now = DateTime.UtcNow;
                    // Expired checks are pruned on every tick, even while the window is inactive
                    // or busy.
                    studioReturnChecks.RemoveAll(c => c.Expires <= now);
                    if (!IsLoaded || !IsActive || busy)
                        continue;
                    // The workspace is captured once, so the refresh and the later workspace
                    // comparison refer to the same one.
                    string workspace = Wid;
                    var due = studioReturnChecks.Where(c => c.Workspace == workspace && c.Returned && c.Due <= now).ToList();
                    if (due.Count == 0)
                        continue;
                    string[] scopes = due.Select(c => c.Scope).ToArray();
                    var failed = new List<string>();
                    try
                    {
                        // Each refresh is limited to 90 seconds through its cancellation token.
                        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90)))
                        {
                            failed = await Task.Run(() => RefreshAllPlatformReadCaches(workspace, timeout.Token, "All platforms", scopes, null));
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception marks every scope as failed, with Facebook recorded as
                        // Meta, the same mapping used when matching check scopes below.
                        failed.AddRange(scopes.Select(s => s == "Facebook" ? "Meta" : s));
                    }
                    bool gaveUp = false;
                    foreach (var check in due)
                    {
                        // Retry schedule: after attempt 1 the check is due again in 45 s, after
                        // attempt 2 in 120 s, and at attempt 3 it is removed.
                        check.Attempts++;
                        if (check.Attempts >= 3)
                        {
                            studioReturnChecks.Remove(check);
                            // The notice is shown only if a dropped check's scope appears among
                            // the failed platforms.
                            gaveUp |= failed.Contains(check.Scope == "Facebook" ? "Meta" : check.Scope);
                        }
                        else
                        {
                            check.Due = DateTime.UtcNow.AddSeconds(check.Attempts == 1 ? 45 : 120);
                        }
                    }
                    // Skips the UI updates if the window unloaded or the workspace changed while
                    // the refresh ran.
                    if (IsLoaded && Wid == workspace)
                    {
                        // The saved schedule reloads only when there are fewer failed entries than
                        // due checks.
                        if (failed.Count < due.Count)
                            RefreshSavedAppSchedule(workspace);
                        if (gaveUp)
                            Notify("Studio check could not finish. Use Refresh accounts to try again.");
                    }
                }
            }
            finally
            {
                Activated -= MarkStudioReturned;
                checkingStudioReturns = false;
            }
        }
    }
}
