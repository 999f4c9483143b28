/*
 * Runs a TikTok QR sign-in dialog and keeps two per-workspace encrypted caches of scheduled posts.
 * TikTokQrDialog runs one connection attempt at a time through the supplied connect delegate. It
 * redraws the code with TikTokQrImage and closes the window once an identity comes back.
 * TikTokQrImage renders QR matrices with a QRCoder assembly it can load from an embedded resource.
 * EmbeddedPlannerCache and StudioCalendarCache store rows as JSON encrypted with DPAPI for the
 * current user, with the workspace (and platform) as entropy, written to a temporary file that
 * then replaces or becomes the vault. StudioCalendarCache ties each snapshot to a generation read
 * from a session file, so rows saved under another sign-in are ignored.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;

namespace SolleRia {
    /// <summary>
    /// Fills the given window with the QR sign-in UI and drives attempts against it; at most one
    /// attempt is live at a time, tracked by attempt.
    /// </summary>
    sealed class TikTokQrDialog {
        private readonly Window window;
        private readonly TikTokQrConnect connect;
        /// <summary>
        /// Checked before starting and before every UI change; once it returns false, a running
        /// attempt's updates, result and errors are dropped.
        /// </summary>
        private readonly Func<bool> currentWorkspace;
        private readonly CancellationToken lifetime;
        private readonly Image code=new Image{Width=224,Height=224,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Center,SnapsToDevicePixels=true};
        private readonly TextBlock status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12)};
        private readonly Button retry;
        /// <summary>
        /// Token source of the live attempt, or null; Begin will not start while it is set, and Run
        /// clears it in its finally only if it still refers to Run's own source.
        /// </summary>
        private CancellationTokenSource attempt;
        private bool closed;
        /// <summary>
        /// Starts as a completed task so callers can await it even if Begin never ran.
        /// </summary>
        public Task Pending{get;private set;}
        public TikTokAccountIdentity Result{get;private set;}
        /// <summary>
        /// The first attempt starts on Loaded and Closed calls Stop; publishing only changes the
        /// instruction text.
        /// </summary>
        public TikTokQrDialog(Window window,string creator,bool publishing,Style buttonStyle,TikTokQrConnect connect,Func<bool> currentWorkspace,CancellationToken lifetime){
            this.window=window;this.connect=connect;this.currentWorkspace=currentWorkspace;this.lifetime=lifetime;Pending=Task.FromResult(false);var shell=new StackPanel{Margin=new Thickness(20),UseLayoutRounding=true};
            shell.Children.Add(new TextBlock{Text=creator,FontWeight=FontWeights.SemiBold,FontSize=15,TextWrapping=TextWrapping.Wrap});
            shell.Children.Add(new TextBlock{Text=publishing?"Scan with TikTok on your phone, then review the posting permissions.":"Scan with TikTok on your phone, then approve the account connection.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,14)});
            // Nearest-neighbour scaling keeps modules sharp when the one-pixel-per-module bitmap
            // is stretched to 224 units.
            RenderOptions.SetBitmapScalingMode(code,BitmapScalingMode.NearestNeighbor);
            AutomationProperties.SetName(code,"TikTok sign-in QR code");shell.Children.Add(code);shell.Children.Add(status);
            var row=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};
            retry=new Button{Content="Get new QR code",Style=buttonStyle,Padding=new Thickness(10,5,10,5),Margin=new Thickness(0,0,8,0),Visibility=Visibility.Collapsed};retry.Click+=(_,e)=>Begin();
            // Closing raises Closed, which calls Stop; the closed check skips a second Close once
            // Stop has run.
            var cancel=new Button{Content="Cancel",Style=buttonStyle,Padding=new Thickness(10,5,10,5),IsCancel=true};cancel.Click+=(_,e)=>{if(!closed)window.Close();};
            row.Children.Add(retry);row.Children.Add(cancel);shell.Children.Add(row);
            window.Content=new ScrollViewer{Content=shell,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
            window.Loaded+=(_,e)=>Begin();window.Closed+=(_,e)=>Stop();
        }
        /// <summary>
        /// Sets closed before cancelling, so any update or catch block still running for the
        /// attempt sees it and leaves the UI alone.
        /// </summary>
        public void Stop(){
            closed=true;code.Source=null;
            if(attempt!=null)attempt.Cancel();
        }
        internal void Begin(){
            // Does nothing when closed, when an attempt is live, when lifetime is cancelled or
            // when the workspace is not current, so repeated Loaded events or retry clicks start
            // nothing extra.
            if(closed||attempt!=null||lifetime.IsCancellationRequested||!currentWorkspace())return;
            retry.Visibility=Visibility.Collapsed;code.Source=null;status.Text="Getting your QR code…";
            // The linked source means lifetime cancellation ends the attempt just as Stop does.
            var request=CancellationTokenSource.CreateLinkedTokenSource(lifetime);attempt=request;Pending=Run(request);
        }
        async Task Run(CancellationTokenSource request){
            bool scanned=false;
            // Marshals connect's callbacks onto the UI thread, running them only while this
            // request is still the current, uncancelled attempt of an open dialog in the current
            // workspace.
            Action<Action> update=action=>window.Dispatcher.Invoke(()=>{if(!closed&&ReferenceEquals(attempt,request)&&!request.IsCancellationRequested&&currentWorkspace())action();});
            try{
                // The first callback delivers QR URLs and the second state strings; after
                // "scanned" arrives, later URLs keep the image empty and only reset the scanned
                // message.
                var identity=await connect(url=>update(()=>{if(!scanned)code.Source=TikTokQrImage.Create(url);status.Text=scanned?"Code scanned. Approve the request in TikTok.":"Waiting for you to scan…";}),state=>update(()=>{if(state=="scanned"){scanned=true;code.Source=null;status.Text="Code scanned. Approve the request in TikTok.";}}),request.Token);
                // A null identity while the dialog is still open and current is turned into an
                // exception; its message matches none of the cases below, so the user sees the
                // generic retry text.
                if(!closed&&!request.IsCancellationRequested&&currentWorkspace()&&identity!=null){Result=identity;window.Close();}else if(!closed&&!request.IsCancellationRequested&&currentWorkspace())throw new InvalidOperationException("TikTok did not confirm an account. Get a new QR code to try again.");
            }catch(OperationCanceledException){if(!closed&&!request.IsCancellationRequested){code.Source=null;status.Text="TikTok did not confirm the request. Get a new QR code to try again.";retry.Visibility=Visibility.Visible;}}
            catch(Exception error){
                if(!closed&&!request.IsCancellationRequested&&currentWorkspace()){
                    // Checked in order: "expir" anywhere, "declined" anywhere, then two prefixes
                    // compared ordinally; any other message gets the generic text.
                    code.Source=null;status.Text=error.Message.IndexOf("expir",StringComparison.OrdinalIgnoreCase)>=0?"This QR code expired. Get a new one to continue.":(error.Message.IndexOf("declined",StringComparison.OrdinalIgnoreCase)>=0?"TikTok sign-in was declined. Get a new code to try again.":(error.Message.StartsWith("Scan with the TikTok account",StringComparison.Ordinal)?"Scan with the TikTok account already connected to this workspace.":(error.Message.StartsWith("Reconnect with posting permission",StringComparison.Ordinal)?"Get a new code and approve posting permission to keep this workspace’s publishing access.":"TikTok could not complete the connection. Get a new QR code to try again.")));
                    retry.Visibility=Visibility.Visible;
                }
            }
            finally{if(ReferenceEquals(attempt,request))attempt=null;request.Dispose();}
        }
    }
    /// <summary>
    /// Turns a URL into a frozen 8-bit grayscale bitmap with one pixel per QR module.
    /// </summary>
    static class TikTokQrImage {
        /// <summary>
        /// The static constructor hooks the resolver before Create, and so Render, can first run.
        /// </summary>
        static TikTokQrImage(){AppDomain.CurrentDomain.AssemblyResolve+=ResolveEncoder;}
        static Assembly ResolveEncoder(object sender,ResolveEventArgs args){
            // Handles only this exact QRCoder identity; null leaves every other name to normal
            // resolution.
            if(args.Name!="QRCoder, Version=1.8.0.0, Culture=neutral, PublicKeyToken=c4ed5b9ae8358a28")return null;
            // Loads the encoder from raw resource bytes, so no separate copy of it is read from
            // disk.
            using(var embedded=typeof(TikTokQrImage).Assembly.GetManifestResourceStream("Midnight.QRCoder.dll"))
            using(var buffer=new MemoryStream()){embedded.CopyTo(buffer);return Assembly.Load(buffer.ToArray());}
        }
        public static BitmapSource Create(string url){
            // Null, empty or whitespace URLs are rejected before any QRCoder type is touched.
            if(string.IsNullOrWhiteSpace(url))throw new ArgumentException("TikTok did not return a QR code.");
            return Render(url);
        }
        // Kept out of line so the embedded encoder can be resolved before this method is compiled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static BitmapSource Render(string url){
            using(var data=QRCodeGenerator.GenerateQrCode(url,QRCodeGenerator.ECCLevel.M,false,false,QRCodeGenerator.EciMode.Default,-1)){
                // Buffer is row-major with a stride of size bytes; a 29-module matrix gives 841
                // bytes.
                var matrix=data.ModuleMatrix;int size=matrix.Count;var pixels=new byte[size*size];
                // Dark modules become 0 (black) and light ones 255 (white).
                for(int y=0;y<size;y++)for(int x=0;x<size;x++)pixels[y*size+x]=matrix[y][x]?(byte)0:(byte)255;
                // Freezing makes the bitmap read-only and usable from any thread.
                var bitmap=BitmapSource.Create(size,size,96,96,PixelFormats.Gray8,null,pixels,size);bitmap.Freeze();return bitmap;
            }
        }
    }
    /// <summary>
    /// Keeps one encrypted list of planner rows per workspace in that workspace's Facebook profile
    /// folder.
    /// </summary>
    internal static class EmbeddedPlannerCache {
        static string FileName(string workspace){return Path.Combine(MainWindow.StudioProfileFolder(workspace,"Facebook"),"planner-calendar.vault");}
        /// <summary>
        /// Null keys and keys of at most 300 characters without control characters pass unchanged;
        /// others become "planner-sha256:" plus 64 uppercase hex digits of their UTF-8 SHA-256,
        /// e.g. a short key containing a newline. The hashed form is short and control-free, so a
        /// second pass leaves it as is.
        /// </summary>
        internal static string CalendarKey(string key){
            if(key==null||key.Length<=300&&!key.Any(char.IsControl))return key;
            using(var sha=SHA256.Create())return "planner-sha256:"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-","");
        }
        /// <summary>
        /// No file gives an empty list; otherwise rows are decrypted with the workspace as entropy,
        /// keys normalised, times converted to UTC and only rows of this workspace kept, with
        /// failures left to the caller.
        /// </summary>
        public static List<WorkspaceScheduleItem> Read(string workspace){var file=FileName(workspace);if(!File.Exists(file))return new List<WorkspaceScheduleItem>();var b=ProtectedData.Unprotect(File.ReadAllBytes(file),Encoding.UTF8.GetBytes(workspace),DataProtectionScope.CurrentUser);var rows=new JavaScriptSerializer{MaxJsonLength=16777216}.Deserialize<List<WorkspaceScheduleItem>>(Encoding.UTF8.GetString(b));foreach(var row in rows){row.ObservationKey=CalendarKey(row.ObservationKey);if(row.ScheduledUtc.HasValue)row.ScheduledUtc=row.ScheduledUtc.Value.ToUniversalTime();}return rows.Where(r=>r.WorkspaceId==workspace).ToList();}
        /// <summary>
        /// Empty until Facebook is confirmed for the workspace; with a confirmed page, Facebook
        /// rows must match it by AccountId and other rows by PlannerPageId, and the three caught
        /// failure kinds also yield an empty list.
        /// </summary>
        internal static List<WorkspaceScheduleItem> SignedInRows(string workspace){
            if(MainWindow.StudioConfirmation(workspace,"Facebook")==null)return new List<WorkspaceScheduleItem>();
            try{var rows=Read(workspace);var asset=MainWindow.StudioConfirmedFacebookPage(workspace);return asset==null?rows:rows.Where(r=>r.Platform=="Facebook"?r.AccountId==asset:r.PlannerPageId==asset).ToList();}catch(IOException){}catch(CryptographicException){}catch(InvalidOperationException){}return new List<WorkspaceScheduleItem>();
        }
        /// <summary>
        /// Newest avatar URL among comments whose platform and account match some planner row; null
        /// for an empty planner, no match, or an InvalidOperationException.
        /// </summary>
        internal static string CreatorPhoto(string workspace,List<WorkspaceScheduleItem> planner){
            if(planner.Count==0)return null;
            try{var comments=SupporterStore.Load(workspace).Comments;return comments.Where(c=>!string.IsNullOrEmpty(c.CreatorAvatarUrl)&&planner.Any(r=>r.Platform==c.Platform&&r.AccountId==c.Account)).OrderByDescending(c=>c.CreatedUtc).Select(c=>c.CreatorAvatarUrl).FirstOrDefault();}catch(InvalidOperationException){return null;}
        }
        /// <summary>
        /// The uniquely named temporary file means a failed write leaves the existing vault
        /// untouched; the finally removes the temporary file whenever it is left behind.
        /// </summary>
        public static void Save(string workspace,List<WorkspaceScheduleItem> rows){var f=FileName(workspace);var temp=f+"."+Guid.NewGuid()+".tmp";var t=new JavaScriptSerializer{MaxJsonLength=16777216}.Serialize(rows);try{File.WriteAllBytes(temp,ProtectedData.Protect(Encoding.UTF8.GetBytes(t),Encoding.UTF8.GetBytes(workspace),DataProtectionScope.CurrentUser));if(File.Exists(f))File.Replace(temp,f,null);else File.Move(temp,f);}finally{if(File.Exists(temp))File.Delete(temp);}}
    }
    /// <summary>
    /// Keeps studio calendar rows for YouTube and TikTok, one encrypted snapshot per workspace and
    /// platform.
    /// </summary>
    internal static class StudioCalendarCache {
        internal static readonly string[] Platforms=new[]{"YouTube","TikTok"};
        /// <summary>
        /// Provenance marking a row as read from the studio calendar; Day and RefreshNativeClock
        /// act only on it.
        /// </summary>
        internal const string Evidence="studio-calendar";
        /// <summary>
        /// A date only for studio-calendar rows whose text matches yyyy-MM-dd exactly; a
        /// single-digit month or other provenance gives null.
        /// </summary>
        internal static DateTime? Day(string provenance,string date){DateTime day;return provenance==Evidence&&DateTime.TryParseExact(date,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out day)?day:(DateTime?)null;}
        /// <summary>
        /// Whether the fresh studio row wins over an earlier record. Deleted or Cancelled priors,
        /// and priors read after the fresh observation, always keep. A fresh Published beats any
        /// non-Published prior. Otherwise the studio row wins only when the prior had no time and
        /// its status matches or is Unknown. For example, a timed Scheduled prior against a fresh
        /// Scheduled row gives false.
        /// </summary>
        internal static bool PreferStudio(WorkspaceScheduleItem fresh,string priorStatus,DateTime priorRead,DateTime? priorTime){
            if(priorStatus=="Deleted"||priorStatus=="Cancelled"||priorRead.ToUniversalTime()>fresh.ObservedUtc.ToUniversalTime())return false;
            if(fresh.Status=="Published"&&priorStatus!="Published")return true;
            return (priorStatus==fresh.Status||priorStatus=="Unknown")&&!priorTime.HasValue;
        }
        internal static bool RefreshNativeClock(WorkspaceScheduleItem fresh,string status,string provenance,DateTime priorRead,DateTime? priorTime,string priorDisplay){
            DateTime native;
            // Applies only to TikTok studio rows Scheduled in both records, with a
            // display-verified prior holding a UTC time and read no earlier than a day before the
            // fresh observation; every other case returns false.
            if(fresh.Platform=="TikTok"&&fresh.Provenance==Evidence&&fresh.Status=="Scheduled"&&status=="Scheduled"&&provenance=="native-display-verified"&&priorTime.HasValue&&priorTime.Value.Kind==DateTimeKind.Utc&&priorRead.ToUniversalTime()>=fresh.ObservedUtc.ToUniversalTime().AddDays(-1)){
                if(fresh.ScheduledUtc.HasValue)return true;
                // Date text and studio clock are parsed together as a wall time, e.g. "h:mm tt" as
                // "3:05 PM"; an unparsable pair returns false.
                if(!DateTime.TryParseExact(fresh.ObservedDateText+" "+fresh.StudioClock,"yyyy-MM-dd h:mm tt",CultureInfo.InvariantCulture,DateTimeStyles.None,out native))return false;
                // The prior UTC time is copied only when it lies within 14 hours of the parsed
                // time and formats to the same text as priorDisplay; otherwise the row is still
                // accepted but stays without a time.
                if(Math.Abs((native-priorTime.Value).TotalHours)<=14&&string.Equals(native.ToString("MMM d, h:mm tt",CultureInfo.InvariantCulture),priorDisplay,StringComparison.OrdinalIgnoreCase))fresh.ScheduledUtc=priorTime;
                return true;
            }
            return false;
        }
        private static string PathFor(string workspace,string platform){return Path.Combine(MainWindow.StudioProfileFolder(workspace,platform),"studio-calendar.vault");}
        /// <summary>
        /// The session file's last write time in UTC ticks serves as the generation; 0 means no
        /// file, which readers and writers treat as no usable cache.
        /// </summary>
        internal static long Generation(string workspace,string platform){var account=Path.Combine(MainWindow.StudioProfileFolder(workspace,platform),"mm-session-check.txt");return File.Exists(account)?File.GetLastWriteTimeUtc(account).Ticks:0L;}
        // Drops the saved studio calendar, so the next read starts from a fresh studio scan.
        internal static void Clear(string workspace,string platform){var file=PathFor(workspace,platform);if(File.Exists(file))File.Delete(file);}
        // Rows hidden from the calendar are kept on disk but never returned to readers.
        internal static IEnumerable<WorkspaceScheduleItem> Read(string workspace,string platform){return LoadRows(workspace,platform).Where(x=>!x.HiddenFromCalendar);}
        /// <summary>
        /// Returns rows including hidden ones; empty when there is no generation, no vault, or the
        /// snapshot belongs to another generation.
        /// </summary>
        private static IEnumerable<WorkspaceScheduleItem> LoadRows(string workspace,string platform){
            var file=PathFor(workspace,platform);var account=Generation(workspace,platform);
            if(account==0L||!File.Exists(file))return Enumerable.Empty<WorkspaceScheduleItem>();
            // Entropy is workspace|platform, so a vault moved to another workspace or platform
            // folder fails to decrypt.
            var scope=Encoding.UTF8.GetBytes(workspace+"|"+platform);var snapshot=new JavaScriptSerializer{MaxJsonLength=16777216}.Deserialize<Snapshot>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),scope,DataProtectionScope.CurrentUser)));
            if(snapshot==null||snapshot.Generation!=account||snapshot.Items==null)return Enumerable.Empty<WorkspaceScheduleItem>();
            foreach(var item in snapshot.Items)if(item.ScheduledUtc.HasValue)item.ScheduledUtc=item.ScheduledUtc.Value.ToUniversalTime();
            return snapshot.Items.Where(x=>x.Platform==platform&&x.WorkspaceId==workspace);
        }
        // Merges with the stored rows of the same account; gives up when the account generation changed.
        internal static bool Save(string workspace,string platform,long generation,string owner,List<WorkspaceScheduleItem> rows){
            // One bad row rejects the whole batch: null, another workspace, platform or owner, or
            // no RemoteId.
            if(string.IsNullOrWhiteSpace(workspace)||!Platforms.Contains(platform)||string.IsNullOrWhiteSpace(owner)||rows==null||rows.Any(row=>row==null||row.WorkspaceId!=workspace||row.Platform!=platform||row.AccountId!=owner||string.IsNullOrWhiteSpace(row.RemoteId)))return false;
            var file=PathFor(workspace,platform);
            // A zero or changed generation means the sign-in differs from the one the rows were
            // read under.
            if(generation==0L||Generation(workspace,platform)!=generation)return false;
            // Only this owner's stored rows are loaded, so rows of other owners are not written
            // into the new snapshot; duplicate stored RemoteIds make ToDictionary throw.
            var byId=LoadRows(workspace,platform).Where(x=>x.AccountId==owner).ToDictionary(x=>x.RemoteId);
            foreach(var row in rows){
                WorkspaceScheduleItem previous;
                // A stored hidden row is kept and the incoming one skipped, so a rescan does not
                // bring a retired post back.
                if(byId.TryGetValue(row.RemoteId,out previous)&&previous.HiddenFromCalendar)continue;
                // TryGetValue above also sets previous for visible rows, so their stored file name
                // fills an empty incoming one.
                if(previous!=null&&String.IsNullOrEmpty(row.StudioOriginalFileName))row.StudioOriginalFileName=previous.StudioOriginalFileName;
                // A Published row seen on the same studio date as a stored Published row inherits
                // a missing time or clock from it.
                if(row.Status=="Published"&&byId.TryGetValue(row.RemoteId,out previous)&&previous.Status=="Published"&&previous.ObservedDateText==row.ObservedDateText&&Day(row.Provenance,row.ObservedDateText).HasValue){
                    if(!row.ScheduledUtc.HasValue)row.ScheduledUtc=previous.ScheduledUtc;if(String.IsNullOrWhiteSpace(row.StudioClock))row.StudioClock=previous.StudioClock;
                }
                // Incoming rows replace stored ones with the same RemoteId; among duplicates in
                // rows, the last wins.
                byId[row.RemoteId]=row;
            }
            var value=new JavaScriptSerializer{MaxJsonLength=16777216}.Serialize(new Snapshot{Generation=generation,Items=byId.Values.ToList()});
            var bytes=ProtectedData.Protect(Encoding.UTF8.GetBytes(value),Encoding.UTF8.GetBytes(workspace+"|"+platform),DataProtectionScope.CurrentUser);
            var temp=file+"."+Guid.NewGuid()+".tmp";
            // The generation is checked again after the temporary write, so a sign-in change
            // meanwhile discards the file and returns false.
            try{File.WriteAllBytes(temp,bytes);if(Generation(workspace,platform)!=generation)return false;if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);return true;}
            finally{if(File.Exists(temp))File.Delete(temp);}
        }
        /// <summary>
        /// Hides one visible TikTok row and saves it back, doing nothing on a generation change or
        /// no match; SingleOrDefault throws if two rows match the owner (case-insensitive) and
        /// RemoteId.
        /// </summary>
        internal static void RetireConfirmedTikTokDeletion(string workspace,long generation,string owner,string remoteId){
            if(generation==0L||Generation(workspace,"TikTok")!=generation)return;
            var row=Read(workspace,"TikTok").SingleOrDefault(x=>String.Equals(x.AccountId,owner,StringComparison.OrdinalIgnoreCase)&&x.RemoteId==remoteId);
            if(row==null)return;
            row.HiddenFromCalendar=true;
            Save(workspace,"TikTok",generation,row.AccountId,new List<WorkspaceScheduleItem>{row});
        }
        /// <summary>
        /// Generation saved with the items is compared to the session file's on every load.
        /// </summary>
        private sealed class Snapshot{public long Generation{get;set;}public List<WorkspaceScheduleItem> Items{get;set;}}
    }
}
