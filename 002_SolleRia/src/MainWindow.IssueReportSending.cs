/*
 * Sends an issue report from the report form and collects the YouTube uploads whose state should
 * be rechecked. The send handler locks the form, serializes the message with optional diagnostics,
 * and keeps one request id for as long as that serialized body stays the same. After a confirmed
 * receipt, it deletes the crash file if the file was included and still matches. The verification
 * method goes through one local video per hash, skips uploads that need no check, and asks YouTube
 * again about those still processing or needing verification.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using System.Windows.Interop;
namespace SolleRia {
    public partial class MainWindow : Window {
        // The report form's send handler; its state is the form's (MainWindow.IssueReports.cs).
        sealed partial class IssueReportForm {
        async void SendReportClick(object sender, RoutedEventArgs e) {
            // Returning here while a send runs, after a receipt, or on a blank message stops
            // double submission and empty reports.
            if (sending || received || string.IsNullOrWhiteSpace(message.Text)) return;
            if (demo) {
                status.Text = "Reports can be sent from a regular workspace.";
                return;
            }
            sending = true;
            send.IsEnabled = close.IsEnabled = message.IsEnabled = include.IsEnabled = crashChoice.IsEnabled = false;
            status.Text = "Sending report…";
            try {
                var s = new JavaScriptSerializer();
                var payload = new Dictionary<string, object> { { "message", message.Text.Trim() }, { "diagnostics", include.IsChecked == true ? diagnostic() : new Dictionary<string, string>() } };
                var body = s.Serialize(payload);
                // The body is compared before the request field is added, so an unchanged retry
                // reuses the old id, while any edit to the message or diagnostics creates a new
                // one.
                if (lastPayload != body) { lastPayload = body; request = Guid.NewGuid().ToString(); }
                payload["request"] = request;
                var response = await IssueReports.Send(IssueReports.Receiver(), s.Serialize(payload));
                received = true;
                status.Text = "Received · " + response;
                // The crash file is deleted only if the crash reported now equals the one this
                // form holds.
                if (crash != null && include.IsChecked == true && crashChoice.IsChecked == true && IssueReports.Crash() == crash) {
                    try { File.Delete(IssueReports.CrashPath); } catch { }
                }
            } catch (Exception ex) {
                // Because received stays false here, the finally block re-enables the inputs so
                // the user can retry.
                status.Text = ex is InvalidOperationException ? ex.Message : "Delivery unconfirmed. You can retry this report.";
            } finally {
                sending = false;
                close.IsEnabled = true;
                close.Content = received ? "Done" : "Close";
                // After a receipt, the inputs stay locked and the close button reads Done.
                send.IsEnabled = message.IsEnabled = include.IsEnabled = crashChoice.IsEnabled = !received;
            }
        }
        }
        async System.Threading.Tasks.Task<List<YouTubeUploadResult>> VerifyYouTubeUploadsAsync() {
            var r = new List<YouTubeUploadResult>();
            string workspace = Wid; var now = DateTime.UtcNow;
            var i = AccountConnections.GetIdentity(workspace, "YouTube");
            // With no connected YouTube identity, the result is an empty list.
            if (i == null) return r;
            // Remote videos the channel read already holds, and those YouTube is still processing.
            var cached = AccountConnections.GetCachedYouTubeVideos(workspace);
            // Keys take the connected channel when a cached video has no channel id.
            var known = new HashSet<string>(cached.Select(v => "YouTube|" + (v.ChannelId ?? i.ChannelId) + "|" + v.Id));
            var processing = new HashSet<string>(cached.Where(v => v.UploadStatus == "uploaded").Select(v => v.Id));
            // Only the first video in each hash group is checked.
            var sources = Videos.GroupBy(s => s.Hash).Select(g => g.First());
            foreach (var v in sources) {
                var e = AccountConnections.GetPendingUpload(workspace, i.ChannelId, v.Hash);
                // An entry is skipped if it is incomplete or has no remote id. It is also skipped
                // if both its verification and the local file are older than two days, or if the
                // channel read already lists the video and it is not in "uploaded". For example,
                // an entry verified three days ago for a file modified yesterday is still checked.
                if (e == null || !e.UploadComplete || string.IsNullOrEmpty(e.RemoteId) || (e.VerifiedUtc < now.AddDays(-2) && v.ModifiedUtc < now.AddDays(-2)) || (known.Contains("YouTube|" + i.ChannelId + "|" + e.RemoteId) && !processing.Contains(e.RemoteId))) continue;
                if (e.Status == "Processing" || e.Status == "NeedsVerification") {
                    try {
                        var request = AccountConnections.GetYouTubeUploadRequest(workspace, e.OperationId);
                        if (request != null) {
                            var result = await AccountConnections.VerifyYouTubeUploadAsync(request, CancellationToken.None).ConfigureAwait(false);
                            // A result naming a different remote id is ignored, and a failed query
                            // keeps the stored entry.
                            if (result.RemoteId == e.RemoteId) e = result;
                        }
                    } catch (Exception) { }
                }
                r.Add(e);
            }
            return r;
        }
    }
}
