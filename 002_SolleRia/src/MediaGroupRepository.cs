/*
 * Persists confirmed links between published posts and media groups, with one encrypted file per
 * workspace. A post is identified by an item key built from platform, account and either its
 * remote id or its observation key. Bind validates the group id and its members, overwrites any
 * existing link that has the same key, and saves. Vault files are named by a SHA-256 of the
 * workspace id and protected with DPAPI for the current user using workspace-specific entropy. A
 * file that fails to decrypt, parse or validate raises an error instead of being treated as empty,
 * so a later save cannot silently drop its links. The static facade wraps one shared instance and
 * adds a TikTok fallback for lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public sealed class NativeMediaGroupRepository
    {
        /// <summary>
        /// The gate serialises load-modify-save only within this instance. A second instance
        /// pointing at the same directory is not coordinated with it.
        /// </summary>
        readonly string root;readonly object gate=new object();
        public NativeMediaGroupRepository(string directory){root=Path.GetFullPath(directory);}
        /// <summary>
        /// Rejects null, whitespace-only, over-length values and any value containing a control
        /// character, all with the same ArgumentException.
        /// </summary>
        static void Text(string value,int max){if(string.IsNullOrWhiteSpace(value)||value.Length>max||value.Any(char.IsControl))throw new ArgumentException("A valid explicit media association is required.");}
        static string Workspace(string value){Text(value,128);return value;}
        static string Hash(string value){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-","");}
        /// <summary>
        /// The key is a JSON array, so separators inside ids cannot make two keys collide. Example:
        /// ("TikTok","a1","987",null) gives ["TikTok","a1","remote","987"]. A non-blank remote id
        /// wins over the observation key, and platform names are matched case-sensitively.
        /// </summary>
        public static string ItemKey(string platform,string account,string remote,string observation)
        {
            if(!new[]{"YouTube","Instagram","Facebook","TikTok"}.Contains(platform))throw new ArgumentException("Unsupported media platform.");
            Text(account,128);
            if(!string.IsNullOrWhiteSpace(remote)){Text(remote,200);return new JavaScriptSerializer().Serialize(new[]{platform,account,"remote",remote});}
            Text(observation,300);return new JavaScriptSerializer().Serialize(new[]{platform,account,"observation",observation});
        }
        /// <summary>
        /// The hex hash keeps the raw workspace id out of the file path, and the same id always
        /// maps to the same file.
        /// </summary>
        string PathFor(string workspace){return Path.Combine(root,Hash(Workspace(workspace))+".vault");}
        /// <summary>
        /// Mixing the workspace id into the entropy means a vault only decrypts under the workspace
        /// it was written for.
        /// </summary>
        static byte[] Entropy(string workspace){return Encoding.UTF8.GetBytes("M&M|ConfirmedMediaGroups|"+Workspace(workspace));}
        /// <summary>
        /// A missing file gives an empty vault. Every stored link's key is recomputed from its
        /// member, so one inconsistent link, a null entry, a foreign workspace id or more than
        /// 10000 links makes the whole vault unreadable. Callers hold the gate, because this method
        /// does not lock.
        /// </summary>
        MediaGroupVault Load(string workspace){var file=PathFor(workspace);if(!File.Exists(file))return new MediaGroupVault{WorkspaceId=workspace,Links=new List<ConfirmedMediaGroupLink>()};try{var raw=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),Entropy(workspace),DataProtectionScope.CurrentUser));var v=new JavaScriptSerializer{MaxJsonLength=16*1024*1024}.Deserialize<MediaGroupVault>(raw);if(v==null||v.WorkspaceId!=workspace||v.Links==null||v.Links.Count>10000||v.Links.Any(l=>l==null||l.Member==null||l.ItemKey!=ItemKey(l.Member.Platform,l.Member.AccountId,l.Member.RemoteId,l.Member.ObservationKey)))throw new Exception();return v;}catch{throw new InvalidOperationException("Confirmed media groups cannot be read; existing associations were preserved.");}}
        public NativeMediaGroupLookup Snapshot(string workspace)
        {
            Workspace(workspace);
            lock(gate) return new NativeMediaGroupLookup(workspace,Load(workspace).Links);
        }
        /// <summary>
        /// The group is keyed by the source hash. With no observation key, a blank remote id makes
        /// ItemKey throw. Lookup and Bind take the same gate again, which is allowed because C#
        /// locks are reentrant. Relinking to the same group is a no-op, and a different existing
        /// group is refused.
        /// </summary>
        public void LinkOriginal(string workspace,string platform,string account,string remote,string sourceHash)
        {
            var member=new MediaGroupMember{Platform=platform,AccountId=account,RemoteId=remote,SourceHash=sourceHash};
            var group="source-sha256:"+sourceHash;
            lock(gate)
            {
                var existing=Lookup(workspace,platform,account,remote,null);
                if(existing==group)return;
                if(existing!=null)throw new InvalidOperationException("This post already has a different confirmed link. Open its calendar details to review the original.");
                Bind(workspace,group,new[]{member},"Creator selected the original file for this published post in the schedule picker.");
            }
        }
        /// <summary>
        /// Returns the group id of the first link whose key matches, or null when the post has no
        /// confirmed link.
        /// </summary>
        public string Lookup(string workspace,string platform,string account,string remote,string observation){Workspace(workspace);var key=ItemKey(platform,account,remote,observation);lock(gate){var link=Load(workspace).Links.FirstOrDefault(l=>l.ItemKey==key);return link==null?null:link.GroupId;}}
        public void Bind(string workspace,string groupId,IEnumerable<MediaGroupMember> members,string evidence)
        {
            Workspace(workspace);Text(groupId,200);Text(evidence,1500);
            // Only two group shapes are accepted: an explicit "confirmed:" prefix, or
            // "source-sha256:" followed by exactly 64 lowercase hex digits.
            if(!groupId.StartsWith("confirmed:",StringComparison.Ordinal)&&!Regex.IsMatch(groupId,"^source-sha256:[a-f0-9]{64}$"))throw new ArgumentException("Use an explicit confirmed group or exact source SHA256 group.");
            // A null member list counts as empty, and calls with 0 members or more than 100
            // members are rejected.
            var selected=(members??new MediaGroupMember[0]).ToList();if(selected.Count<1||selected.Count>100)throw new ArgumentException("Choose explicit media records to associate.");
            var links=new List<ConfirmedMediaGroupLink>();
            foreach(var m in selected){if(m==null)throw new ArgumentException("Missing media member.");var key=ItemKey(m.Platform,m.AccountId,m.RemoteId,m.ObservationKey);
                if(!string.IsNullOrEmpty(m.SourceHash)&&!Regex.IsMatch(m.SourceHash,"^[a-f0-9]{64}$"))throw new ArgumentException("Invalid source SHA256.");
                // Substring(14) strips the 14-character "source-sha256:" prefix. Members of a
                // source group must therefore carry exactly that hash, and a missing hash fails as
                // well.
                if(groupId.StartsWith("source-sha256:") && m.SourceHash!=groupId.Substring(14))throw new ArgumentException("Every source group member must carry the same confirmed source SHA256.");
                links.Add(new ConfirmedMediaGroupLink{ItemKey=key,GroupId=groupId,Evidence=evidence,LinkedUtc=DateTime.UtcNow,Member=m});}
            // Duplicate members within one call are rejected before anything is loaded or written.
            if(links.Select(l=>l.ItemKey).Distinct().Count()!=links.Count)throw new ArgumentException("Repeated association member.");
            // Existing links with the same key are removed first, so binding moves a post out of
            // any earlier group. The 10000 limit is checked after merging, and if it is exceeded
            // nothing is saved.
            lock(gate){var vault=Load(workspace);foreach(var link in links){vault.Links.RemoveAll(old=>old.ItemKey==link.ItemKey);vault.Links.Add(link);}if(vault.Links.Count>10000)throw new InvalidOperationException("Confirmed media group limit reached.");Save(workspace,vault);}
        }
        void Save(string workspace,MediaGroupVault vault)
        {
            // A unique temporary name combined with CreateNew keeps concurrent writers from
            // sharing the same temporary file.
            Directory.CreateDirectory(root);var file=PathFor(workspace);var tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
            var payload=ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer{MaxJsonLength=16*1024*1024}.Serialize(vault)),Entropy(workspace),DataProtectionScope.CurrentUser);
            // File.Replace keeps the previous vault as ".bak", and the final delete removes the
            // temporary file if any write or replace step failed.
            try{using(var s=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(payload,0,payload.Length);s.Flush(true);}if(File.Exists(file))File.Replace(tmp,file,file+".bak",true);else File.Move(tmp,file);}finally{if(File.Exists(tmp))File.Delete(tmp);}
        }
        /// <summary>
        /// The vault is saved even when no link matched the key. An unreadable vault throws from
        /// Load, so it is never overwritten.
        /// </summary>
        public void Forget(string workspace,string platform,string account,string remote,string observation){lock(gate){var key=ItemKey(platform,account,remote,observation);var vault=Load(workspace);vault.Links.RemoveAll(link=>link.ItemKey==key);Save(workspace,vault);}}
    }

    public static class NativeMediaGroups
    {
        /// <summary>
        /// One shared instance means every static call goes through the same lock.
        /// </summary>
        static readonly NativeMediaGroupRepository store=new NativeMediaGroupRepository(Path.Combine(SolleRia.Store.DataDirectory,"confirmed-media-groups"));
        public static NativeMediaGroupLookup Snapshot(string workspace){return store.Snapshot(workspace);}
        public static void LinkOriginal(string workspace,string platform,string account,string remote,string sourceHash){store.LinkOriginal(workspace,platform,account,remote,sourceHash);}
        public static string Lookup(string workspace,string platform,string account,string remote,string observation)
        {
            var linked=store.Lookup(workspace,platform,account,remote,observation);
            // The replacement fallback applies only to TikTok, and only when no confirmed link
            // exists. Explicit links always take precedence.
            if(linked!=null||platform!="TikTok")return linked;
            var replacements=NativeScheduleReplacementCoordinator.ReadSaved(Path.Combine(SolleRia.Store.DataDirectory,"native-replacements"),workspace);
            return NativeScheduleReconciliation.CompletedReplacementSource(workspace,platform,account,remote,replacements,DateTime.UtcNow);
        }
        public static void Bind(string workspace,string groupId,IEnumerable<MediaGroupMember> members,string evidence){store.Bind(workspace,groupId,members,evidence);}
        public static void Forget(string workspace,string platform,string account,string remote,string observation){store.Forget(workspace,platform,account,remote,observation);}
    }
}
