/*
 * Upgrades a stored read-only Meta connection so it can also publish. It runs a second browser
 * sign-in protected by a PKCE verifier, then polls the connection service until the handoff
 * resolves. Once it does, it rebinds the same Page and linked Instagram identity under the newly
 * returned token. A per-workspace gate is held for the whole run, and the generation captured at
 * the start is handed to SaveCurrent. Every failure throws before SaveCurrent, so nothing new is
 * saved when the upgrade fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public sealed partial class MetaConnectionClient
    {
        public async Task<MetaReadCollection<MetaPageGrant>> AuthorizeAndSelectPublishingPage(string workspace, CancellationToken cancellation)
        {
            Key(workspace);
            // The gate is awaited before the try block, so the finally block only releases a gate
            // this call actually acquired; a cancelled wait releases nothing.
            await ConnectionGate(workspace).WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                // The generation is read before any awaited work and passed to SaveCurrent, tying
                // the final save to the connection state seen at this point.
                int generation = Generation(workspace);
                MetaConnectionVault previous = await RequireFreshAsync(workspace, cancellation, false).ConfigureAwait(false);
                // Publishing can only be layered on an existing connection that has both a
                // verified identity and a selected Page token.
                if (previous.Identity == null || string.IsNullOrEmpty(previous.SelectedPageToken)) throw new InvalidOperationException("Select and verify a read-only Page before enabling publishing.");

                // 48 random bytes encode to exactly 64 Base64 characters with no padding, since 48
                // is divisible by 3. After the URL-safe replacements that gives a 64-character
                // verifier, inside PKCE's 43 to 128 range.
                byte[] verifier = new byte[48];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(verifier);
                string codeVerifier = Convert.ToBase64String(verifier).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                // Only the challenge derived from the verifier is sent here; the verifier itself
                // goes out later with each poll.
                var start = await Request("POST", "/v1/meta/start", null, Json().Serialize(new Dictionary<string, string>
                {
                    { "challenge", AccountConnectionService.PkceChallenge(codeVerifier) },
                    { "purpose", "publish" }
                }), cancellation).ConfigureAwait(false);
                string handoff = Text(start, "handoffId"), url = Text(start, "authorizationUrl");
                // A null handoff is checked as an empty string and fails. Requiring exactly 43
                // URL-safe characters limits what gets appended to the polling path below.
                if (!Regex.IsMatch(handoff ?? "", "^[A-Za-z0-9_-]{43}$")) throw new InvalidOperationException("The connection service returned an invalid handoff.");
                // This value bounds the entire polling wait through CancelAfter.
                int expires = Seconds(start, "expiresInSeconds", 600);
                // The purpose is checked before the browser opens, so a service without publish
                // support never starts a sign-in.
                if (Text(start, "purpose") != "publish") throw new InvalidOperationException("Publishing setup is required on the connection service; the existing read connection was preserved.");
                CheckAuthorization(url, false);
                if (!launch(url)) throw new InvalidOperationException("The sign-in browser could not open.");

                // The linked source fires on either the caller's cancellation or the handoff
                // expiry, and every awaited call inside uses it.
                using (var waitTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    waitTimeout.CancelAfter(TimeSpan.FromSeconds(expires));
                    try
                    {
                        while (true)
                        {
                            waitTimeout.Token.ThrowIfCancellationRequested();
                            var status = await Request("GET", "/v1/meta/handoffs/" + handoff, codeVerifier, null, waitTimeout.Token).ConfigureAwait(false);
                            string state = Text(status, "status");
                            if (state == "ready")
                            {
                                // A grant that is missing or not a dictionary becomes null and is
                                // rejected after the purpose check.
                                var grant = status.TryGetValue("grant", out object grantValue) ? grantValue as Dictionary<string, object> : null;
                                if (Text(status, "purpose") != "publish") throw new InvalidOperationException("Publishing authorization purpose did not match; the read connection was preserved.");
                                if (grant == null) throw new InvalidOperationException("Meta authorization was not returned.");
                                string token = MetaReadService.ValidateToken(Text(grant, "accessToken"));
                                MetaConnectionVault returnedLifetime = ReadLifetime(grant, DateTime.UtcNow);
                                DateTime expiry = returnedLifetime.ExpiresUtc;
                                var pages = await new MetaReadService(transport, version, 20).DiscoverPagesAsync(new MetaUserGrant(token), waitTimeout.Token).ConfigureAwait(false);
                                await ValidatePublishingScopes(token, waitTimeout.Token, true, false).ConfigureAwait(false);
                                // Discovered pages are searched first; if the previous Page is
                                // absent, a temporary vault carrying the new token and the old
                                // identity, but no page token, is used to read that Page directly.
                                MetaPageGrant selected = pages.Items.FirstOrDefault(p => p.PageId == previous.Identity.PageId);
                                if (selected == null)
                                {
                                    var restored = new MetaConnectionVault {
                                        Workspace = workspace,
                                        UserToken = token,
                                        ExpiresUtc = expiry,
                                        LifetimeKind = returnedLifetime.LifetimeKind,
                                        TokenExpiresAt = returnedLifetime.TokenExpiresAt,
                                        DataAccessExpiresAt = returnedLifetime.DataAccessExpiresAt,
                                        Identity = previous.Identity
                                    };
                                    selected = await ReadPreviouslySelectedPublishingPage(restored, waitTimeout.Token).ConfigureAwait(false);
                                }
                                // The Page must grant content creation before it is verified or
                                // saved.
                                if (!selected.HasContentCreationAccess) throw new InvalidOperationException("The selected Page has not granted content creation tasks; the read connection was preserved.");
                                MetaReadIdentity identity = await new MetaReadService(transport, version, 20).VerifySelectedPageAsync(selected, waitTimeout.Token).ConfigureAwait(false);
                                // Both the Page id and the Instagram id must match the earlier
                                // identity, so the upgrade cannot silently switch accounts.
                                if (identity.PageId != previous.Identity.PageId || identity.InstagramId != previous.Identity.InstagramId) throw new InvalidOperationException("The selected Page or linked Instagram changed; the read connection was preserved.");
                                SaveCurrent(workspace, new MetaConnectionVault {
                                    Workspace = workspace,
                                    UserToken = token,
                                    ExpiresUtc = expiry,
                                    LifetimeKind = returnedLifetime.LifetimeKind,
                                    TokenExpiresAt = returnedLifetime.TokenExpiresAt,
                                    DataAccessExpiresAt = returnedLifetime.DataAccessExpiresAt,
                                    SelectedPageToken = selected.Token,
                                    Identity = identity,
                                    PublishingAuthorized = true
                                }, generation, waitTimeout.Token);
                                // The full discovered list is returned, not just the selected
                                // Page.
                                return pages;
                            }
                            // Only pending and exchanging keep the loop going; any other value,
                            // including a missing status, ends the sign-in.
                            if (state != "pending" && state != "exchanging") throw new InvalidOperationException("Meta sign-in was declined, expired or failed. Start a new connection.");
                            // The delay uses the linked token, so expiry or cancellation
                            // interrupts the sleep instead of waiting it out.
                            await Task.Delay(pollInterval, waitTimeout.Token).ConfigureAwait(false);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Caller cancellation propagates as cancellation, while an expiry-only
                        // cancellation is turned into a timeout error.
                        cancellation.ThrowIfCancellationRequested();
                        throw new InvalidOperationException("Meta sign-in timed out. Start a new connection.");
                    }
                }
            }
            finally { ConnectionGate(workspace).Release(); }
        }
    }
}
