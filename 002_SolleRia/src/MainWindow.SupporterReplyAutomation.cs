/*
 * Sends a reply to a supporter comment, offers a setup dialog for the supporter automation mode,
 * and reads YouTube Studio analytics through a hidden browser. A reply moves through prepared,
 * confirmed or unconfirmed states in SupporterStore, and supporterNotice reports the outcome to
 * the supporter views. Saving the dialog writes the mode to settings and may trigger a supporter
 * refresh. The analytics reader loads Studio pages in an offscreen WebView2 and polls embedded
 * scripts until they return a report for the expected channel and period.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Posts the row's draft to its platform and records each step in the store, so a failed
        /// send can be told apart from one that may have gone through.
        /// </summary>
        async Task SendSupporterReplyAsync(SupporterComment row)
        {
            // supporterWorking blocks a second send while one is running; rows with a blank draft
            // or that cannot take a reply are ignored with no notice.
            if (supporterWorking || string.IsNullOrWhiteSpace(row.Draft) || !row.CanReply) return;
            // Every store edit below uses this captured workspace, so edits made after the awaits
            // still land in the original creator's store if Wid changes meanwhile.
            string workspace = Wid;
            bool attempted = false;
            SetProcessingFlag(ref supporterWorking, true);
            try
            {
                if (workspace != Wid) throw new InvalidOperationException("The active creator changed. Review this reply again.");
                // If no account is stored for the platform, TryGetValue leaves account null and
                // Prepare receives null.
                var accounts = SupporterAccounts(); accounts.TryGetValue(row.Platform, out var account);
                SupporterStore.Edit(workspace, row.Key, item => SupporterReplyState.Prepare(item, account));
                // Set only after Prepare succeeds; from here on, any failure marks the row
                // Unconfirmed instead of saying nothing was sent.
                attempted = true;
                supporterNotice = "Sending reply…";
                RefreshSupporterViews();
                // Only the exact platform string "YouTube" uses AccountConnections; every other
                // platform goes through the Meta client. Neither send can be cancelled.
                string id = row.Platform == "YouTube"
                    ? await AccountConnections.SendCommentReplyAsync(workspace, row, row.Draft, CancellationToken.None)
                    : await MetaClient().SendCommentReplyAsync(workspace, row, row.Draft, CancellationToken.None);
                SupporterStore.Edit(workspace, row.Key, item => SupporterReplyState.Confirm(item, id));
                supporterNotice = "Platform confirmed the reply.";
            }
            catch (Exception ex)
            {
                if (attempted) SupporterStore.Edit(workspace, row.Key, SupporterReplyState.Unconfirmed);
                supporterNotice = ex.Message + (attempted ? " Refresh comments before retrying; the reply may have reached the platform." : " Nothing was sent.");
            }
            finally
            {
                SetProcessingFlag(ref supporterWorking, false);
                // The views are refreshed only if the same creator is still active and the
                // supporter view is showing.
                if (workspace == Wid && SupporterViewActive) RefreshSupporterViews();
            }
        }

        void OpenSupporterAutomationSetup()
        {
            var settings = state.Settings;
            var supporterAutomation = settings.SupporterAutomationMode;
            Brush bodyText = Muted, success = Hex("#138F80");
            // The title and height depend on the current page: 300 on Supporters, 220 elsewhere.
            var window = new ThemedDialog(this, page == "Supporters" ? "Supporter Responder setup" : "Enable community replies", 580, page == "Supporters" ? 300 : 220);
            // AI counts as ready when Provider is set and is not the literal "None".
            var aiReady = !string.IsNullOrWhiteSpace(settings.Provider) && settings.Provider != "None";
            var modes = new ComboBox { Height = 34, Width = 260, Margin = new Thickness(24, 18, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, ItemsSource = new[] { "Off", "Draft for review", "Auto-send when ready" } };
            // Maps the stored value to an index: "Send" is 2, "Draft" is 1, and anything else,
            // including null, is 0 (Off).
            modes.SelectedIndex = supporterAutomation == "Send" ? 2 : supporterAutomation == "Draft" ? 1 : 0;
            // Without AI, Save is enabled only for Off, and the handler below keeps this rule when
            // the selection changes.
            var save = ThemedPrimaryButton("Save"); save.IsEnabled = aiReady || modes.SelectedIndex == 0;
            modes.SelectionChanged += (s,e) => { save.IsEnabled = aiReady || modes.SelectedIndex == 0; };
            var privacy = new TextBlock { Text = aiReady ? "🤖  Gemini drafts use Midnight's key for this desktop. Direct messages remain manual; only refined drafts that pass safety checks can auto-send. Checks every 15 minutes while Midnight is open." : "🤖  Midnight's Gemini connection is not active yet. You can still draft and reply manually, but AI drafting and automation stay off.", Foreground = bodyText, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(24, 18, 24, 0) };
            UIElement content;
            // Only the Supporters page shows the mode picker; elsewhere Save stores the mode that
            // was already loaded and still clears the pause reason.
            if (page == "Supporters")
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = "🛡  Off until you explicitly enable a responder mode.", Foreground = success, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(24, 18, 0, 0) });
                panel.Children.Add(modes); panel.Children.Add(privacy);
                content = panel;
            }
            else content = new TextBlock { Text = "🤖  Existing scheduled-post replies use exactly the same safe behaviour. There are no new identity permissions.", Foreground = success, FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(24, 20, 24, 0) };
            // The content above the dialog's Cancel and Save row.
            Func<UIElement, UIElement> ThemedDialogFrame = body => {
                var frame = new DockPanel();
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(24, 18, 24, 18) };
                buttons.Children.Add(Button("Cancel", window.Close, false, false)); buttons.Children.Add(save);
                // The buttons are docked at the bottom and added first, so the body added last
                // fills the remaining space.
                DockPanel.SetDock(buttons, Dock.Bottom); frame.Children.Add(buttons); frame.Children.Add(body);
                return frame;
            };
            window.Content = ThemedDialogFrame(content);
            save.Click += async (s,e) => {
                // This is the reverse of the index mapping above.
                settings.SupporterAutomationMode = modes.SelectedIndex == 2 ? "Send" : modes.SelectedIndex == 1 ? "Draft" : "Off";
                settings.SupporterAutomationPauseReason = null; Save(); window.Close(); Render();
                // In demo mode the setting is saved and rendered, but no live refresh runs.
                if (!demo) await RefreshSupporters(false);
            };
            window.ShowDialog();
        }

        /// <summary>
        /// Hosts a WebView2 controller on a hidden native window sized 1500×950, with audio muted,
        /// host objects and web messages off, every permission denied and new windows suppressed.
        /// The finally block closes the controller and destroys the handle even if read throws.
        /// </summary>
        async Task<T> WithStudioReportBrowser<T>(string workspace,string platform,Func<CoreWebView2,Task<T>> read)
        { var environment=await StudioEnvironmentAsync(workspace,platform); var native=new System.Windows.Forms.NativeWindow(); CoreWebView2Controller viewer=null; try{ native.CreateHandle(new System.Windows.Forms.CreateParams()); viewer=await environment.CreateCoreWebView2ControllerAsync(native.Handle); viewer.IsVisible=true; viewer.Bounds=new System.Drawing.Rectangle(0,0,1500,950); var core=viewer.CoreWebView2; core.IsMuted=true; core.Settings.AreHostObjectsAllowed=false; core.Settings.IsWebMessageEnabled=false; core.PermissionRequested+=(s,e)=>e.State=CoreWebView2PermissionState.Deny; core.NewWindowRequested+=(s,e)=>e.Handled=true; return await read(core); } finally { viewer?.Close(); native.DestroyHandle(); } }

        async Task<List<StudioPeriodReport>> ReadYouTubeStudioAnalytics(string w,int days,Func<bool> active)
        {
            // Proceeds only when the cached calendar entries name exactly one account and it
            // matches the pattern "UC" followed by 22 ID characters; otherwise it returns an empty
            // list.
            var owners=StudioCalendarCache.Read(w,"YouTube").Select(item=>item.AccountId).Distinct().ToList();
            if(owners.Count!=1||!Regex.IsMatch(owners[0],"^UC[A-Za-z0-9_-]{22}$"))
                return new List<StudioPeriodReport>();
            string owner=owners[0];
            var json=new System.Web.Script.Serialization.JavaScriptSerializer();
            string script;
            using(var reader=new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight.YouTubeStudioAnalytics.js"))) script=reader.ReadToEnd();
            // Days are written in invariant culture, and the owner is JSON-serialized so the
            // script receives it as a quoted string literal.
            script=script.Replace("__DAYS__",days.ToString(System.Globalization.CultureInfo.InvariantCulture)).Replace("__OWNER__",json.Serialize(owner));
            return await WithStudioReportBrowser<List<StudioPeriodReport>>(w,"YouTube",async core=>{
                core.Navigate("https://studio.youtube.com/channel/"+owner+"/analytics/hub_overview");
                // Polls every 110 ms for up to 45 seconds, and stops early once active() returns
                // false.
                DateTime period=DateTime.UtcNow.AddSeconds(45);
                while(active()&&DateTime.UtcNow<period){
                    await Task.Delay(110);
                    StudioPeriodReport report=json.Deserialize<StudioPeriodReport>(await ReadStudioDocument(core,script));
                    // Skips reports that are missing, belong to another channel or do not fit the
                    // requested days, and keeps polling.
                    if(report==null||report.Owner!=owner||!report.Fits(days,DateTime.UtcNow)) continue;
                    // The audience step is best effort: any exception is swallowed and the
                    // overview report is returned without breakdowns.
                    try{
                        string audienceScript;
                        using(var reader=new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("Midnight.YouTubeStudioAudience.js"))) audienceScript=reader.ReadToEnd();
                        // The audience script receives the period bounds from the accepted
                        // overview report, so both reads cover the same range.
                        audienceScript=audienceScript.Replace("__CONFIG__",json.Serialize(new{Owner=owner,Days=days,Start=report.Start,End=report.End}));
                        core.Navigate("https://studio.youtube.com/channel/"+owner+"/analytics/hub_audience");
                        // The audience page gets a shorter budget of 18 seconds, polled every 350
                        // ms, and the first non-null breakdown list is used.
                        DateTime audiencePeriod=DateTime.UtcNow.AddSeconds(18);
                        while(active()&&DateTime.UtcNow<audiencePeriod){
                            await Task.Delay(350);
                            var breakdowns=json.Deserialize<List<StudioAudienceBreakdown>>(await ReadStudioDocument(core,audienceScript));
                            if(breakdowns!=null){ report.Breakdowns=breakdowns; break; }
                        }
                    }catch(Exception){}
                    return new List<StudioPeriodReport>{report};
                }
                // Reached on timeout or when active() turns false before a fitting report appears.
                return new List<StudioPeriodReport>();
            });
        }
    }
}
