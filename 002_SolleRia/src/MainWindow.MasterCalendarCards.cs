/*
 * Builds the Master Calendar's cards and its read-only detail dialog, collects a workspace's
 * scheduled posts from several sources into one deduplicated list, and runs self-checks on
 * grouping, filtering and preview fitting. Cards take a non-empty group of MasterEntry values and
 * open MasterDetails on click; only that dialog's workspace button changes state.
 * ImportedSchedules merges platform API reads, native observation batches, local app jobs and a
 * verified Meta reference, then keeps one newest observation per identity. Read failures do not
 * throw to callers: nativeReadErrors gets a message keyed by platform or by "<platform> app jobs",
 * and the key is cleared on the next successful read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Small card for one group of entries: a narrow tile preview beside the avatar, creator
        /// and title, then one chip per entry and the group's evidence action. The whole stack
        /// becomes the content of a button that opens MasterDetails for the same list.
        /// </summary>
        private UIElement MasterDenseCard(List<MasterEntry> entries)
        {
            // The entry with YouTube data is preferred for creator, avatar and title; otherwise
            // the first entry is used, so an empty list throws here.
            MasterEntry m = entries.FirstOrDefault(x => x.YouTube != null) ?? entries[0];
            StackPanel s = new StackPanel();
            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(36) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // The preview is rendered at 52 and then forced to 30 wide so it fits inside the
            // 36-pixel first column.
            FrameworkElement tile = (FrameworkElement)CalendarTilePreview(entries, 52);
            tile.Width = 30;
            tile.HorizontalAlignment = HorizontalAlignment.Left;
            row.Children.Add(tile);
            StackPanel c = new StackPanel();
            DockPanel account = new DockPanel();
            Border avatar = CreatorAvatar(m.CreatorName, m.AvatarUrl, 16, m.WorkspaceId);
            avatar.Margin = new Thickness(0, 0, 4, 0); DockPanel.SetDock(avatar, Dock.Left); account.Children.Add(avatar);
            TextBlock creator = Text(m.CreatorName, AccountBodySize, Muted, false); creator.TextWrapping = TextWrapping.NoWrap; creator.TextTrimming = TextTrimming.CharacterEllipsis; account.Children.Add(creator);
            c.Children.Add(account);
            TextBlock title = Text(m.Title, 12, Ink, true);
            title.MaxHeight = 28; title.TextTrimming = TextTrimming.CharacterEllipsis; title.ToolTip = title.Text; title.Margin = new Thickness(0, 4, 0, 0);
            c.Children.Add(title);
            Grid.SetColumn(c, 1);
            row.Children.Add(c);
            s.Children.Add(row);
            WrapPanel p = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // Each chip's tooltip uses that entry's own badge, while the line below uses the badge
            // for the whole list.
            foreach (MasterEntry x in entries) { Border chip = PlatformChip(x.Platform, null); chip.ToolTip = x.Platform + " · " + EvidenceBadge(x).Label; p.Children.Add(chip); }
            s.Children.Add(p);
            s.Children.Add(Text(ScheduleEvidencePresentation.ActionLabel(EvidenceBadge(entries)), 10, EvidenceColor(EvidenceBadge(entries)), false));
            Button button = Button("", delegate {
                MasterDetails(entries);
            }, false, false);
            button.Content = s;
            button.Padding = new Thickness(5);
            button.Margin = new Thickness(0, 0, 0, 4);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // The multi-line tooltip shows one line per entry, such as "Instagram · Local plan ·
            // Scheduled"; the local tag appears only when Local is set.
            button.ToolTip = m.CreatorName + " · " + m.Title + "\n" + string.Join("\n", entries.Select(x => x.Platform + " · " + (x.Local ? "Local plan · " : "") + x.Status));
            return button;
        }
        /// <summary>
        /// Full-size card for the same group; when compact or dense is set, it hands off to
        /// MasterDenseCard before building anything.
        /// </summary>
        private UIElement MasterCard(List<MasterEntry> entries, bool compact, bool dense=false)
        {
            if (compact || dense) return MasterDenseCard(entries);
            MasterEntry m = entries.FirstOrDefault(x => x.YouTube != null) ?? entries[0];
            StackPanel s = new StackPanel();
            DockPanel header = new DockPanel { Margin=new Thickness(0,0,0,6) };
            Border avatar = CreatorAvatar(m.CreatorName, m.AvatarUrl, 22, m.WorkspaceId); avatar.Margin = new Thickness(0,0,5,0); DockPanel.SetDock(avatar, Dock.Left); header.Children.Add(avatar);
            TextBlock creator = Text(m.CreatorName, AccountBodySize, Ink, true); creator.TextTrimming = TextTrimming.CharacterEllipsis; creator.TextWrapping = TextWrapping.NoWrap; creator.VerticalAlignment = VerticalAlignment.Center; header.Children.Add(creator);
            s.Children.Add(header);
            s.Children.Add(CalendarTilePreview(entries, compact ? 56 : 82));
            TextBlock t=Text(m.Title,12, Ink,true); t.MaxHeight=30; t.TextTrimming=TextTrimming.CharacterEllipsis; t.ToolTip = t.Text; t.Margin=new Thickness(0,5,0,4); s.Children.Add(t);
            WrapPanel row=new WrapPanel(); foreach(MasterEntry e in entries){
                Border chip = PlatformChip(e.Platform, null);
                chip.ToolTip = e.Platform + " · " + EvidenceBadge(e).Label;
                row.Children.Add(chip);
            } s.Children.Add(row);
            s.Children.Add(Text(ScheduleEvidencePresentation.ActionLabel(EvidenceBadge(entries)), AccountBodySize, EvidenceColor(EvidenceBadge(entries)), false));
            Button b=Button("",()=>MasterDetails(entries),false,false); b.Content=s; b.Padding=new Thickness(7); b.Margin=new Thickness(0,0,0,4); b.HorizontalContentAlignment=HorizontalAlignment.Stretch; return b;
        }
        /// <summary>
        /// Self-checks that throw InvalidOperationException on the first broken rule. The filter
        /// check sets masterPlatform and masterCreator, and the finally block restores them.
        /// </summary>
        private void MasterUiChecks()
        {
            Video video = new Video { Id="coverage-fixture", WorkspaceId="fixture" };
            InboxVideoCoverage covered = new InboxVideoCoverage { VideoId=video.Id, HideFromNewUploads=true, Platforms=new List<InboxPlatformCoverage> { new InboxPlatformCoverage { Platform="YouTube", Status="Scheduled" } } };
            // A YouTube-covered video hidden from new uploads must drop out of "Needs upload" but
            // stay in "All videos".
            if (InboxVisible(video, covered, "Needs upload", new[] { "YouTube" }, true) || !InboxVisible(video, covered, "All videos", new[] { "YouTube" }, true)) throw new InvalidOperationException("Uploaded sources should hide from Needs upload without disappearing from All videos.");
            covered.NeedsReview=true;
            // Setting NeedsReview, or having no coverage at all, must keep the video in "Needs
            // upload".
            if (!InboxVisible(video, covered, "Needs upload", new[] { "YouTube" }, true) || !InboxVisible(video, null, "Needs upload", new[] { "YouTube" }, true)) throw new InvalidOperationException("Unknown or source-review entries must remain visible even with local plans.");
            // Validate a bounded, outside-render matrix of portrait, landscape, and square
            // source shapes without opening hidden or off-screen preview windows.
            foreach (Size source in new[] { new Size(720,1280), new Size(1920,1080), new Size(800,800) })
            { Border child=new Border(); Grid host=new Grid(); host.Children.Add(child); Border box=new Border { Height=80, Child=host }; FitPreview(child,source.Width,source.Height); if(Math.Abs((box.Width/box.Height)-(source.Width/source.Height))>0.001) throw new InvalidOperationException("Preview boxes must follow portrait, landscape, and square sources without cropping."); }
            // The two entries differ only in what each step changes, so each MasterKey comparison
            // isolates one rule: different workspaces split, matching workspace and time join, a
            // one-hour shift splits, and Local splits.
            DateTime utc=DateTime.UtcNow.AddDays(2);
            MasterEntry alice=new MasterEntry{WorkspaceId="creator-a",Platform="YouTube",AccountId="account-a",RemoteId="remote-a",Group="confirmed-same",Utc=utc};
            MasterEntry eve=new MasterEntry{WorkspaceId="creator-b",Platform="Instagram",AccountId="account-b",RemoteId="remote-b",Group="confirmed-same",Utc=utc};
            if(MasterKey(alice)==MasterKey(eve)) throw new InvalidOperationException("Master grouping must isolate creators.");
            eve.WorkspaceId=alice.WorkspaceId;
            if(MasterKey(alice)!=MasterKey(eve)) throw new InvalidOperationException("Confirmed same-creator media at one UTC target should group.");
            eve.Utc=utc.AddHours(1);
            if(MasterKey(alice)==MasterKey(eve)) throw new InvalidOperationException("Different exact times must never collapse in Master Calendar.");
            eve.Utc=utc; eve.Local=true;
            if(MasterKey(alice)==MasterKey(eve)) throw new InvalidOperationException("Local plans must remain separate from remote targets.");
            if(new Settings().NightlyPlanningEnabled) throw new InvalidOperationException("Nightly planning must be opt-in.");
            // The active workspace and a JSON serialization of state are captured so that a call
            // to MasterEntries that changes anything can be detected.
            string activeBefore=state.ActiveWorkspaceId, platformBefore=masterPlatform, creatorBefore=masterCreator, stateBefore=new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state);
            try{
                masterPlatform="Instagram"; masterCreator="All creators"; List<string> unused; List<MasterEntry> filtered=MasterEntries(out unused);
                if(filtered.Any(x=>x.Platform!="Instagram")) throw new InvalidOperationException("Master platform filter crossed its scope.");
                if(state.ActiveWorkspaceId!=activeBefore || new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(state)!=stateBefore) throw new InvalidOperationException("Reading Master Calendar must not mutate or switch a creator.");
            } finally { masterPlatform=platformBefore; masterCreator=creatorBefore; }
        }
        /// <summary>
        /// Modal summary of one entry group. The heading uses the first entry, and there is one
        /// card per entry with its action, evidence detail, provenance and partial flag.
        /// </summary>
        private void MasterDetails(List<MasterEntry> entries)
        {
            MasterEntry first = entries[0];
            Window w = Dialog("Creator schedule", 590, 580);
            StackPanel s = new StackPanel { Margin = new Thickness(20) };
            w.Content = new ScrollViewer { Content = s, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            s.Children.Add(Text(first.Title, 16, Ink, true));
            // Timed entries show date and time plus the friendly zone name; entries without a UTC
            // time show only the date and their studio clock label.
            s.Children.Add(Text(first.CreatorName + " · " + (first.Utc.HasValue ? MasterLocal(first).ToString("MMM d, yyyy h:mm tt") : MasterLocal(first).ToString("MMM d, yyyy") + " · " + StudioClockLabel(first.StudioClock))+(first.Utc.HasValue?" · "+FriendlyZone():""), 13, Muted, false));
            foreach (MasterEntry x in entries)
                s.Children.Add(Card(Stack(new UIElement[] { Text(x.Platform + " · " + ScheduleEvidencePresentation.ActionLabel(EvidenceBadge(x)), 14, Ink, true), Text(EvidenceBadge(x).Detail, 12, Muted, false), Text(x.Provenance + (x.Partial ? " · Partial coverage" : ""), 12, Muted, false) }), new Thickness(12)));
            s.Children.Add(Text("Each creator’s accounts, source links, and plans remain isolated. This overview does not publish or modify a schedule.", 12, Muted, false));
            s.Children.Add(Button("Open creator workspace", delegate {
                // Does nothing while busy. Otherwise it cancels the pending Meta read before
                // selecting the first entry's workspace, saves, switches to the Calendar page, and
                // closes the dialog before BuildShell rebuilds the window.
                if (busy) return;
                pendingMetaRead.Cancel(); state.SelectWorkspace(first.WorkspaceId); Save(); page = "Calendar"; w.Close(); BuildShell();
            }, false, false));
            s.Children.Add(Button("Close", w.Close, false, false));
            w.ShowDialog();
        }
        /// <summary>
        /// Local display time for an imported item. Without a UTC value it falls back to the cached
        /// studio day for its provenance and date text, or DateTime.MinValue when the cache has
        /// none.
        /// </summary>
        private DateTime ImportedLocal(ImportedSchedule item)
        {
            if (!item.Utc.HasValue)
                return StudioCalendarCache.Day(item.Provenance, item.DateText) ?? DateTime.MinValue;
            // FindSystemTimeZoneById throws if the saved zone id is unknown on this machine.
            TimeZoneInfo zone=TimeZoneInfo.FindSystemTimeZoneById(state.Settings.TimeZoneId);
            // SpecifyKind marks the value as UTC, because ConvertTimeFromUtc rejects a DateTime
            // whose Kind is Local.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(item.Utc.Value,DateTimeKind.Utc),zone);
        }
        /// <summary>
        /// Native schedule batches for one platform. Demo mode filters the in-memory demo list;
        /// otherwise batches are loaded for the current workspace, kept only for the currently
        /// connected native account, and reconciled.
        /// </summary>
        private List<NativeScheduleBatch> NativeBatches(string platform)
        {
            if (demo) return demoNativeSchedules.Where(b => b.Platform == platform).ToList();
            try {
                // The old error is cleared before reading, so a successful read erases an earlier
                // failure for this platform.
                nativeReadErrors.Remove(platform);
                List<NativeScheduleBatch> raw=NativeScheduleObservations.LoadAll(Wid, platform);
                MetaReadIdentity meta = MetaIdentity();
                raw = raw.Where(b => WorkspaceScheduleReaderService.CurrentNativeAccount(platform, b.AccountId, meta)).ToList();
                return raw.Select(ReconcileNativeBatch).ToList();
            } catch (Exception ex) {
                // Any failure is stored under the platform name and yields an empty list, so
                // ImportedSchedules keeps building from the other sources.
                nativeReadErrors[platform] = ex.Message;
                return new List<NativeScheduleBatch>();
            }
        }
        /// <summary>
        /// Gathers every imported schedule for the current workspace from YouTube API data, the
        /// Meta snapshot, native batches for four platforms, and, outside demo mode, app jobs and
        /// the verified Meta reference.
        /// </summary>
        private List<ImportedSchedule> ImportedSchedules()
        {
            List<ImportedSchedule> result=new List<ImportedSchedule>();
            AccountIdentity y=ConnectedIdentity();
            // Unverified YouTube posts are marked Partial; the account name falls back to a fixed
            // label when no connected identity is available.
            foreach(RemoteScheduledPost r in RemoteSchedule()) result.Add(new ImportedSchedule{Platform="YouTube",AccountId=r.ChannelId,AccountName=y==null?"Cached YouTube account":y.DisplayName,Id=r.RemoteId,Title=r.Title,Status=r.Status,Provenance="platform-api",Utc=r.PublishAtUtc,ObservedUtc=r.VerifiedUtc,Partial=!r.Verified,Verified=r.Verified,YouTube=r});
            MetaReadSnapshot meta=MetaSnapshot();
            // Facebook posts count as scheduled when IsPublished is false or unknown, and all of
            // them are Partial; Verified needs both an id and a scheduled time.
            if(meta!=null && meta.FacebookScheduled!=null && meta.FacebookScheduled.Items!=null) foreach(MetaObservedPost p in meta.FacebookScheduled.Items.Where(p=>p.IsPublished==false || p.IsPublished==null))
                result.Add(new ImportedSchedule{Platform="Facebook",AccountId=meta.Identity.PageId,AccountName=meta.Identity.PageName,Id=p.Id,Title=string.IsNullOrWhiteSpace(p.Caption)?"Facebook scheduled item":p.Caption,Status="Scheduled",Provenance="platform-api",Verified=!string.IsNullOrWhiteSpace(p.Id)&&p.ScheduledUtc.HasValue,Utc=p.ScheduledUtc,ObservedUtc=meta.ObservedUtc,Partial=true,Url=p.Permalink});
            // Native items that dropped out of the latest queue are skipped, and only Scheduled or
            // Unknown statuses are kept. An item is Partial when its batch was incomplete.
            foreach(string platform in new[]{"YouTube","Facebook","Instagram","TikTok"}) foreach(NativeScheduleBatch b in NativeBatches(platform)) foreach(NativeScheduledItem p in b.Items.Where(p=>!p.MissingFromLatestQueue && (p.Status=="Scheduled" || p.Status=="Unknown")))
                result.Add(new ImportedSchedule{Platform=platform,AccountId=b.AccountId,AccountName=b.AccountName,Id=p.RemoteId,ObservationKey=p.ObservationKey,Title=string.IsNullOrWhiteSpace(p.Title)?platform+" observed item":p.Title,Status=p.Status,Provenance=p.DisplayTimeVerified?"native-display-verified":p.Provenance,Utc=p.ScheduledUtc,DateText=p.ObservedDateText,ObservedUtc=p.ObservedUtc,Partial=!b.Complete});
            if(!demo){AddLocalJobSchedules(result,"Instagram");AddLocalJobSchedules(result,"TikTok");}
            if(!demo)
            {
                try{
                    WorkspaceScheduleItem verifiedMeta=MetaCalendarVerifiedReference.Read(Wid,MetaIdentity());
                    // Insert(0) puts the verified reference ahead of every other item. Because the
                    // later sort is stable, it wins any tie on ObservedUtc within its group.
                    if(verifiedMeta!=null) result.Insert(0,new ImportedSchedule{Platform=verifiedMeta.Platform,AccountId=verifiedMeta.AccountId,AccountName="Facebook",Id=verifiedMeta.RemoteId,Title=verifiedMeta.Title,Status=verifiedMeta.Status,Provenance=verifiedMeta.Provenance,Utc=verifiedMeta.ScheduledUtc,ObservedUtc=verifiedMeta.ObservedUtc,Verified=true,Partial=true});
                }catch{nativeReadErrors["Facebook"]="Verified schedule evidence could not be read.";}
            }
            // Identity key is platform, account and either the canonical remote id or, when Id is
            // blank, the observation key, compared ordinally. Each group keeps its newest
            // ObservedUtc; null times sort last in descending order.
            return result.GroupBy(p => p.Platform + "|" + p.AccountId + "|" + (string.IsNullOrWhiteSpace(p.Id) ? "observation:" + p.ObservationKey : "remote:" + CalendarRemoteIdentity.Canonical(p.Platform, p.Id, p.Url)), StringComparer.Ordinal).Select(g => g.OrderByDescending(p => p.ObservedUtc).First()).ToList();
        }
        /// <summary>
        /// Adds saved app jobs for Instagram, read with the Meta identity, or TikTok, read with the
        /// workspace's TikTok account. Jobs hidden from the calendar are skipped, and every added
        /// job is Partial with "app-job" provenance.
        /// </summary>
        private void AddLocalJobSchedules(List<ImportedSchedule> result,string platform)
        {
            string label=platform+" app jobs";try{List<WorkspaceScheduleItem> saved=platform=="Instagram"?AppManagedSchedules.Read(Wid,MetaIdentity(),null):AppManagedSchedules.Read(Wid,null,AppManagedSchedules.TikTokAccount(Wid));
                foreach(WorkspaceScheduleItem j in saved.Where(j=>!j.HiddenFromCalendar))result.Add(new ImportedSchedule{Platform=j.Platform,AccountId=j.AccountId,AccountName="Midnight app job",Id=j.RemoteId,ObservationKey=j.ObservationKey,Title=j.Title,Status=j.Status,Provenance="app-job",PublishNow=j.PublishNow,Utc=j.ScheduledUtc,ObservedUtc=j.ObservedUtc,Partial=true});
                // The error for this label is cleared only after the jobs have been added; a
                // failure stores a message under the same label instead.
                nativeReadErrors.Remove(label);
            }catch{nativeReadErrors[label]="Saved "+platform+" jobs could not be read; their targets remain unresolved.";}
        }
    }
}
