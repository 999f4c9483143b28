/*
 * Probes what the Graph API grants a stored Meta connection and lists a Page's native videos. Each
 * reply is reduced to a small summary of status codes, counts and flags rather than its raw body.
 * Both probe methods read the workspace vault through Require, send one GET per path or field list
 * through transport, and record each outcome under its own report key, so a reply that carries an
 * error or fails to parse does not stop the remaining requests. ReadUnderConnectionAsync wraps a
 * read and rejects its result if the connection generation or linked account changed while it ran.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

namespace SolleRia
{
    public sealed partial class MetaConnectionClient
    {
        /// <summary>
        /// Sends five fixed requests with the user token. Each row of paths holds the report key,
        /// the Graph path and a field list. An empty field list sends no query string.
        /// </summary>
        public async Task<Dictionary<string,object>> MeasureAsync(string workspace,string authorizedPageId,CancellationToken cancel)
        {
            // Requires 1 to 40 digits, so a null or empty ID is rejected before any request is
            // sent.
            if(!Regex.IsMatch(authorizedPageId??"","^[0-9]{1,40}$"))throw new ArgumentException("Supply the specifically authorized Page ID.");
            MetaConnectionVault v=Require(workspace);
            var report=new Dictionary<string,object>();
            string[][] paths={new[]{"permissions","me/permissions",""},new[]{"minimalPages","me/accounts","id,name,tasks"},new[]{"fullPages","me/accounts","id,name,tasks,access_token,instagram_business_account"},new[]{"selectedAsset",authorizedPageId,"id,name,instagram_business_account"},new[]{"selectedPageGrant",authorizedPageId,"id,name,access_token,instagram_business_account"}};
            foreach(string[] path in paths){
                // For example, the minimalPages row becomes
                // version/me/accounts?fields=id%2Cname%2Ctasks&limit=50. The limit is appended
                // only when fields are present.
                AccountHttpReply read=await transport.SendAsync("GET",new Uri("https://graph.facebook.com/"+version+"/"+path[1]+(path[2]==""?"":"?fields="+Uri.EscapeDataString(path[2])+"&limit=50")),new Dictionary<string,string>{{"Authorization","Bearer "+v.UserToken}},null,cancel).ConfigureAwait(false);
                // The item is stored in the report before parsing, so httpStatus survives even
                // when the body is unreadable.
                Dictionary<string,object> item=new Dictionary<string,object>{{"httpStatus",read.StatusCode}};report[path[0]]=item;
                try{
                    var body=Json().DeserializeObject(read.Body??"") as Dictionary<string,object>;
                    if(body==null){item["unreadable"]=true;continue;}
                    object ignoredError;
                    if(body.TryGetValue("error",out ignoredError)){
                        var e=ignoredError as Dictionary<string,object>;
                        // Each error field present is copied as invariant-culture text cut to at
                        // most 100 characters. A 150-character type keeps its first 100.
                        foreach(string key in new[]{"code","error_subcode","type"}){object value;if(e!=null&&e.TryGetValue(key,out value)&&value!=null)item[key]=Convert.ToString(value,CultureInfo.InvariantCulture).Substring(0,Math.Min(100,Convert.ToString(value,CultureInfo.InvariantCulture).Length));}
                        continue;
                    }
                    object data;
                    // A string is itself IEnumerable, so it is excluded explicitly. Only a JSON
                    // array counts as row data.
                    if(body.TryGetValue("data",out data)&&data is IEnumerable&&!(data is string)){
                        var rows=((IEnumerable)data).Cast<object>().OfType<Dictionary<string,object>>().ToList();item["count"]=rows.Count;
                        if(path[0]=="permissions")item["permissions"]=rows.Select(row=>new{permission=Text(row,"permission"),status=Text(row,"status")}).ToArray();
                        else{item["authorizedTargetPresent"]=rows.Any(row=>Text(row,"id")==authorizedPageId);item["rowsWithPageToken"]=rows.Count(row=>!string.IsNullOrEmpty(Text(row,"access_token")));item["rowsWithInstagram"]=rows.Count(row=>row.ContainsKey("instagram_business_account"));}
                        // True only when paging is an object containing next. The counts above
                        // cover just the first page.
                        object paging;item["hasMorePages"]=body.TryGetValue("paging",out paging)&&paging is Dictionary<string,object>&&((Dictionary<string,object>)paging).ContainsKey("next");
                    }else if(path[0]=="selectedAsset"||path[0]=="selectedPageGrant"){
                        // These paths return the Page node itself rather than a data array, so
                        // fields are read directly from the body.
                        item["hasPageToken"]=!string.IsNullOrEmpty(Text(body,"access_token"));item["authorizedTargetMatches"]=Text(body,"id")==authorizedPageId;item["hasLinkedInstagram"]=body.ContainsKey("instagram_business_account");
                    }
                }catch{item["unreadable"]=true;}
            }
            return report;
        }

        /// <summary>
        /// Uses the selected Page token, not the user token. It only proceeds when the vault's
        /// verified identity names this exact Page and a page token is stored.
        /// </summary>
        public async Task<Dictionary<string,object>> DiscoverNativeVideoListingsAsync(string workspace,string authorizedPageId,CancellationToken cancel)
        {
            MetaConnectionVault v=Require(workspace);
            if(v.Identity==null||v.Identity.PageId!=authorizedPageId||string.IsNullOrEmpty(v.SelectedPageToken))throw new InvalidOperationException("Verify and select the specifically authorized Page first.");
            var report=new Dictionary<string,object>();
            // Each field set is requested separately, so a field the API rejects fails only its
            // own entry. The report is keyed by the field string.
            string[] fields={"id,title,created_time","id,title,scheduled_publish_time","id,title,published","id,title,status"};
            foreach(string field in fields){
                Uri request=new Uri("https://graph.facebook.com/"+version+"/"+authorizedPageId+"/videos?fields="+Uri.EscapeDataString(field)+"&limit=100");
                AccountHttpReply read=await transport.SendAsync("GET",request,new Dictionary<string,string>{{"Authorization","Bearer "+v.SelectedPageToken}},null,cancel).ConfigureAwait(false);
                Dictionary<string,object> item=new Dictionary<string,object>{{"httpStatus",read.StatusCode}};report[field]=item;
                try{
                    var body=Json().DeserializeObject(read.Body??"") as Dictionary<string,object>;
                    if(body==null){item["unreadable"]=true;continue;}
                    object erroror;
                    if(body.TryGetValue("error",out erroror)){
                        var e=erroror as Dictionary<string,object>;
                        foreach(string key in new[]{"code","error_subcode"}){object value;if(e!=null&&e.TryGetValue(key,out value))item[key]=Convert.ToString(value,CultureInfo.InvariantCulture);}
                        continue;
                    }
                    object data;
                    if(body.TryGetValue("data",out data)&&data is IEnumerable&&!(data is string)){
                        // Take(100) matches the requested limit.
                        var rows=((IEnumerable)data).Cast<object>().OfType<Dictionary<string,object>>().Take(100).ToList();
                        item["count"]=rows.Count;var safe=new List<Dictionary<string,object>>();
                        foreach(var row in rows){
                            Dictionary<string,object> r=new Dictionary<string,object>();
                            foreach(string key in new[]{"id","title","created_time","scheduled_publish_time","published","is_published"}){
                                // Only listed keys with string, bool, int or long values are kept.
                                // Nested objects and other number types are dropped.
                                object value;if(row.TryGetValue(key,out value)&&(value is string||value is bool||value is int||value is long))r[key]=value;
                            }
                            // Status may arrive as an object holding video_status or as a plain
                            // string. Both end up under video_status.
                            object status;if(row.TryGetValue("status",out status)){var s=status as Dictionary<string,object>;if(s!=null){object vs;if(s.TryGetValue("video_status",out vs)&&vs is string)r["video_status"]=vs;}else if(status is string)r["video_status"]=status;}
                            safe.Add(r);
                        }
                        item["rows"]=safe;
                        object paging;item["hasMorePages"]=body.TryGetValue("paging",out paging)&&paging is Dictionary<string,object>&&((Dictionary<string,object>)paging).ContainsKey("next");
                    }
                }catch{item["unreadable"]=true;}
            }
            return report;
        }

        /// <summary>
        /// The gate is held only while the generation and a fresh vault are captured. It is
        /// released before read runs, so other gate users are not blocked for the read's duration.
        /// </summary>
        private async Task<T> ReadUnderConnectionAsync<T>(string workspace,CancellationToken cancel,Func<MetaConnectionVault,Task<T>> read)
        {
            await ConnectionGate(workspace).WaitAsync(cancel).ConfigureAwait(false);
            int generation;MetaConnectionVault v;
            try{
                generation=Generation(workspace);
                v=await RequireFreshAsync(workspace,cancel,false).ConfigureAwait(false);
            }finally{ConnectionGate(workspace).Release();}
            // Runs outside both the gate and the persistence lock, so the connection may change
            // meanwhile; the check below catches that.
            T result=await read(v).ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
            // Under the persistence lock, the result is returned only if the generation is
            // unchanged and the reloaded vault still names the same Page and Instagram IDs. A
            // reconnect that bumps the generation throws even if the IDs match.
            lock(Coordination(workspace).Persistence){
                if(generation!=Generation(workspace))throw new InvalidOperationException("The Meta connection changed during this read.");
                MetaConnectionVault now=Load(workspace);
                // A missing identity compares as null on both sides, so two vaults without
                // identities count as unchanged.
                if(now==null||(now.Identity==null?null:now.Identity.PageId)!=(v.Identity==null?null:v.Identity.PageId)||(now.Identity==null?null:now.Identity.InstagramId)!=(v.Identity==null?null:v.Identity.InstagramId))throw new InvalidOperationException("The Meta account changed during this read.");
            }
            return result;
        }
    }
}
