/*
 * Signs a workspace in to Meta through a hosted handoff, then lists the pages the new grant can
 * reach. AuthorizeAsync makes a PKCE verifier and starts a handoff using only its challenge. It
 * opens the returned URL in a browser and polls the handoff until a grant arrives, the handoff
 * expires or the caller cancels. ConnectAsync runs that sign-in with purpose "read" under a
 * per-workspace gate, discovers pages with the resulting user token, and saves the vault only
 * after discovery succeeds.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolleRia {
    public sealed partial class MetaConnectionClient {
        /// <summary>Creates a hosted OAuth handoff and waits for a one-use redirected credential.</summary>
        public async Task<MetaConnectionVault> AuthorizeAsync(string workspace, string purpose, CancellationToken cancel) {
            // 48 random bytes encode to exactly 64 base64 characters. The replacements give the
            // URL-safe alphabet, and TrimEnd drops any padding.
            byte[] verifierBytes = new byte[48];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(verifierBytes);
            string verifier = Convert.ToBase64String(verifierBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Dictionary<string, object> start = await Request("POST", "/v1/meta/start", null,
                Json().Serialize(new { codeChallenge = AccountConnectionService.PkceChallenge(verifier), purpose = purpose }), cancel).ConfigureAwait(false);
            string handoff = Text(start, "handoffId");
            // A null handoff becomes "" and fails the match. For Instagram, the server must also
            // echo back the same purpose.
            if (!Regex.IsMatch(handoff ?? "", "^[A-Za-z0-9_-]{43}$") || purpose == "instagram" && Text(start, "purpose") != purpose)
                throw new InvalidOperationException("The sign-in service returned an invalid handoff.");
            // 600 seconds is the fallback passed to Seconds, and this value bounds the whole
            // polling loop below.
            int expires = Seconds(start, "expiresInSeconds", 600);
            string authorization = Text(start, "authorizationUrl");
            // The URL is checked before the browser is launched, with stricter handling requested
            // for Instagram.
            CheckAuthorization(authorization, purpose == "instagram");
            if (!launch(authorization)) throw new InvalidOperationException("The sign-in browser could not open.");
            using (CancellationTokenSource bound = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                // The linked source ends polling when the caller cancels or the handoff lifetime
                // runs out, whichever comes first.
                bound.CancelAfter(TimeSpan.FromSeconds(expires));
                try {
                    while (true) {
                        // The raw verifier is sent on every poll so it can be matched against the
                        // challenge sent at start.
                        Dictionary<string, object> redemption = await Request("GET", "/v1/meta/handoffs/" + handoff, verifier, null, bound.Token).ConfigureAwait(false);
                        string status = Text(redemption, "status");
                        if (status == "ready") {
                            object graph; Dictionary<string, object> grant = redemption.TryGetValue("grant", out graph) ? graph as Dictionary<string,object> : null;
                            if (grant == null || (purpose == "instagram" && Text(redemption, "purpose") != purpose)) throw new InvalidOperationException("The intended authorization was not returned.");
                            // The lifetime is computed from the current UTC time at redemption.
                            MetaConnectionVault vault = ReadLifetime(grant, DateTime.UtcNow);
                            vault.Workspace = workspace;
                            vault.UserToken = MetaReadService.ValidateToken(Text(grant, "accessToken"));
                            if (purpose == "instagram") {
                                // A missing scopes array yields no scopes and non-strings are
                                // dropped, so the instagram_basic check below then fails.
                                object scopes; object[] values = grant.TryGetValue("scopes", out scopes) ? scopes as object[] : null;
                                vault.InstagramScopes = values == null ? new string[0] : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<string>(values));
                                if (!System.Linq.Enumerable.Contains(vault.InstagramScopes, "instagram_basic"))
                                    throw new InvalidOperationException("Grant Instagram profile access to connect this account.");
                            }
                            return vault;
                        }
                        // Only pending and exchanging keep polling. Any other status, including a
                        // missing one, ends the sign-in.
                        if (status != "pending" && status != "exchanging") throw new InvalidOperationException("Sign-in ended before authorization. Try again.");
                        await Task.Delay(pollInterval, bound.Token).ConfigureAwait(false);
                    }
                } catch (OperationCanceledException) {
                    // If the caller cancelled, its OperationCanceledException propagates.
                    // Otherwise the deadline fired, and that is reported as a timeout.
                    cancel.ThrowIfCancellationRequested(); throw new InvalidOperationException("Sign-in timed out. Try again.");
                }
            }
        }

        /// <summary>Enumerates the pages of the existing grant and stores it again without rotating credentials.</summary>
        public async Task<MetaReadCollection<MetaPageGrant>> ConnectAsync(string workspace, CancellationToken cancellation) {
            // The wait sits outside the try, so a cancelled wait never releases a gate it did not
            // take.
            await ConnectionGate(workspace).WaitAsync(cancellation).ConfigureAwait(false);
            try {
                // The generation is captured before the sign-in's awaits and handed to
                // SaveCurrent.
                int generation = Generation(workspace);
                MetaConnectionVault previous = await AuthorizeAsync(workspace, "read", cancellation).ConfigureAwait(false);
                MetaReadCollection<MetaPageGrant> pages = await new MetaReadService(transport, version, 20).DiscoverPagesAsync(new MetaUserGrant(previous.UserToken), cancellation).ConfigureAwait(false);
                // A failure during discovery throws before this line, so nothing is saved.
                SaveCurrent(workspace, previous, generation, cancellation); return pages;
            } finally { ConnectionGate(workspace).Release(); }
        }
    }
}
