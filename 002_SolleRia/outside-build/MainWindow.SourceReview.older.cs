/*
 * Runs one metadata review of a video on a worker thread and returns the result, updating AI
 * service health on the way. The request, its identity string and any overrides are all read from
 * the value CopyReviewSource returns. Cancellation can come from the caller, from the workspace's
 * current AI service cycle or from the page-wide metadata token. Progress messages reach the
 * status text only while that cycle is still the active one. On failure, the first service with a
 * pending authentication failure is marked before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
namespace SolleRia
{
    public partial class MainWindow : Window
    {
        private async Task<VideoReviewMetadata> ReviewSourceOnce(
            Video source, Settings settings,
            CancellationToken caller = default(CancellationToken),
            string retryAttempt = null)
        {
            string workspace = source == null ? null : source.WorkspaceId;
            AiServiceCycle cycle = workspace == null
                ? null : AiServiceCycle.Current(workspace);
            Video snapshot = source == null ? null : CopyReviewSource(source);
            JsonObject overrides;
            // The current title, description, creator description, hashtags and SEO tags are sent
            // as overrides only when the guard says the source precedes active corrections;
            // otherwise an empty object is sent. Null fields become an empty string or an empty
            // array.
            if (snapshot == null ||
                !PersistedReviewResultGuard.SourcePrecedesActiveCorrections(snapshot))
                overrides = new JsonObject();
            else {
                overrides = new JsonObject();
                overrides.Values["title"] = new JsonStringValue(snapshot.Title ?? "");
                overrides.Values["description"] =
                    new JsonStringValue(snapshot.Caption ?? "");
                overrides.Values["creator_description_override"] =
                    new JsonStringValue(snapshot.CreatorDescription ?? "");
                overrides.Values["hashtags"] = new JsonArray(
                    (snapshot.Hashtags ?? new List<string>()).Select(t =>
                        (IJsonValue)new JsonStringValue(t)));
                overrides.Values["seo_tags"] = new JsonArray(
                    (snapshot.SeoTags ?? new List<string>()).Select(t =>
                        (IJsonValue)new JsonStringValue(t)));
            }
            string sourcePath = snapshot == null ? null : snapshot.Path;
            try {
                VideoMetadataService.Attempt result;
                using (CancellationTokenSource linked =
                    CancellationTokenSource.CreateLinkedTokenSource(
                        caller, cycle.Cancellation, metadataCancellation.Token))
                {
                    // The identity string joins hash, length and the round-trip 'O' timestamp with
                    // newlines. It is 'adhoc' when there is no source.
                    result = await Task.Run(() => VideoMetadataService.RunReviewAttempt(
                        sourcePath, snapshot == null ? "" : snapshot.Name,
                        metadataCaptionNaming.Text == "creator_probable"
                            ? "creator_probable" : "neutral",
                        settings.GroqApiKey, metadataCaptionSettings(),
                        settings.MetadataAutomationEnabled,
                        snapshot == null ? "adhoc"
                            : snapshot.Hash + "\n" + snapshot.Length.ToString() + "\n" +
                              snapshot.ModifiedUtc.ToString("O"),
                        false, retryAttempt,
                        snapshot == null ? "adhoc"
                            : PersistedReviewResultGuard.ReviewSourceContext(snapshot),
                        snapshot == null
                            ? PersistedReviewResultGuard.CurrentSourceContext
                            : PersistedReviewResultGuard.ReviewSourceContext(snapshot),
                        overrides.Serialize(),
                        message => onMain(() => {
                            // A message is dropped if the user changed workspace, a newer run
                            // replaced the cancellation cycle, or the status control is gone.
                            if (workspace == Wid && aiRunCancellation == cycle.Cancellation &&
                                aiStatus != null && !aiStatus.IsDisposed) {
                                aiStatus.Text = message;
                            }
                        }), linked.Token));
                }
                // Health is recorded only when there is a source path. Groq always gets the
                // result's status, and the fallback stage gets the same status when it is a
                // different service.
                if (sourcePath != null) {
                    serviceHealth[AiServiceStatusService.Groq] = result.Result.ServiceStatus;
                    string fallback = AiServiceStatusService.StageFallback(
                        result.Result.AuthenticatedStatuses, false);
                    if (fallback != AiServiceStatusService.Groq)
                        serviceHealth[fallback] = result.Result.ServiceStatus;
                    needsAttentionSince = LocalNow();
                    EnforceAiServiceAccess(cycle, delegate {
                        RefreshDashboard();
                        RefreshAiStatusIndicator();
                    });
                }
                return result.Result;
            }
            catch {
                // Because of the break, only the first pending failure in this order is recorded,
                // and the original exception is still rethrown.
                foreach (string name in new[] {
                    AiServiceStatusService.Groq,
                    AiServiceStatusService.Pollinations,
                    AiServiceStatusService.Bytez
                }) {
                    AiServiceAuthenticationFailure f = AiServiceAuthenticationLog.Pending(name);
                    if (f != null) {
                        serviceHealth[name] = f.ToStatus();
                        needsAttentionSince = LocalNow();
                        EnforceAiServiceAccess(cycle, delegate {
                            RefreshDashboard();
                            RefreshAiStatusIndicator();
                        });
                        break;
                    }
                }
                throw;
            }
        }
    }
}
