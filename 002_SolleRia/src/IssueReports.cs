using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace SolleRia{internal static class IssueReports{internal static readonly string CrashPath=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MidnightIssueReporting","last-crash.txt");static readonly HttpClient Client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(12),MaxResponseContentBufferSize=4096};internal static void RememberCrash(Exception ex){try{System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CrashPath));System.IO.File.WriteAllText(CrashPath,DateTime.UtcNow.ToString("o")+" "+(ex==null?"Application failure":"HRESULT "+ex.HResult.ToString("X8")));}catch{}}
/// <summary>
/// A file not matching the written shape of timestamp plus HRESULT yields null, as does any read
/// failure.
/// </summary>
internal static string Crash(){try{string c=System.IO.File.ReadAllText(CrashPath);return Regex.IsMatch(c,@"\A[0-9T:Z.\-]{20,36} (HRESULT [0-9A-F]{8}|Application failure)\z")?c:null;}catch{return null;}}
/// <summary>
/// Only known platform names and extracted status and code numbers leave the machine, never the
/// reason text. For example, "HTTP/1.1 503 ... code -2/17" becomes "HTTP 503 · Code -2/17".
/// </summary>
internal static Dictionary<string,string> Details(string screen,string action,string platform,string reason){string commit=typeof(IssueReports).Module.ModuleVersionId.ToString("N");var d=new Dictionary<string,string>{{"screen",screen},{"action",action},{"build",AppVersion()+" "+commit}};if(new[]{"Instagram","Facebook","TikTok","YouTube"}.Contains(platform))d["platform"]=platform;var http=Regex.Match(reason??"",@"\bHTTP(?:/[0-9]+(?:\.[0-9]+)?)?\s+([1-5][0-9]{2})\b",RegexOptions.IgnoreCase);var code=Regex.Match(reason??"",@"\bcode\s+(-?\d{1,8}(?:/\d{1,10})?)\b",RegexOptions.IgnoreCase);if(http.Success||code.Success)d["result"]=String.Join(" · ",new[]{http.Success?"HTTP "+http.Groups[1].Value:null,code.Success?"Code "+code.Groups[1].Value:null}.Where(v=>v!=null));return d;}
/// <summary>
/// The address must be absolute, with path exactly "/v1/reports" and no user info, query or
/// fragment. It must use https, or plain http only on a loopback host. The environment variable
/// wins, and the file beside the executable is read only when the variable is blank.
/// </summary>
internal static Uri Receiver(){string env=Environment.GetEnvironmentVariable("MM_ISSUE_RECEIVER");if(String.IsNullOrWhiteSpace(env)){string f=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"issue-receiver.url");if(System.IO.File.Exists(f))env=System.IO.File.ReadAllText(f).Trim();}Uri u;if(!Uri.TryCreate(env,UriKind.Absolute,out u)||u.AbsolutePath!="/v1/reports"||u.UserInfo!=""||u.Query!=""||u.Fragment!=""||(u.Scheme!="https"&&!(u.Scheme=="http"&&u.IsLoopback)))throw new InvalidOperationException("This installation has no configured issue receiver.");return u;}
/// <summary>
/// Send posts the report and returns the ticket only when the reply parses to an object whose
/// "ticket" is a string like "MM-42": "MM-" then up to 19 digits with no leading zero. A
/// non-success status, a non-string ticket or a malformed one throws IOException.
/// </summary>
internal static async Task<string> Send(Uri address,string json){using(var body=new StringContent(json,Encoding.UTF8,"application/json"))using(var response=await Client.PostAsync(address,body).ConfigureAwait(false)){if(!response.IsSuccessStatusCode)throw new System.IO.IOException("Issue Desk returned HTTP "+(int)response.StatusCode+".");var json2=new System.Web.Script.Serialization.JavaScriptSerializer();var parsed=json2.Deserialize<Dictionary<string,object>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));object ticket;if(parsed==null||!parsed.TryGetValue("ticket",out ticket)||!Regex.IsMatch(ticket as string??"",@"\AMM-[1-9]\d{0,18}\z"))throw new System.IO.IOException("No valid ticket receipt was returned.");return (string)ticket;}}
/// <summary>
/// The running app's version and build number, as the "build" detail starts.
/// </summary>
internal static string AppVersion(){return UpdateTrust.CurrentVersion+" ("+UpdateTrust.CurrentBuild+")";}
/// <summary>
/// A report can be sent only when a valid receiver is configured.
/// </summary>
internal static bool CanSend(){try{Receiver();return true;}catch(InvalidOperationException){return false;}}
/// <summary>
/// The JSON body: the trimmed message, the details, and the previous crash line only when the
/// user chose to include it.
/// </summary>
internal static string Payload(Dictionary<string,string> details,string message,string crash,bool includesCrash){var payload=new Dictionary<string,object>{{"message",(message??"").Trim()},{"diagnostics",details??new Dictionary<string,string>()}};if(includesCrash&&crash!=null)payload["crash"]=crash;return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(payload);}
/// <summary>
/// One send attempt. Cancellation identifies the attempt; AbortCurrent stops waiting for it, so
/// its later callbacks are ignored by the dialog. The outcome is reported through exactly one of
/// the callbacks passed to Run.
/// </summary>
internal sealed class Request{
internal readonly System.Threading.CancellationTokenSource Cancellation;
readonly Func<Func<Task>,Task<bool>> complete;
internal Request(System.Threading.CancellationTokenSource cancellation,Func<Func<Task>,Task<bool>> complete){Cancellation=cancellation;this.complete=complete;}
internal void AbortCurrent(){try{Cancellation.Cancel();}catch(ObjectDisposedException){}}
/// <summary>
/// A ticket goes to sent as "Received · ticket"; no ticket is a warning. A timeout, an unreachable
/// receiver or a refused report (IOException) prompts a retry; any other failure is thrown.
/// </summary>
internal async Task Run(Func<Task<string>> send,Action<string> sent,Action<string> warn,Action<string> prompt,Action stopping,Func<Exception,bool> timedOut,Func<Exception,bool> busy){
string ticket=null;var stopped=new TaskCompletionSource<bool>();
using(Cancellation.Token.Register(()=>stopped.TrySetResult(true))){
try{await complete(async()=>{var sending=send();if(await Task.WhenAny(sending,stopped.Task).ConfigureAwait(true)==sending)ticket=await sending;});}
catch(Exception ex){
if(Cancellation.IsCancellationRequested){stopping();return;}
if(timedOut(ex)){prompt("The receiver did not answer in time. This report may or may not have arrived; send it again only if needed.");return;}
if(busy(ex)){prompt("The report receiver could not be reached. Nothing was confirmed; try sending again.");return;}
if(ex is System.IO.IOException){prompt("The report was not accepted. "+ex.Message);return;}
throw;}}
if(Cancellation.IsCancellationRequested){stopping();return;}
if(ticket==null){warn("No receipt was returned. This report may or may not have arrived.");return;}
sent("Received · "+ticket);}
}
}}
