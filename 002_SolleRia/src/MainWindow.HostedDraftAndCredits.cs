/*
 * Two nested helpers of the main window: one runs a hosted MM text-draft request for a video
 * editor, the other shows the draft-credit balance. The draft session checks the brief and runs
 * generation on a worker thread. It shows a preview only if the video, workspace and trimmed brief
 * still match what was sent, and applying the preview checks them again. After every attempt it
 * queues a balance read on the window dispatcher before re-enabling Generate, while the credit
 * panel turns the same balance into text, a meter and a badge.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        sealed class MmDraftSession
        {
            public StackPanel previewBox;
            public TextBox preview;
            /// <summary>
            /// Last generated draft, valid only together with the brief and hash recorded below;
            /// cleared when applied or when the brief is edited.
            /// </summary>
            public DesktopLicense.HostedDraft proposal;
            public string preparedBrief;
            public string preparedHash;
            public Func<bool> current;
            public Button generate;
            public MainWindow owner;
            public Window editor;
            public Video video;
            public TextBox brief;
            public Expander briefSection;
            public TextBlock status;
            public Button save;
            public Action<DesktopLicense.HostedDraft> apply;

            public bool IsCurrent()
            {
                // True only while the editor is open, the window is on the video's workspace, and
                // the video is still listed and not removed from the library.
                return editor.IsVisible&&owner.Wid==video.WorkspaceId&&owner.Videos.Contains(video)&&!video.RemovedFromLibrary;
            }
            public void UseMmDraft()
            {
                // Every guard must pass, so a draft made for an older brief or file hash can never
                // overwrite the editor.
                if(!save.IsEnabled||!current()||proposal==null||preparedBrief!=brief.Text.Trim()||preparedHash!=video.Hash)return;
                apply(proposal);
                // Clearing the proposal makes a second click a no-op.
                proposal=null;
                previewBox.Visibility=Visibility.Collapsed;
                AnnounceStatus(status,"MM text draft applied to the editor. Review it and choose Save to keep it.");
            }
            public void BriefChanged(object sender,TextChangedEventArgs e){proposal=null;previewBox.Visibility=Visibility.Collapsed;}
            public async void GenerateMmDraft(object sender,RoutedEventArgs e)
            {
                if(!generate.IsEnabled||!save.IsEnabled||!editor.IsVisible)return;
                if(!current())
                {
                    AnnounceStatus(status,"Reopen this video in its current workspace before preparing a draft.");
                    return;
                }
                // Captured before the await so the reply can be compared against the live state
                // afterwards.
                string text=brief.Text.Trim(),workspace=video.WorkspaceId,id=video.Id,hash=video.Hash;
                // The limit counts UTF-8 bytes, not characters: 1,100 three-byte characters make
                // 3,300 bytes and are rejected.
                if(text.Length==0||Encoding.UTF8.GetByteCount(text)>3200)
                {
                    AnnounceStatus(status,"Enter a video description of up to 3,200 UTF-8 bytes.");
                    briefSection.IsExpanded=true;
                    brief.BringIntoView();brief.Focus();
                    return;
                }
                // The fallback name is used when no workspace has this id or its name is null.
                string workspaceName=owner.state.Workspaces.Where(x=>x.Id==workspace).Select(x=>x.Name).FirstOrDefault()??"Creator workspace";
                proposal=null;
                previewBox.Visibility=Visibility.Collapsed;
                // Disabled so requests cannot overlap; only the queued finally step turns it back
                // on.
                generate.IsEnabled=false;
                AnnounceStatus(status,"Preparing your MM text draft. You can keep editing.");
                try
                {
                    DesktopLicense.HostedDraft result=await Task.Run(()=>DesktopLicense.GenerateWorkspaceEditorDraft(workspace,id,hash,text,workspaceName));
                    // A closed editor gets no message.
                    if(!editor.IsVisible)return;
                    // A stale reply is dropped and the user's current text stays untouched.
                    if(!current()||video.Hash!=hash||brief.Text.Trim()!=text)
                    {
                        AnnounceStatus(status,"The video or brief changed. Your edits were kept.");
                        return;
                    }
                    preparedBrief=text;preparedHash=hash;proposal=result;
                    // Non-blank parts are separated by a blank line; null hashtags become an empty
                    // string and are dropped. With title "A", an empty caption and tags "#x",
                    // "#y", the preview is "A", a blank line, then "#x #y".
                    preview.Text=string.Join(Environment.NewLine+Environment.NewLine,new[]{result.title,result.caption,string.Join(" ",result.hashtags??new string[0])}.Where(p=>!string.IsNullOrWhiteSpace(p)));
                    previewBox.Visibility=Visibility.Visible;
                    previewBox.BringIntoView();
                    AnnounceStatus(status,"MM text draft ready. Choose Use this draft to replace the editor title and caption.");
                }
                catch(Exception ex){if(editor.IsVisible)AnnounceStatus(status,ex.Message);}
                finally
                {
                    // This runs on the dispatcher after the handler returns. It first waits for
                    // any unfinished credit read, then refreshes the balance, and re-enables
                    // Generate only if the editor is still open.
                    owner.Dispatcher.BeginInvoke((Action)(async()=>
                    {
                        if(owner.creditRead!=null&&!owner.creditRead.IsCompleted)await owner.creditRead;
                        await owner.ReadDraftBalance();
                        if(editor.IsVisible)generate.IsEnabled=true;
                    }));
                }
            }
        }

        sealed class CreditPanel
        {
            public Grid badge;
            public TextBlock count;
            public TextBlock monthly;
            public ProgressBar meter;
            public TextBlock purchased;
            public TextBlock breakdown;
            public bool refreshing;
            public Func<Task> refresh;
            public EventHandler returned;
            public MainWindow owner;

            public async Task RefreshBalance()
            {
                // Overlapping calls are dropped; the finally block always clears the flag.
                if(refreshing)return;
                refreshing=true;
                try
                {
                    await owner.ReadDraftBalance();
                    DesktopLicense.Reply lastDraftBalance=owner.lastDraftBalance;
                    // A missing balance goes through the catch path with the owner's error text or
                    // a default.
                    if(lastDraftBalance==null)throw new InvalidOperationException(owner.balanceError??"Balance unavailable.");
                    // Included and purchased are summed as long and formatted with group
                    // separators and no decimals.
                    string newTotal=((long)lastDraftBalance.included.Value+lastDraftBalance.purchased.Value).ToString("N0");
                    // The announcement is skipped on the first fill, when the text is still the
                    // "…" placeholder, and when the total is unchanged.
                    bool changed=count.Text!="…"&&count.Text!=newTotal;
                    count.Text=newTotal;
                    if(changed)AnnounceStatus(breakdown,"Balance updated. "+newTotal+" draft credits available.");else breakdown.Text="";
                    monthly.Text=lastDraftBalance.included+" of "+lastDraftBalance.monthlyAllowance+" monthly";
                    // The meter maximum uses the monthly allowance, or included credits when the
                    // allowance is null, and is never below 1. For example, a null allowance with
                    // 0 included gives a maximum of 1 and a value of 0.
                    meter.Maximum=Math.Max(1,lastDraftBalance.monthlyAllowance??lastDraftBalance.included.Value);meter.Value=lastDraftBalance.included.Value;meter.Visibility=Visibility.Visible;
                    purchased.Text=lastDraftBalance.purchased+" purchased credits";
                    badge.Visibility=lastDraftBalance.tier=="studio"||lastDraftBalance.tier=="owner"?Visibility.Visible:Visibility.Collapsed;
                }
                catch(Exception ex)
                {
                    count.Text="—";
                    AnnounceStatus(breakdown,ex.Message+" Choose Refresh balance to try again."+(owner.ShowVipIndicator?" Showing your last verified VIP membership.":""));
                    monthly.Text="Monthly balance unavailable";
                    purchased.Text="Purchased balance unavailable";
                    meter.Visibility=Visibility.Collapsed;
                    // On failure the badge falls back to the window's cached VIP indicator.
                    badge.Visibility=owner.ShowVipIndicator?Visibility.Visible:Visibility.Collapsed;
                }
                finally{refreshing=false;}
            }
            /// <summary>
            /// Both entry points go through the supplied refresh delegate rather than calling
            /// RefreshBalance directly.
            /// </summary>
            public async void RefreshNow(){await refresh();}
            public async void Returned(object sender,EventArgs e){await refresh();}
            public void Detach(object sender,RoutedEventArgs e){owner.Activated-=returned;}
        }
    }
}
