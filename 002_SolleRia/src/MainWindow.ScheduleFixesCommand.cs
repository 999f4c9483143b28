/*
 * Prepares schedule corrections for the current workspace over a window of days parsed from a
 * request, for the user to review. A saved plan whose actions still need verification is reopened
 * instead of building a new one. Otherwise it refreshes YouTube, compares the schedule with the
 * configured slots, gathers videos missing from YouTube and passes all of it to the planner. The
 * plan is saved to the correction store, then reloaded, so the review shows what was stored.
 */
using System;using System.Collections.Generic;using System.Collections;using System.Linq;using System.Text;
using System.Web.Script.Serialization;
using System.Threading.Tasks;using System.Windows;using System.Windows.Controls;using System.Windows.Media;
using System.Windows.Input;using System.Net;using System.Net.Http;using System.IO;using System.Diagnostics;using System.Threading;using System.Collections.ObjectModel;using System.Globalization;
using System.Runtime.InteropServices;using Microsoft.Web.WebView2.Core;using Microsoft.Web.WebView2.Wpf;using System.Windows.Interop;using System.Windows.Data;using System.Xml.Linq;using System.Drawing;using Microsoft.Win32;
using QRCoder;using System.Windows.Documents;using System.Windows.Media.Imaging;using System.Text.RegularExpressions;
using System.Windows.Navigation;using System.Xml;using Windows.Graphics.Imaging;using Windows.Media.Ocr;using Windows.Storage.Streams;
namespace SolleRia{public partial class MainWindow:Window{
 /// <summary>
 /// Returns silently while busy and stops with a notice in demo mode. A bad request or an
 /// unreadable store shows the exception's message. A stored plan with any action in
 /// NeedsVerification wins over preparing a new one.
 /// </summary>
 async void StartScheduleCorrections(string request){if(busy)return;if(demo){UiNotice.Show(this,"Connect your own accounts to prepare real schedule changes. Demonstration data cannot change platform schedules.","Schedule fixes");return;}var workspace=Wid;int days;try{days=ScheduleAuditIntent.Days(request);}catch(Exception ex){UiNotice.Show(this,ex.Message,"Schedule fixes");return;}ScheduleCorrectionPlan pending;try{pending=CorrectionStore().Load(workspace);}catch(Exception ex){UiNotice.Show(this,ex.Message,"Schedule recovery");return;}if(pending!=null&&pending.Actions.Any(a=>a.Status=="NeedsVerification")){ShowCorrectionReview(pending,state.SettingsFor(workspace).TimeZoneId);return;}
  // Round-tripping the state through JSON gives the background work its own copy. The window is
  // inclusive: with days 7 it runs from today through today plus 6.
  var reader=new JavaScriptSerializer(){MaxJsonLength=16777216};var writer=new JavaScriptSerializer(){MaxJsonLength=16777216};var copy=reader.Deserialize<AppState>(writer.Serialize(state));var from=LocalNow().Date;var through=from.AddDays(days-1);var zone=copy.SettingsFor(workspace).TimeZoneId;
  // YouTube is synced before the read so coverage uses fresh data. Scheduling capability is passed
  // only when the account can schedule YouTube, otherwise an empty list.
  var plan=await MetaOperation<ScheduleCorrectionPlan>("Preparing schedule fixes","Refreshing YouTube, checking daily coverage and preparing changes for review. Nothing is changed yet.",async token=>{await AccountConnections.SyncYouTubeAsync(workspace,token);token.ThrowIfCancellationRequested();return await Task.Run(()=>{var snapshot=ScheduleConformanceReader.Read(copy,workspace,from,through,false,"All platforms",null,true,0,false);var missing=InboxCoverageReader.Read(copy,workspace,new string[]{"YouTube"}).Where(v=>!v.NeedsReview&&v.Platforms.Any(p=>p.Platform=="YouTube"&&p.Status=="Missing")).Select(v=>v.VideoId).ToList();var capabilities=AccountConnections.CanScheduleYouTube(workspace)?new string[]{"YouTubeScheduleUpdate"}:new string[0];var built=ScheduleCorrectionPlanner.Build(workspace,snapshot.Result,snapshot.Coverage,snapshot.Entries,copy.Videos.Where(v=>v.WorkspaceId==workspace&&missing.Contains(v.Id)),copy.SettingsFor(workspace).Slots,zone,DateTime.UtcNow,capabilities,true);token.ThrowIfCancellationRequested();CorrectionStore().Save(built);return CorrectionStore().Load(workspace);});},null,null,null);
  // A null plan or a switched workspace ends here without a review.
  if(plan==null||Wid!=workspace)return;Log("Command: Schedule fixes prepared for review. No platform schedules changed.");ShowCorrectionReview(plan,zone);}
}}
