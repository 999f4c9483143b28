/*
 * Adds comment and reply access to an existing, verified read connection for a workspace. It runs
 * a second browser sign-in through the connection service, checks the returned Meta grant against
 * the stored Page and Instagram identity, and only then saves a replacement vault. The refresh
 * holds the workspace's connection gate for the whole exchange. It also captures the workspace
 * generation before any network work and passes it to SaveCurrent. When the old connection had
 * publishing enabled, ValidatePublishingScopes requires the new token to carry the publishing
 * scopes too. Every check that fails throws before SaveCurrent is reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia
{
    public sealed partial class MetaConnectionClient
    {
        /// <summary>
        /// Returns the Pages discovered with the new token. The caller's token cancels the whole
        /// flow, while a separate timer bounded by the service's expiry turns a stalled sign-in
        /// into an InvalidOperationException.
        /// </summary>
        public async Task<MetaReadCollection<MetaPageGrant>> RefreshCommentAccessAsync(string workspace, CancellationToken cancellation)
        {
            Key(workspace);
            await ConnectionGate(workspace).WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                // The generation is read before any await, so SaveCurrent receives the value from
                // the start of the refresh. The previous vault supplies the Page and Instagram
                // identity that the new grant must match.
                int generation = Generation(workspace); var previous = await RequireFreshAsync(workspace, cancellation, false).ConfigureAwait(false);
                if (previous.Identity == null || string.IsNullOrEmpty(previous.SelectedPageToken)) throw new InvalidOperationException("Select and verify a read-only Page before enabling comments.");
                // 48 random bytes encode to 64 Base64 characters with no padding, since 48 is a
                // multiple of 3. Swapping + and / for - and _ makes the verifier URL-safe. Only
                // its challenge goes to the start call; the verifier itself accompanies every
                // status poll.
                var verifier = new byte[48];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(verifier);
                var verifierText = Convert.ToBase64String(verifier).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                var start = await Request("POST", "/v1/meta/start", null, Json().Serialize(new { challenge = AccountConnectionService.PkceChallenge(verifierText), purpose = "community" }), cancellation).ConfigureAwait(false);
                var handoff = Text(start,"handoffId"); var authorization = Text(start,"authorizationUrl");
                // The handoff is appended to a request path, so it must be exactly 43 characters
                // from the URL-safe alphabet; a missing handoff becomes an empty string and fails.
                if (!Regex.IsMatch(handoff ?? "","^[A-Za-z0-9_-]{43}$")) throw new InvalidOperationException("The connection service returned an invalid handoff.");
                // These seconds bound the entire polling loop through CancelAfter below.
                int seconds = Seconds(start,"expiresInSeconds",600);
                if (Text(start,"purpose") != "community") throw new InvalidOperationException("Comment access setup is required on the connection service; the existing read connection was preserved.");
                CheckAuthorization(authorization,false); if (!launch(authorization)) throw new InvalidOperationException("The sign-in browser could not open.");
                // The linked source fires when the caller cancels or when the expiry elapses, and
                // each pass checks it before polling.
                using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){timeout.CancelAfter(TimeSpan.FromSeconds(seconds));try{while(true){timeout.Token.ThrowIfCancellationRequested();
                var status=await Request("GET","/v1/meta/handoffs/"+handoff,verifierText,null,timeout.Token).ConfigureAwait(false);var handoffStatus=Text(status,"status");
                // Only "ready" ends the loop successfully, and the purpose is checked again on the
                // status reply.
                if(handoffStatus=="ready"){Dictionary<string,object> grant=status.TryGetValue("grant",out object value)?value as Dictionary<string,object>:null;
                if(Text(status,"purpose")!="community")throw new InvalidOperationException("Comment authorization purpose did not match; the read connection was preserved.");
                if(grant==null)throw new InvalidOperationException("Meta authorization was not returned.");
                var token=MetaReadService.ValidateToken(Text(grant,"accessToken"));var lifetime=ReadLifetime(grant,DateTime.UtcNow);var expiry=lifetime.ExpiresUtc;
                var discovery=await new MetaReadService(transport,version,20).DiscoverPagesAsync(new MetaUserGrant(token),timeout.Token).ConfigureAwait(false);
                var granted=await CommentPermissions(new MetaConnectionVault{UserToken=token},timeout.Token).ConfigureAwait(false);
                // All three comment scopes must be granted; if any is missing, nothing is saved.
                if(!new[]{"instagram_manage_comments","pages_read_user_content","pages_manage_engagement"}.All(granted.Contains))throw new InvalidOperationException("Meta did not grant comment and reply access. Existing connection was preserved.");
                // The new vault keeps PublishingAuthorized, so a token without the Page and
                // Instagram publishing scopes is rejected here rather than stored.
                if(previous.PublishingAuthorized)await ValidatePublishingScopes(token,timeout.Token,true,false).ConfigureAwait(false);
                // The discovered Page with the old PageId is preferred. Otherwise it is fetched
                // through a temporary vault that pairs the new token with the old identity.
                var page=discovery.Items.FirstOrDefault(p=>p.PageId==previous.Identity.PageId);
                if(page==null)page=await ReadPreviouslySelectedPublishingPage(new MetaConnectionVault{Workspace=workspace,UserToken=token,ExpiresUtc=expiry,LifetimeKind=lifetime.LifetimeKind,TokenExpiresAt=lifetime.TokenExpiresAt,DataAccessExpiresAt=lifetime.DataAccessExpiresAt,Identity=previous.Identity},timeout.Token).ConfigureAwait(false);
                var identity=await new MetaReadService(transport,version,20).VerifySelectedPageAsync(page,timeout.Token).ConfigureAwait(false);
                // The Page id and the Instagram id must both be unchanged.
                if(identity.PageId!=previous.Identity.PageId||identity.InstagramId!=previous.Identity.InstagramId)throw new InvalidOperationException("The selected Page or linked Instagram changed; the read connection was preserved.");
                SaveCurrent(workspace,new MetaConnectionVault{Workspace=workspace,UserToken=token,ExpiresUtc=expiry,LifetimeKind=lifetime.LifetimeKind,TokenExpiresAt=lifetime.TokenExpiresAt,DataAccessExpiresAt=lifetime.DataAccessExpiresAt,SelectedPageToken=page.Token,Identity=identity,PublishingAuthorized=previous.PublishingAuthorized},generation,timeout.Token);
                return discovery;}
                // "pending" and "exchanging" keep polling, and any other status stops the flow.
                if(handoffStatus!="pending"&&handoffStatus!="exchanging")throw new InvalidOperationException("Meta sign-in was declined, expired or failed. Start a new connection.");
                // A cancellation from the delay or a request lands here. If the caller cancelled,
                // their cancellation is rethrown; otherwise the timer fired and a timeout is
                // reported.
                await Task.Delay(pollInterval,timeout.Token).ConfigureAwait(false);}}catch(OperationCanceledException){cancellation.ThrowIfCancellationRequested();throw new InvalidOperationException("Meta sign-in timed out. Start a new connection.");}}
            }
            finally { ConnectionGate(workspace).Release(); }
        }
        private async Task ValidatePublishingScopes(string token,CancellationToken cancel,bool requireInstagram,bool readOnly)
        {
            // Cancellation passes through unchanged, and every other transport failure maps to one
            // message.
            AccountHttpReply reply; try { reply=await transport.SendAsync("GET",new Uri("https://graph.facebook.com/"+version+"/me/permissions?limit=100"),new Dictionary<string,string>{{"Authorization","Bearer "+token}},null,cancel).ConfigureAwait(false); } catch(OperationCanceledException){throw;} catch{throw new InvalidOperationException("Publishing permissions could not be verified; the read connection was preserved.");}
            // A body over 65536 characters is rejected before parsing.
            if(reply==null||reply.StatusCode!=200||reply.Body==null||reply.Body.Length>65536)throw new InvalidOperationException("Publishing permissions could not be verified; the read connection was preserved.");
            Dictionary<string,object> body; try{body=Json().DeserializeObject(reply.Body) as Dictionary<string,object>;}catch{throw new InvalidOperationException("Publishing permissions could not be verified; the read connection was preserved.");}
            // A string is also IEnumerable, so it is excluded explicitly and "data" must be a real
            // sequence.
            if(body==null||body.ContainsKey("error")||!body.TryGetValue("data",out object valueOrigin)||!(valueOrigin is IEnumerable)||valueOrigin is string)throw new InvalidOperationException("Publishing permissions could not be verified; the read connection was preserved.");
            // Only entries whose status is "granted" count. A missing permission name becomes an
            // empty string, which matches no required scope.
            var granted=new HashSet<string>();foreach(var item in ((IEnumerable)valueOrigin).Cast<object>().OfType<Dictionary<string,object>>())if(Text(item,"status")=="granted")granted.Add(Text(item,"permission")??"");
// readOnly wins over requireInstagram. For example, the refresh above passes true and false, which
// requires five scopes.
var required=readOnly?new[]{"pages_show_list","pages_read_engagement","instagram_basic"}:(requireInstagram?new[]{"pages_show_list","pages_read_engagement","instagram_basic","pages_manage_posts","instagram_content_publish"}:new[]{"pages_show_list","pages_read_engagement","pages_manage_posts"});
            if(required.Any(scope=>!granted.Contains(scope)))throw new InvalidOperationException("Required publishing permissions are missing. Complete publishing setup and consent; the read connection was preserved.");
        }
    }
}
