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
internal static Dictionary<string,string> Details(string screen,string action,string platform,string reason){string commit=typeof(IssueReports).Module.ModuleVersionId.ToString("N");var d=new Dictionary<string,string>{{"screen",screen},{"action",action},{"build","0.1.14 ("+2026110901+") "+commit}};if(new[]{"Instagram","Facebook","TikTok","YouTube"}.Contains(platform))d["platform"]=platform;var http=Regex.Match(reason??"",@"\bHTTP(?:/[0-9]+(?:\.[0-9]+)?)?\s+([1-5][0-9]{2})\b",RegexOptions.IgnoreCase);var code=Regex.Match(reason??"",@"\bcode\s+(-?\d{1,8}(?:/\d{1,10})?)\b",RegexOptions.IgnoreCase);if(http.Success||code.Success)d["result"]=String.Join(" · ",new[]{http.Success?"HTTP "+http.Groups[1].Value:null,code.Success?"Code "+code.Groups[1].Value:null}.Where(v=>v!=null));return d;}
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
}}
