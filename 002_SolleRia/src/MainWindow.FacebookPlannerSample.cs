/*
 * Drives an embedded WebView2 page through DevTools and script calls. One helper frees a DevTools
 * object group, one brands a caption and hands it to a caption writer, and one polls a planner
 * document until it settles. The polling method checks the planner session around every read, so a
 * session change ends it with OperationCanceledException.
 */
using System;
using System.Collections.Concurrent;
using QRCoder;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using IO = System.IO;
using MediaColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Thickness = System.Windows.Thickness;
using RectangleShape = System.Windows.Shapes.Rectangle;
using PointToScreenSource = System.Windows.Point;
using Windows.Storage;
using Windows.Graphics.Imaging;
using BitmapEncoder = Windows.Graphics.Imaging.BitmapEncoder;
using BitmapTransform = Windows.Graphics.Imaging.BitmapTransform;
using FileAccessMode = Windows.Storage.FileAccessMode;
using StorageFile = Windows.Storage.StorageFile;
using System.Web.Script.Serialization;
using System.Web;
using System.Security.Cryptography;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Async void, so callers cannot await it or see its errors; COM and invalid-operation
        /// failures from the DevTools call are swallowed.
        /// </summary>
        static async void ReleaseDevToolsObjectGroup(CoreWebView2 core, string group)
        {
            try
            {
                // Parameters go as a JSON object, so group "g1" is sent as {"objectGroup":"g1"}.
                await core.CallDevToolsProtocolMethodAsync("Runtime.releaseObjectGroup", new JavaScriptSerializer().Serialize(new { objectGroup = group }));
            }
            catch (COMException) { }
            catch (InvalidOperationException) { }
        }

        static async Task PrepareEmbeddedTikTokCaption(CoreWebView2 core, string caption, string uploadedName, string creatorName, CancellationToken cancellation, Action<string> progress)
        {
            caption = EmbeddedTikTokBrandedCaption(caption, creatorName);
            // Only the file name of uploadedName is passed, so a full path such as C:\clips\a.mp4
            // becomes a.mp4.
            EmbeddedTikTokCaptionWriter writer = new EmbeddedTikTokCaptionWriter(core, caption, IO.Path.GetFileName(uploadedName), cancellation);
            await writer.Prepare(progress);
        }

        /// <summary>
        /// Polls up to 32 times, 600 ms apart (about 19.2 s). A sample is returned only when two
        /// reads in a row give identical JSON, so a page that is still changing is not taken.
        /// </summary>
        async Task<PlannerSample> ReadSettledPlannerSample(CoreWebView2 core, string script, string workspace, string expected, DateTime? arriving, DateTime stamp, string confirmation)
        {
            string previous = null;
            PlannerSample sample = null;
            for (int attempt = 0; attempt < 32; attempt++)
            {
                await Task.Delay(600);
                // Checked before and after the read because the awaited read can span a session
                // change.
                if (!PlannerSessionStillCurrent(workspace, stamp, confirmation)) throw new OperationCanceledException();
                string json = await ReadStudioDocument(core, script);
                if (!PlannerSessionStillCurrent(workspace, stamp, confirmation)) throw new OperationCanceledException();
                sample = new JavaScriptSerializer().Deserialize<PlannerSample>(json);
                if (sample != null && sample.signedOut)
                {
                    // Clears the saved confirmation for this workspace before failing.
                    ClearStudioConfirmation(workspace, "Facebook");
                    throw new InvalidOperationException(sample.reason);
                }
                if (sample != null && sample.assetId != null && expected != null && sample.assetId != expected)
                    throw new InvalidOperationException("Planner opened a different Facebook Page.");
                // A needs-attention state fails only once two reads agree, so a brief state can
                // clear first.
                if (sample != null && sample.needsAttention && json == previous)
                    throw new InvalidOperationException(sample.reason);
                if (sample != null && sample.rows != null && expected == null)
                    throw new InvalidOperationException("Open Facebook in MM, select this creator’s Page, and confirm it before syncing Planner.");
                // With arriving null any week is accepted. Otherwise weekStart must equal arriving
                // formatted as yyyy-MM-dd.
                if (sample != null && sample.rows != null && sample.weekStart != null
                    && (!arriving.HasValue || sample.weekStart == arriving.Value.ToString("yyyy-MM-dd"))
                    && json == previous)
                    return sample;
                previous = json;
            }
            // Reached after 32 reads with no settled match; the last sample's reason is used when
            // it has one.
            throw new InvalidOperationException(sample == null || string.IsNullOrEmpty(sample.reason) ? "Planner did not confirm the requested week." : sample.reason);
        }
    }
}
