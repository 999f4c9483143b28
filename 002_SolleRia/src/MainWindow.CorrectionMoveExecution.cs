/*
 * Applies reviewed schedule corrections and then re-reads platform state to confirm them.
 * ExecuteCheckedScheduleMoves checks that no other account or publishing work is running and loads
 * Instagram hosts only when needed. It runs the selected plan actions through the correction
 * coordinator, stores and logs the outcomes, then refreshes read caches for each platform that has
 * a verified outcome. SyncFacebookScheduleTruthAsync confirms scheduled Facebook facts against
 * Graph video data, and falls back to a browser lookup for facts that are still unconfirmed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QRCoder;
using System.Windows.Threading;

namespace SolleRia;

public partial class MainWindow : Window
{
    private async Task<List<string>> RefreshAllPlatformReadCaches(
        string workspace,
        CancellationToken token,
        string scope,
        IEnumerable<string>? selected = null,
        IProgress<int>? progress = null)
    {
        // The scope's own include field is set from its Includes method, and the same delegate
        // then decides which refresh jobs are added below.
        var refresh = new ScheduleRefreshScope { workspace = workspace, scope = scope, selected = selected };
        refresh.include = refresh.Includes;
        var include = refresh.include;
        var x = new Dictionary<string, Func<CancellationToken, Task>>(StringComparer.Ordinal);
        if (include("YouTube")) x["YouTube"] = refresh.SyncYouTubeAsync;
        // Facebook and Instagram share one "Meta" entry, so a scope covering both queues the Meta
        // refresh only once.
        if (include("Facebook") || include("Instagram")) x["Meta"] = refresh.RefreshMetaAsync;
        if (include("TikTok")) x["TikTok"] = refresh.RefreshTikTokAsync;
        // Entries are keyed by ordinal name. The returned list is only checked for being non-empty
        // by ExecuteCheckedScheduleMoves.
        return await ConnectedScheduleRefresh.Run(x, token, progress);
    }

    private async Task<FacebookGraphVideoInventoryResult?> SyncFacebookScheduleTruthAsync(string workspace, string? platformFilter, List<UnifiedCorrectionFact> facts, CancellationToken token)
    {
        // Returns null without any network work when preflight finds nothing eligible, when no
        // broker config exists, or, below, when there is no identity, no Page id, no publishing
        // permission, or no future "Scheduled" Facebook fact for that Page.
        if (!FacebookGraphCorrectionPreflight.HasEligibleFacts(workspace, platformFilter, facts, DateTime.UtcNow))
            return null;
        var broker = MetaConnectionSettings.LoadConfig(workspace);
        if (broker == null)
            return null;
        var client = new MetaConnectionClient(
            broker,
            Path.Combine(Store.DataDirectory, "meta-connections"),
            new MetaBrokerHttpTransport(),
            url => false);
        var ws = workspace;
        var identity = client.GetIdentity(ws);
        if (identity == null ||
            string.IsNullOrWhiteSpace(identity.PageId) ||
            !client.HasPublishingPermission(ws) ||
            !facts.Any(f =>
                    f.WorkspaceId == ws &&
                    f.Platform == "Facebook" &&
                    f.AccountId == identity.PageId &&
                    f.Status == "Scheduled" &&
                    f.ScheduledUtc > DateTime.UtcNow))
            return null;
        var grant = await client.GetFacebookPublishingGrantAsync(ws, token);
        // The grant is fetched after the identity check, so a Page switch in between is treated as
        // an error rather than verifying against the wrong Page.
        if (grant.PageId != identity.PageId)
            throw new InvalidOperationException(
                "The selected Page changed while verifying its schedules.");
        var inventory = await new FacebookGraphVideoInventory(
            new MetaBrokerHttpTransport(), broker.GraphVersion)
            .ReadAsync(ws, grant, token);
        var writer = new FacebookVideoScheduleWriter(
            new MetaBrokerHttpTransport(), broker.GraphVersion);
        await FacebookScheduleProof.VerifyFactsAsync(
            ws, identity.PageId, facts,
            (id, ct) => inventory.Videos.FirstOrDefault(v =>
                v.VideoId == id && v.PageId == identity.PageId) is { } known
                ? Task.FromResult(known)
                : writer.ReadAsync(grant, id, ct), token);
        // Facts that stay unverified after the Graph pass. Their remote id must be 10 to 30
        // digits, so "1234567890" qualifies, while a null id (tested as "") or a 9-digit id does
        // not.
        var unresolved = facts.Where(f => f.WorkspaceId == ws &&
            f.Platform == "Facebook" &&
            f.AccountId == identity.PageId &&
            !f.ApiVerified &&
            f.Status == "Scheduled" &&
            f.ScheduledUtc > DateTime.UtcNow &&
            Regex.IsMatch(f.RemoteId ?? "", "^[0-9]{10,30}$"))
            .ToList();
        if (unresolved.Count == 0) return inventory;
        var opened = await BrowserClient().SendAsync(
            "openMetaTools", ws, "Facebook", null, token);
        var pages = opened.TryGetValue("pages", out var rawPages) && rawPages is System.Collections.IEnumerable
            ? ((System.Collections.IEnumerable)rawPages).Cast<object>()
            .OfType<Dictionary<string, object?>>().ToList()
            : new List<Dictionary<string, object?>>();
        // The first non-blank pageId reported by the browser's Meta tools is the profile used for
        // the lookups. Without one, the inventory is returned unchanged.
        var profileId = pages.Select(p => InspectionText(p,
            "pageId")).FirstOrDefault(p =>
            !string.IsNullOrWhiteSpace(p));
        if (profileId == null) return inventory;
        foreach (var fact in unresolved)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // The browser maps the post id to a native video id. That id must pass the same
                // digit check before the Graph read binds it to the fact.
                var resolved = await BrowserClient().ResolveFacebookPostAsync(
            ws, profileId, identity.PageId, fact.RemoteId!, token);
                var videoId = InspectionText(resolved, "videoId");
                if (!Regex.IsMatch(videoId ?? "", "^[0-9]{10,30}$")) continue;
                var observation = await writer.ReadAsync(grant, videoId!, token);
                FacebookScheduleProof.BindNativeVideo(
                    fact, resolved, observation, DateTime.UtcNow);
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        return inventory;
    }

    private async Task<string> ExecuteCheckedScheduleMoves(
        AppState snapshot, string workspace, string zone,
        UnifiedCorrectionPlan plan, IList<string> ids,
        bool routineOnly, CancellationToken token)
    {
        // Refuses to run if the active workspace or the plan belongs elsewhere, automatic metadata
        // is running, or any source review task is unfinished.
        if (Wid != workspace || plan.WorkspaceId != workspace ||
            automaticMetadataRunning ||
            sourceReviewTasks.Values.Any(task => !task.IsCompleted))
            throw new InvalidOperationException(
                "Finish current account or publishing work before " +
                "applying schedule changes.");
        var requested = plan.Actions.Where(a => ids.Contains(a.Id)).ToList();
        // Instagram hosts are loaded only for Instagram actions whose remote id lacks the
        // "appjob:" prefix. Otherwise both hosts stay null.
        var needsInstagram = requested.Any(a => a.Platform == "Instagram" &&
            !(a.RemoteId ?? "").StartsWith("appjob:", StringComparison.Ordinal));
        var disposableInstagram = needsInstagram
        ? await LoadDisposableInstagramHost(workspace, zone, token)
        : null;
        var reviewedInstagram = needsInstagram
        ? await LoadReviewedInstagramHost(workspace, zone, token)
        : null;
        var platforms = requested.Select(a => a.Platform).Distinct().ToList();
        var adapters = CorrectionAdapters(
            snapshot, workspace, zone, disposableInstagram,
            reviewedInstagram, platforms);
        var coordinator = AllPlatformCorrections();
        var result = await RunWithTikTokCorrectionSessions(
            workspace, plan, token, ids, adapters,
            !routineOnly && platforms.Contains("TikTok"),
            () => coordinator.ExecuteAndCheckReviewedAsync(
                plan, ids, adapters, token, routineOnly));
        MergeUnifiedOutcomes(plan, result.Outcomes);
        RecordInstagramNativeOutcomes(plan, result.Outcomes);
        Store.Log(state, "Schedule corrections: " + result.Summary, workspace);
        // Outcomes are merged, logged and saved before any cache refresh, so they are kept even if
        // a refresh later throws or is cancelled.
        Save();
        foreach (var platform in result.Outcomes.Where(r => r.Status == "Verified")
            .Select(r => r.Platform).Distinct())
        {
            // Each platform with a "Verified" outcome is refreshed once, with its name passed as
            // the scope. A non-empty result appends a note such as " · TikTok calendar refresh
            // pending" to the summary.
            var adopted = await RefreshAllPlatformReadCaches(workspace, token, platform);
            if (adopted.Count > 0)
                result.Summary += " · " + platform + " calendar refresh pending";
        }
        return result.Summary;
    }
}
