/*
 * Builds a batch plan that assigns local source videos to future YouTube upload times on one
 * channel. Create first rejects bad identity, authorization, clock, queue-freshness and slot
 * input. It then filters the channel's existing upload facts, screens candidates for duplicates,
 * and collects free local dates and slots. Finally it pairs candidates with targets in order. Each
 * item and the plan get deterministic SHA-256 ids, so the same inputs give the same ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolleRia {
    public sealed class BatchStartInput {
        public string WorkspaceId { get; set; }
        public string ChannelId { get; set; }
        public List<Video> SourceCandidates { get; set; }
        public List<UploadExistingFact> ExistingFacts { get; set; }
        public bool QueueComplete { get; set; }
        public DateTime QueueObservedUtc { get; set; }
        public bool IdentityCurrent { get; set; }
        public DateTime NowUtc { get; set; }
        public string TimeZoneId { get; set; }
        public List<string> Slots { get; set; }
        public int MaxPerDay { get; set; }
        public int Days { get; set; }
        public bool MadeForKids { get; set; }
        public bool AudienceAuthorized { get; set; }
        public bool AiGeneratedDefault { get; set; }
        public bool AiDisclosureAuthorized { get; set; }
        public bool DuplicateReviewConfirmed { get; set; }
        public bool SourceAssociationCoverageComplete { get; set; }
        public List<string> Platforms { get; set; }
        /// <summary>
        /// These defaults pass Create's range checks. NowUtc and QueueObservedUtc keep an
        /// unspecified Kind unless they are set, and Create rejects that.
        /// </summary>
        public BatchStartInput() {
            SourceCandidates = new List<Video>();
            ExistingFacts = new List<UploadExistingFact>();
            Slots = new List<string> { "07:00", "19:00" };
            MaxPerDay = 2;
            Days = 30;
            Platforms = new List<string> { "YouTube" };
        }
    }

    public sealed class BatchPublishingItem {
        public string Id { get; set; }
        public string SourceVideoId { get; set; }
        public string SourceHash { get; set; }
        public string SourcePath { get; set; }
        public string SourceName { get; set; }
        public long SourceLength { get; set; }
        public DateTime SourceModifiedUtc { get; set; }
        public DateTime TargetUtc { get; set; }
        public string StableOperationId { get; set; }
        public bool MadeForKids { get; set; }
        public bool AiGenerated { get; set; }
        public string State { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public List<string> Hashtags { get; set; }
        public List<string> SeoTags { get; set; }
        public string VisualSummary { get; set; }
        public string Limitations { get; set; }
        public string ReviewAttemptId { get; set; }
        public string UploadAttemptId { get; set; }
        public string RemoteId { get; set; }
        public DateTime? VerifiedUtc { get; set; }
        public string ReasonCode { get; set; }
        // What the steps after the upload itself reported, shown under the item's details.
        public BatchPostExecution PostX { get; set; }
        public BatchPublishingItem() {
            Hashtags = new List<string>(); SeoTags = new List<string>();
        }
    }

    public sealed class BatchPostExecution {
        public string Message { get; set; }
    }

    public sealed class BatchPublishingPlan {
        public string Id { get; set; }
        public string WorkspaceId { get; set; }
        public string ChannelId { get; set; }
        public string TimeZoneId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public bool AudienceAuthorized { get; set; }
        public bool AiDisclosureAuthorized { get; set; }
        public bool DuplicateReviewConfirmed { get; set; }
        public bool RequiresUserResume { get; set; }
        public string OwnerSessionId { get; set; }
        public List<BatchPublishingItem> Items { get; set; }
        public List<string> Notes { get; set; }
        /// <summary>
        /// Items and Notes stay null here; Create assigns both lists.
        /// </summary>
        public BatchPublishingPlan() {
        }
    }

    public static class BatchPublishingPlanner {
        /// <summary>
        /// UTF-8 bytes are hashed with SHA-256 and returned as 64 lowercase hex characters with the
        /// dashes removed, which is exactly the form Sha accepts.
        /// </summary>
        internal static string Hash(string value) {
            using (SHA256 s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// Null input returns false, and so does uppercase hex or any length other than 64.
        /// </summary>
        internal static bool Sha(string value){return value!=null && Regex.IsMatch(value,"^[a-f0-9]{64}$");}
        /// <summary>
        /// Eleven values are serialized as a JSON string array and then hashed. The two times are
        /// cut to whole milliseconds, so differences below a millisecond keep the same id. The
        /// plan's own Id is not among the values, so this can run before plan.Id is set.
        /// </summary>
        internal static string Binding(BatchPublishingPlan plan,BatchPublishingItem item){
            return Hash(new JavaScriptSerializer().Serialize(new[]{plan.WorkspaceId,plan.ChannelId,item.SourceVideoId,item.SourceHash,item.SourcePath,item.SourceLength.ToString(),(item.SourceModifiedUtc.Ticks/TimeSpan.TicksPerMillisecond).ToString(),(item.TargetUtc.Ticks/TimeSpan.TicksPerMillisecond).ToString(),item.MadeForKids.ToString(),item.AiGenerated.ToString(),item.StableOperationId}));
        }
        public static BatchPublishingPlan Create(BatchStartInput input) {
            if (input==null) throw new ArgumentNullException("input");
            // A null ChannelId is tested as empty and fails. A valid id is "UC" followed by 22
            // characters from letters, digits, underscore and dash.
            if (string.IsNullOrWhiteSpace(input.WorkspaceId)||input.WorkspaceId.Length>128||!Regex.IsMatch(input.ChannelId??"","^UC[A-Za-z0-9_-]{22}$")||!input.IdentityCurrent) throw new ArgumentException("Choose the current verified workspace and YouTube channel.");
            // The scheduler authorizes exactly one real service.
            if (input.Platforms==null||input.Platforms.Count!=1||input.Platforms[0]!="YouTube") throw new ArgumentException("This batch supports only the real YouTube uploader; other platforms are not available here.");
            // Getting past this check is why the plan below records both authorizations as true.
            if (!input.AudienceAuthorized||!input.AiDisclosureAuthorized) throw new ArgumentException("Explicit batch audience and AI-disclosure choices are required.");
            if (input.Days<1||input.Days>30||input.MaxPerDay<1||input.MaxPerDay>2||input.NowUtc.Kind!=DateTimeKind.Utc) throw new ArgumentException("Use a UTC clock, a 1–30 day horizon and a daily maximum of one or two.");
            // The queue snapshot must be no older than five minutes and at most one minute ahead.
            // With NowUtc at 12:00, QueueObservedUtc is accepted from 11:55 to 12:01.
            if (!input.QueueComplete||input.QueueObservedUtc.Kind!=DateTimeKind.Utc||input.QueueObservedUtc < input.NowUtc.AddMinutes(-5) || input.QueueObservedUtc > input.NowUtc.AddMinutes(1)) throw new InvalidOperationException("Refresh the complete current YouTube queue within five minutes before preparing a batch.");
            // Only this workspace's facts for this channel on YouTube are kept, and facts still in
            // "Prepared" are ignored by every check below.
            var facts=(input.ExistingFacts??new List<UploadExistingFact>()).Where(f=>f!=null&&f.WorkspaceId==input.WorkspaceId&&f.Platform=="YouTube"&&f.AccountId==input.ChannelId&&f.Status!="Prepared").ToList();
            // Duplicates cannot be ruled out when coverage is incomplete, or when any published or
            // scheduled upload lacks a confirmed association or a well-formed hash.
            bool unresolved=!input.SourceAssociationCoverageComplete || facts.Any(f=>(f.Status=="Published"||f.Status=="Scheduled")&&(!f.AssociationConfirmed||!Sha(f.SourceHash)));
            if (unresolved&&!input.DuplicateReviewConfirmed) throw new InvalidOperationException("Review existing uploads explicitly before batching sources with incomplete source associations.");
            // This stops the whole batch even when duplicate review was confirmed.
            if (facts.Any(UploadEligibility.HasUnresolvedSlot))
                throw new InvalidOperationException("An existing upload has an unknown release time or status. Check it in Studio before scheduling another video.");
            // Sorting before validation means Take(MaxPerDay) later keeps the earliest times.
            // Zero-padded HH:mm strings sort like times, so slots 19:00, 07:00, 12:00 with a
            // maximum of 2 keep 07:00 and 12:00.
            var slots=(input.Slots??new List<string>()).Distinct().OrderBy(s=>s).ToList();
            // Every slot is parsed and checked before the empty check, and one bad entry rejects
            // the whole request.
            foreach(var s in slots){DateTime x; if(!DateTime.TryParseExact(s,"HH:mm",CultureInfo.InvariantCulture,DateTimeStyles.None,out x))throw new ArgumentException("Posting slots must use HH:mm.");if(!Engine.IsPostingSlot(x))throw new ArgumentException("Choose a five-minute posting time, such as 7:00, 7:05 or 7:10.");}
            if(slots.Count==0)throw new ArgumentException("Choose at least one posting time.");
            // An unknown or null TimeZoneId throws here, after all the earlier checks have passed.
            var zone=TimeZoneInfo.FindSystemTimeZoneById(input.TimeZoneId);
            var plan=new BatchPublishingPlan{WorkspaceId=input.WorkspaceId,ChannelId=input.ChannelId,TimeZoneId=input.TimeZoneId,CreatedUtc=input.NowUtc,AudienceAuthorized=true,AiDisclosureAuthorized=true,DuplicateReviewConfirmed=input.DuplicateReviewConfirmed,Items=new List<BatchPublishingItem>(),Notes=new List<string>()};
            // These are hashes of content already on the channel, whether published, scheduled or
            // still processing. Only facts with a confirmed association count.
            var existingHashes=new HashSet<string>(facts.Where(f=>f.AssociationConfirmed&&(f.Status=="Published"||f.Status=="Scheduled"||UploadEligibility.IsProcessing(f))).Select(f=>f.SourceHash));
            var batchHashes=new HashSet<string>(); var candidates=new List<Video>();
            // Input order is kept. Sources from other workspaces drop out silently, while invalid
            // ones get a note. For a repeated hash within the batch, the first occurrence wins.
            foreach(var v in input.SourceCandidates??new List<Video>()) {
                if(v==null||v.WorkspaceId!=input.WorkspaceId)continue;
                if(string.IsNullOrWhiteSpace(v.Id)||v.NeedsReview||!Sha(v.Hash)||string.IsNullOrWhiteSpace(v.Path)||!Path.IsPathRooted(v.Path)||v.Length<1||v.ModifiedUtc.Kind!=DateTimeKind.Utc){plan.Notes.Add("Held source "+v.Id+": import and review its current source version first.");continue;}
                if(existingHashes.Contains(v.Hash)) plan.Notes.Add("Skipped source "+v.Id+": this exact source already has an upload; no automatic repost.");
                else if(!batchHashes.Add(v.Hash)) plan.Notes.Add("Skipped duplicate selected content "+v.Id+"; original file preserved.");
                else candidates.Add(v);
            }
            var days=new List<List<DateTime>>(); var localNow=TimeZoneInfo.ConvertTimeFromUtc(input.NowUtc,zone); var first=localNow.Date;
            // d starts at 1 and stops before Days, so today is never used. With Days 30 the dates
            // run from tomorrow through 29 days ahead, and Days 1 yields none.
            for(int d=1;d<input.Days;d++){
                var day=first.AddDays(d);
                // A whole local date is skipped if any scheduled or processing upload already
                // falls on it in the plan's time zone.
                if(facts.Any(f=>(f.Status=="Scheduled"||f.Status=="Processing")&&f.ScheduledUtc!=null&&TimeZoneInfo.ConvertTimeFromUtc(f.ScheduledUtc.Value,zone).Date==day))continue;
                var slotsForDay=new List<DateTime>();
                foreach(var s in slots.Take(input.MaxPerDay)){
                    // The value kept in local is what Engine.ToUtc returns. It is compared with
                    // NowUtc and stored as TargetUtc.
                    DateTime local; try{local=Engine.ToUtc(day.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)+" "+s,input.TimeZoneId);}catch(ArgumentException){plan.Notes.Add("Skipped ambiguous or nonexistent local slot "+day.ToString("yyyy-MM-dd")+" "+s+".");continue;}
                    // Slots must be at least 15 minutes ahead. With NowUtc at 06:50 UTC, a 07:00
                    // UTC slot is dropped and a 07:05 slot is kept.
                    if(local>=input.NowUtc.AddMinutes(15))slotsForDay.Add(local);
                }
                if(slotsForDay.Count>0)days.Add(slotsForDay);
            }
            // All first slots come in date order, then all second slots. Days A, B and C with two
            // slots each give A1, B1, C1, A2, B2, C2, so sources spread one per day before any day
            // gets two.
            var targetOrder=days.Select(day=>day[0]).Concat(days.Where(day=>day.Count>1).Select(day=>day[1])).ToList();
            // Extra candidates or extra targets are left unused; the note below reports leftover
            // candidates.
            int count=Math.Min(candidates.Count,targetOrder.Count);
            for(int i=0;i<count;i++){
                var v=candidates[i];
                // The path is normalized to its full form. MadeForKids and AiGenerated come from
                // the batch-wide input, not from each video.
                var item=new BatchPublishingItem{SourceVideoId=v.Id,SourceHash=v.Hash,SourcePath=Path.GetFullPath(v.Path),SourceName=v.Name,SourceLength=v.Length,SourceModifiedUtc=v.ModifiedUtc,TargetUtc=targetOrder[i],MadeForKids=input.MadeForKids,AiGenerated=input.AiGeneratedDefault,State="Queued"};
                // The id depends only on workspace, channel, content hash and round-trip target
                // time. The same content at the same time keeps its id even if the file path or
                // video id changes.
                item.StableOperationId=Hash("batch-upload-v1|"+input.WorkspaceId+"|"+input.ChannelId+"|"+v.Hash+"|"+item.TargetUtc.ToString("o"));
                // This must follow the StableOperationId assignment, because Binding includes that
                // value.
                item.Id=Binding(plan,item); plan.Items.Add(item);
            }
            if(candidates.Count>count)plan.Notes.Add((candidates.Count-count)+" source(s) were not assigned because no verified empty dates remain inside the configured horizon.");
            // Item ids are joined in assignment order, so reordering candidates changes the plan
            // id. An empty plan still gets an id from workspace and channel.
            plan.Id=Hash(input.WorkspaceId+"|"+input.ChannelId+"|"+string.Join("|",plan.Items.Select(item=>item.Id)));
            return plan;
        }
    }
}
