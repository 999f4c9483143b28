/*
 * Supports automatic YouTube batch publishing: it builds upload requests from batch plan items,
 * records and explains items that need attention, collects facts about videos already on the
 * channel, and shows a results dialog with verify and resume actions. Problem detail text is kept
 * in batchProblemDetails under the plan id and item id joined by "|". BatchAttention writes that
 * text, and BatchReason and the report's Details button read it before falling back to reason
 * codes. Item state persists through a BatchRepository that is created once and reused. Smaller
 * helpers mark captions as AI-generated, copy settings, detect batch requests and order platforms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;

namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the caption unchanged (null becomes empty) when ai is false or the text already
        /// contains "AI-generated" in any case. Otherwise it trims and appends the disclosure, so
        /// "Sunset " becomes "Sunset\n\nAI-generated fictional scene.".
        /// </summary>
        private static string SharedInstagramCaption(string caption, bool ai)
        {
            if (!ai || (caption ?? "").IndexOf("AI-generated", StringComparison.OrdinalIgnoreCase) >= 0) return caption ?? "";
            return (caption ?? "").Trim() + "\n\nAI-generated fictional scene.";
        }
        private SharedBatchRepository SharedBatches()
        {
            // Builds a new repository on every call, unlike BatchStore, which caches its instance.
            return new SharedBatchRepository(Path.Combine(Store.DataDirectory, "shared-publishing-batches"));
        }
        private BatchRepository BatchStore()
		{
			// Created on first use and reused afterwards.
			return batchRepository ?? (batchRepository = new BatchRepository(Path.Combine(Store.DataDirectory, "publishing-batches")));
		}
		private void BatchAttention(BatchPublishingPlan plan, BatchPublishingItem item, string code, string detail)
		{
			// The detail is stored before the state check, so Details can still show it for an
			// item that stays Scheduled.
			batchProblemDetails[plan.Id + "|" + item.Id] = detail;
			// State is read from the saved plan, not from the passed item, so an item already
			// Scheduled on disk is never downgraded; First throws if the saved plan lacks the
			// item.
			var saved = BatchStore().Load(plan.WorkspaceId, plan.Id).Items.First(i => i.Id == item.Id);
			if (saved.State != "Scheduled") BatchStore().MarkNeedsAttention(plan.WorkspaceId, plan.Id, item.Id, code);
		}
		private string BatchReason(BatchPublishingPlan plan, BatchPublishingItem item)
		{
			// Stored detail text takes precedence over the reason-code messages below.
			string detail; if (batchProblemDetails.TryGetValue(plan.Id + "|" + item.Id, out detail)) return detail;
			switch (item.ReasonCode)
			{
			case "SourceChanged": return "The source changed. Its saved version must be verified.";
			case "SchedulePreflightBlocked": return "The queue or duplicate check needs attention. No upload was started.";
			case "PaidReviewOutcomeUnknown": case "PaidReviewNeedsVerification": case "PaidReviewInterrupted": return "The AI request needs review before another charge can be attempted.";
			case "UploadOutcomeUnknown": case "UploadNeedsVerification": case "UploadInterrupted": case "UploadOutcomeUnverified": return "Verify the existing upload before retrying. A new copy will not be created automatically.";
			case "SourceReviewFailed": case "SourceReviewInterrupted": return "This clip could not be sampled. Other completed work is preserved.";
			// Unknown non-blank codes get a generic message; a null or blank code falls through to
			// an empty string.
			default: if (!string.IsNullOrWhiteSpace(item.ReasonCode)) return "This item needs attention before retrying."; break;
			}
			return "";
		}
        private static Settings CopyPublishingSettings(Settings value)
        {
            // A serialize and deserialize round trip yields an independent copy, so edits to it
            // leave the workspace settings untouched; only members the serializer handles are
            // carried over.
            var serializer = new JavaScriptSerializer();
            var copy = serializer.Deserialize<Settings>(serializer.Serialize(value));
            return copy;
        }
        internal static bool IsAutomaticBatchIntent(string request)
        {
            // Lowercased only for the regex checks; PrepareFixes receives the original text.
            string text = (request ?? "").ToLowerInvariant();
            // True only when the request is not a fix-preparation request and names a batch word
            // or "all videos/clips", an action verb, and no check, audit, overlap or conflict
            // word. "upload all clips" passes; "schedule all clips, check conflicts" fails. Word
            // boundaries mean "batches" does not match "batch".
            return !ScheduleAuditIntent.PrepareFixes(request)
                && Regex.IsMatch(text, @"\b(batch|selected|automatic|automated|multiple|several)\b|\ball\s+(videos?|clips?)\b")
                && Regex.IsMatch(text, @"\b(review|analyse|analyze|generate|upload|publish|schedule)\b")
                && !Regex.IsMatch(text, @"\b(check|audit|overlaps?|conflicts?)\b");
        }

        private void AutomaticPublishingDialog()
        {
            OpenVideoBatch(null);
        }

        private List<UploadExistingFact> PublishingFacts(string workspace, string channel, out bool linkedAll)
        {
            var facts = new List<UploadExistingFact>();
            // Starts true and stays true with no cached videos; a single unconfirmed link makes it
            // false.
            linkedAll = true;
            foreach (RemoteVideo remote in AccountConnections.GetCachedYouTubeVideos(workspace))
            {
                Video linked = RemoteSourceLinks.Resolve(state, workspace, channel, remote.Id);
                // A link counts only when it resolves and is not flagged for review; only then is
                // the local hash recorded.
                bool confirmed = linked != null && !linked.NeedsReview;
                if (!confirmed) linkedAll = false;
                facts.Add(new UploadExistingFact
                {
                    WorkspaceId = workspace,
                    Platform = "YouTube",
                    AccountId = remote.ChannelId,
                    RemoteId = remote.Id,
                    AssociationConfirmed = confirmed,
                    SourceHash = confirmed ? linked.Hash : null,
                    Status = UploadEligibility.YouTubeQueueStatus(remote),
                    ScheduledUtc = remote.PublishAtUtc,
                    PublishedUtc = remote.PublishedAtUtc,
                });
            }
            return facts;
        }
        private static string BatchDescription(string description, IEnumerable<string> hashtags)
        {
            string caption = Video.PostingCaption(description, hashtags, null, " ");
            // The 5000-character check runs on the caption before PlatformCaption adapts it in
            // BatchUploadRequest.
            if (caption.Length > 5000) throw new InvalidOperationException("Generated description is too long for YouTube.");
            return caption;
        }
        private static YouTubeUploadRequest BatchUploadRequest(BatchPublishingPlan plan, BatchPublishingItem item)
        {
            // The item's stable operation id is reused on every attempt. Category "22" is fixed,
            // subscribers are not notified, and the target time becomes the scheduled publish
            // time.
            return new YouTubeUploadRequest
            {
                OperationId = item.StableOperationId,
                WorkspaceId = plan.WorkspaceId,
                ChannelId = plan.ChannelId,
                SourcePath = item.SourcePath,
                SourceHash = item.SourceHash,
                SourceLength = item.SourceLength,
                Title = item.Title,
                Description = Video.PlatformCaption(BatchDescription(item.Description, item.Hashtags), "YouTube"),
                Tags = item.SeoTags,
                MadeForKids = item.MadeForKids,
                AiGenerated = item.AiGenerated,
                PublishAtUtc = item.TargetUtc,
                CategoryId = "22",
                NotifySubscribers = false,
            };
        }
        private void ShowBatchReport(BatchPublishingPlan plan)
        {
            // Reports for other workspaces, or a null plan, are silently ignored.
            if(plan == null || plan.WorkspaceId != Wid)return;
            // Height is capped at 680 or the window height minus 40, whichever is smaller.
            Window w=CreateThemedDialog("Automatic batch results",850,Math.Min(680,ActualHeight-40));
            var root = new Grid{Margin=new Thickness(18)}; w.Content=root;
            root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            // Items in any state other than Scheduled, NeedsAttention, Queued or MetadataReady are
            // not counted in the summary.
            root.Children.Add(Stack(
                Text("Automatic batch results",16,Ink,true),
                Text(plan.Items.Count(i=>i.State=="Scheduled")+" confirmed · "+plan.Items.Count(i=>i.State=="NeedsAttention")+" need attention · "+plan.Items.Count(i=>i.State=="Queued"||i.State=="MetadataReady")+" waiting",12,Muted,false)
            ));
            var stack = new StackPanel();
            foreach(var item in plan.Items){
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(66)});
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
                // A thumbnail appears only when a loaded video has the same id; otherwise the
                // first column stays empty.
                var video = Videos.FirstOrDefault(v=>v!=null&&string.Equals(v.Id,item.SourceVideoId,StringComparison.Ordinal));
                if(video!=null){var th=Thumbnail(video,62,false,true,false,false);th.MaxWidth=58;row.Children.Add(th);}
                var text = Stack(
                    Text(string.IsNullOrWhiteSpace(item.Title)?item.SourceName:item.Title,13,Ink,true),
                    Text(CorrectionTime(item.TargetUtc,plan.TimeZoneId)+" · "+item.State,12,Muted,false),
                    Text(BatchReason(plan,item),AccountBodySize,Muted,false)
                );
                Grid.SetColumn(text,1);row.Children.Add(text);
                // Prefers stored detail text; otherwise it turns the reason code into a worker
                // message. Any PostX message is appended on a new line.
                var details=Button("Details",()=>{var detail=batchProblemDetails.TryGetValue(plan.Id+"|"+item.Id,out string value)?value:WorkerProblemMessage(new Exception(item.ReasonCode??""));ShowThemedInput("Details",detail+(item.PostX==null||string.IsNullOrWhiteSpace(item.PostX.Message)?"":"\n"+item.PostX.Message),"OK");},false);
                Grid.SetColumn(details,2);row.Children.Add(details);
                stack.Children.Add(Card(row,new Thickness(9)));
            }
            foreach(var note in plan.Notes)stack.Children.Add(Text(note,AccountBodySize,Muted,false));
            var scroll=new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(0,12,0,10)};
            Grid.SetRow(scroll,1);root.Children.Add(scroll);
            var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};
            // Shown when any item has an upload attempt id but is not yet Scheduled.
            if(plan.Items.Any(i=>!string.IsNullOrWhiteSpace(i.UploadAttemptId)&&i.State!="Scheduled"))actions.Children.Add(ProcessingButton("Verify interrupted uploads",async()=>{w.Close();await VerifyBatchUploads(plan);},false));
            // Resume uses a fresh copy of the workspace's current settings. If the run reports
            // failure, the report reopens from the reloaded plan, or from the in-memory plan when
            // loading returns null.
            if(plan.Items.Any(i=>i.State=="Queued"||i.State=="MetadataReady")){var resume=ProcessingButton("Resume remaining safe videos",async()=>{w.Close();var approved=CopyPublishingSettings(state.SettingsFor(plan.WorkspaceId));bool ok=await RunAutomaticBatch(plan,approved,true,false);if(!ok)ShowBatchReport(BatchStore().Load(plan.WorkspaceId,plan.Id)??plan);},false);resume.ToolTip="Use the current AI connection for waiting clips. Uncertain AI attempts and uploads are skipped, never repeated.";actions.Children.Add(resume);}
            actions.Children.Add(Button("Done",w.Close,true));
            Grid.SetRow(actions,2);root.Children.Add(actions);
            w.ShowDialog();
        }
        internal static List<string> ConnectedCreatorPlatforms(AccountIdentity youtube,MetaReadIdentity meta,TikTokAccountIdentity tiktok)
        {
            var result=new List<string>();
            // One Meta identity can add both Facebook and Instagram; platforms are added in a
            // fixed order.
            if(meta!=null&&!string.IsNullOrWhiteSpace(meta.PageId))result.Add("Facebook");
            if(meta!=null&&!string.IsNullOrWhiteSpace(meta.InstagramId))result.Add("Instagram");
            if(tiktok!=null&&!string.IsNullOrWhiteSpace(tiktok.OpenId))result.Add("TikTok");
            if(youtube!=null&&!string.IsNullOrWhiteSpace(youtube.ChannelId))result.Add("YouTube");
            return result;
        }
        /// <summary>
        /// OrderByDescending is stable, so connected platforms come first and the rest follow, each
        /// group keeping the fixed order: connected {YouTube, Instagram} gives Instagram, YouTube,
        /// Facebook, TikTok.
        /// </summary>
        internal static List<string> OrderCreatorPlatforms(ICollection<string> connected)
            => new[]{"Facebook","Instagram","TikTok","YouTube"}.OrderByDescending(connected.Contains).ToList();
    }
}
