/*
 * Holds the working state of the caption review dialog, and also fills empty calendar dates and
 * routes typed requests. CaptionReview keeps the dialog's controls and a pending caption source: a
 * copied donor caption, a hosted draft or a metadata draft. Copying and applying hosted text each
 * clear the other pending sources, and SaveCaption writes whatever is pending onto the video.
 * FillEmptyDates plans on a serialized copy of the state off the interface thread. It merges only
 * the new posts back, and only if this workspace's posts did not change in the meantime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Media.Ocr;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Windows.Storage;
using Windows.Storage.Streams;
namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// initial is the caption text last loaded into input, and SaveCaption compares against it
        /// to detect an edit. origin is the source label saved with the caption.
        /// </summary>
        private sealed class CaptionReview {public System.Windows.Window w;public ScrollViewer captionScroll;public TextBox displayTitle;public string initial;public string origin;public Func<string,string> sourceText;
            public TextBlock sourceLabel;public Expander details;public Action<IEnumerable<string>,string> showTags;public TextBox input;public System.Windows.Controls.CheckBox ai;public TextBox context;public System.Windows.Controls.TextBlock status;
            public ProgressBar captionMeter;public WrapPanel row;public VideoReviewMetadata draft;public DesktopLicense.HostedDraft appliedHosted;public string appliedHostedHash;
            public Settings settings;public ComboBox choices;public List<string> copiedKeywords;public List<string> copiedHashtags;public Expander copySection;public ComboBox donorList;
            public Button copy;public Button save;public Button review;public MainWindow owner;public Video v;public bool generate;public string proposedCaption;
            /// <summary>
            /// The expander is hidden only when there are no tags and no summary. Its header counts
            /// the tags, so three tags give "Search tags (3) and visual review".
            /// </summary>
            public void ShowTags(IEnumerable<string> tags,string summary){var values=(tags??Enumerable.Empty<string>()).ToList();var joined=string.Join(", ",values);details.Header=values.Count==0?"Visual review":"Search tags ("+values.Count+") and visual review";
                details.Visibility=joined.Length==0&&string.IsNullOrEmpty(summary)?Visibility.Collapsed:Visibility.Visible;var content=new StackPanel();if(values.Count>0)content.Children.Add(owner.ReadOnlyTagList(values));
                if(!string.IsNullOrWhiteSpace(summary)){var text=owner.Text(summary,AccountBodySize,owner.Muted,false);text.Margin=new Thickness(0,6,0,0);content.Children.Add(text);}details.Content=content;}
            /// <summary>
            /// Donors are other videos in the same workspace that have a non-blank caption.
            /// </summary>
            public bool IsCopyCandidate(Video item){return item.Id!=v.Id&&item.WorkspaceId==v.WorkspaceId&&!string.IsNullOrWhiteSpace(item.Caption);}
            /// <summary>
            /// Replaces any pending metadata draft and hosted text with the donor's caption, title
            /// and tags. New lists are built, so the donor's own tag lists are not shared, and the
            /// copied suffix is added only once.
            /// </summary>
            public void CopyFromDonor(){if(!(donorList.SelectedItem is ComboBoxItem selected))return;var donor=(Video)selected.Tag;draft=null;appliedHosted=null;copiedKeywords=new List<string>(donor.SeoTags??new List<string>());
                copiedHashtags=new List<string>(donor.Hashtags??new List<string>());displayTitle.Text=owner.DisplayTitle(donor);initial=donor.Caption;input.Text=initial;origin=owner.SavedCaptionSource(donor);
                if(!origin.EndsWith(" · copied", StringComparison.Ordinal))origin+=" · copied";sourceLabel.Text=sourceText(origin);showTags(copiedKeywords,v.VisualSummary);
                copySection.IsExpanded=false;status.Text="Copied into this draft. Review it, then save.";}
            public void DonorSelectionChanged(object _,SelectionChangedEventArgs e){copy.IsEnabled=donorList.SelectedItem!=null;}
            /// <summary>
            /// Unedited text keeps origin as its label. Edited text turns "Source unrecorded" or
            /// "No caption yet" into "Edited in MM", and otherwise gets a single edited suffix, so
            /// "MM hosted text" becomes "MM hosted text · edited".
            /// </summary>
            public void SaveCaption(){var edited=input.Text!=initial;string save=edited?(origin=="Source unrecorded"||origin=="No caption yet"?"Edited in MM":origin.EndsWith(" · edited", StringComparison.Ordinal)?origin:origin+" · edited"):origin;
                // A hosted draft is saved only if the video is still in the current workspace,
                // still in the library and still has the hash recorded when the draft was applied.
                // Otherwise nothing is written and the dialog stays open.
                if(appliedHosted!=null){if(owner.Wid!=v.WorkspaceId||!owner.Videos.Contains(v)||v.RemovedFromLibrary||v.Hash!=appliedHostedHash){AnnounceStatus(status,"The source changed. Review the current video before saving this draft.");return;}
                    v.Hashtags=edited?new List<string>():new List<string>(appliedHosted.hashtags??new string[0]);}
                // A caption that came from hosted text loses its hashtags when edited, as long as
                // no draft or copied tags are pending.
                if(edited&&origin=="MM hosted text"&&draft==null&&copiedKeywords==null)v.Hashtags=new List<string>();
                if(draft!=null)owner.ApplyReviewedMetadata(v,draft);else if(copiedKeywords!=null){v.SeoTags=copiedKeywords;v.Hashtags=copiedHashtags;}
                v.CreatorDescription=context.Text.Trim();v.Title=displayTitle.Text.Trim();v.Caption=input.Text;v.AiGenerated=ai.IsChecked.GetValueOrDefault();
                // The source is re-marked only when something changed or was proposed. Setting
                // DialogResult closes the dialog as accepted.
                if(draft!=null||copiedKeywords!=null||proposedCaption!=null||edited||appliedHosted!=null)MarkCaptionSource(v,save);owner.Log("Saved caption for "+v.Name+".");w.DialogResult=true;owner.Render();}
            /// <summary>
            /// Records the current hash so SaveCaption can detect a changed source, and clears the
            /// other pending sources. The shown caption joins the hosted caption and hashtags with
            /// a blank line.
            /// </summary>
            public void ApplyHostedDraft(DesktopLicense.HostedDraft result){appliedHosted=result;appliedHostedHash=v.Hash;draft=null;copiedKeywords=null;copiedHashtags=null;origin="MM hosted text";
                initial=Video.PostingCaption(result.caption,result.hashtags,null,"\n\n");displayTitle.Text=result.title;input.Text=initial;sourceLabel.Text=sourceText(origin);showTags(v.SeoTags,v.VisualSummary);}
        }
        private sealed partial class CaptionSuggestion {public CaptionReview review;public System.Threading.CancellationTokenSource cancel;
            public void CancelRequested(object sender,EventArgs e){cancel.Cancel();}
        }
        [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Fill empty calendar dates from a snapshot off the interface thread.")]
        private async void FillEmptyDates(string filter){
            if(busy)return;
            var workspace=Wid;
            // The workspace picker stays disabled until the finally block, so the workspace cannot
            // be switched during planning.
            busy=true;workspacePicker.IsEnabled=false;
            try{
                var serializer=new JavaScriptSerializer{MaxJsonLength=Int32.MaxValue};
                // The serialize and deserialize round trip gives a separate copy, so both
                // background tasks work on the copy instead of the live state.
                var snapshot=serializer.Deserialize<AppState>(serializer.Serialize(state));
                // This workspace's posts are kept as text before planning, so a change to the live
                // calendar can be detected afterwards.
                var postsBefore=serializer.Serialize(snapshot.Posts.Where(p=>p.WorkspaceId==workspace));
                var existing=new HashSet<string>(snapshot.Posts.Select(p=>p.Id));
                if(filter!="All platforms")snapshot.SettingsFor(workspace).Platforms=new List<string>{filter};
                // The copy's activity is cleared so that every entry left after AutoFill came from
                // planning, and each of those entries is logged into the live state.
                snapshot.Activity.Clear();
                // Planning covers 30 days starting tomorrow.
                var first=LocalNow().Date.AddDays(1);
                Notify("Checking saved schedules before preparing local plans…");
                var reservations=await Task.Run(()=>PlanningSnapshots(snapshot,workspace,first,30));
                await Task.Run(()=>Engine.AutoFill(snapshot,workspace,30,reservations));
                // If the user switched workspace or the live posts no longer match the earlier
                // text, the plans are dropped.
                if(Wid!=workspace||postsBefore!=serializer.Serialize(state.Posts.Where(p=>p.WorkspaceId==workspace))){Notify("The calendar changed. Run Fill empty dates again to use the latest plans.");return;}
                // New plans are the posts whose Id did not exist in the copy before planning.
                var prepared=snapshot.Posts.Where(p=>!existing.Contains(p.Id)).ToList();
                foreach(var entry in snapshot.Activity)Store.Log(state,entry.Message,workspace);
                state.Posts.AddRange(prepared);
                Save();
                calendarRemote=false;
                calendarViewChoices[workspace]=false;
                ShowPage("Calendar");
                // Platforms whose reservation does not cover the first planned day are reported as
                // needing queue verification.
                var unverified=reservations.Where(r=>!r.Covers(first)).Select(r=>r.Platform).Distinct();
                Notify(prepared.Count+" local entries prepared."+(unverified.Any()?" Queue coverage needs verification for "+string.Join(", ",unverified)+".":"")+" Review local plans before publishing.");
            }catch(Exception ex){
                // A failure while logging is swallowed, so the notice below is still shown.
                try{Store.Log(state,"Fill empty dates failed: "+ex.Message,workspace);Save();}catch(Exception){}
                Notify("Fill empty dates needs attention: "+ex.Message);
            }finally{busy=false;workspacePicker.IsEnabled=true;}
        }
        private async Task RunRequestAsync(string request){
            if(string.IsNullOrWhiteSpace(request))return;
            if(busy){Notify("Finish the current operation, then run the request again.");return;}
            // A request handled as a local command never reaches the assistant.
            if(TryLocalCommand(request,commandPlatform))return;
            await AskAssistant(request);
        }
    }
}
