using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using SolleRia.Licensing;

namespace SolleRia
{
    /// <summary>
    /// The desktop licence. Start asks the licence service once, before anything else runs; the
    /// accepted licence (its account, workspaces and features) is then kept for the local checks.
    /// Seats, account binding, metered publishing, draft credits and hosted drafts are asked of the
    /// service each time, and a refusal is thrown as InvalidOperationException.
    /// </summary>
    public static partial class DesktopLicense
    {
        static readonly object gate = new object();
        static LicenseAnswer licence;
        static string refusal = "Midnight has not checked its licence yet.";
        // Workspaces this licence holds: the licence's own, those of the library it restored and
        // those registered since.
        static readonly HashSet<string> workspaces = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Licence gate before any other work. A refusal returns false; only an interactive start
        /// shows its reason.
        /// </summary>
        public static bool Start(bool interactive)
        {
            LicenseAnswer answer;
            try { answer = LicenseService.Activate(interactive); }
            catch (Exception ex) when (ex is IOException || ex is WebException || ex is TimeoutException) { answer = new LicenseAnswer { Accepted = false, Reason = "The licence service could not be reached. " + ex.Message }; }
            if (answer == null || !answer.Accepted || string.IsNullOrWhiteSpace(answer.Token) || string.IsNullOrWhiteSpace(answer.Account))
            {
                lock (gate) { licence = null; refusal = answer?.Reason ?? "The licence service gave no answer."; workspaces.Clear(); }
                if (interactive) ShowRefusal(refusal);
                return false;
            }
            lock (gate)
            {
                licence = answer;
                workspaces.Clear();
                foreach (var w in answer.Workspaces ?? new List<LicensedWorkspace>()) if (!string.IsNullOrWhiteSpace(w.Id)) workspaces.Add(w.Id);
            }
            return true;
        }

        // Kept apart from Start, so a start without UI never loads WPF.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void ShowRefusal(string reason)
        {
            System.Windows.MessageBox.Show(reason, "Midnight licence", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        /// <summary>
        /// The licence account's folder name under the data root: a digest of the account, so any
        /// account id is a safe name. Before a licence is accepted it is "unlicensed".
        /// </summary>
        public static string AccountFolder
        {
            get
            {
                var current = licence;
                if (current == null) return "unlicensed";
                return UnifiedScheduleCorrection.Hash(current.Account).Substring(0, 16);
            }
        }

        /// <summary>A data root the licence account links to, or null for the default one.</summary>
        public static string LinkedDataDirectory
        {
            get { var current = licence; return current == null || string.IsNullOrWhiteSpace(current.DataDirectory) ? null : current.DataDirectory; }
        }

        /// <summary>
        /// Runs on the loaded library, without UI. When state.json is absent, the licence's
        /// workspaces replace the first-run placeholder, so a reinstall gets its creators back. The
        /// library's workspaces are then counted as this licence's own.
        /// </summary>
        public static void Restore(AppState state, bool stateFileMissing)
        {
            lock (gate)
            {
                if (licence == null) return;
                var licensed = (licence.Workspaces ?? new List<LicensedWorkspace>()).Where(w => !string.IsNullOrWhiteSpace(w.Id))
                    .GroupBy(w => w.Id, StringComparer.Ordinal).Select(g => new Workspace { Id = g.Key, Name = string.IsNullOrWhiteSpace(g.First().Name) ? "My workspace" : g.First().Name }).ToList();
                if (stateFileMissing && licensed.Count > 0)
                {
                    state.Workspaces.Clear();
                    state.Workspaces.AddRange(licensed);
                }
                foreach (var w in state.Workspaces) workspaces.Add(w.Id);
            }
        }

        /// <summary>Takes a seat for a new creator workspace; throws when the service refuses.</summary>
        public static void Register(string workspaceId, string name)
        {
            Require(LicenseService.Register(Token(), workspaceId, name));
            lock (gate) workspaces.Add(workspaceId);
        }

        /// <summary>A workspace may be opened only under an accepted licence that holds it.</summary>
        public static void Select(string workspaceId)
        {
            lock (gate)
            {
                if (licence == null) throw new InvalidOperationException(refusal);
                if (workspaceId == null || !workspaces.Contains(workspaceId)) throw new InvalidOperationException("This creator workspace is not part of your licence.");
            }
        }

        /// <summary>Throws unless the accepted licence includes the feature.</summary>
        public static void Feature(string workspaceId, string feature)
        {
            lock (gate)
            {
                if (licence == null) throw new InvalidOperationException(refusal);
                if (licence.Features == null || !licence.Features.Contains(feature, StringComparer.Ordinal)) throw new InvalidOperationException("Your licence does not include this feature (" + feature + ").");
            }
        }

        /// <summary>
        /// Whether the accepted licence holds the workspace and includes the feature. Only reads;
        /// Feature remains the check that refuses.
        /// </summary>
        public static bool Includes(string workspaceId, string feature)
        {
            lock (gate)
                return licence != null && licence.Features != null && workspaceId != null && workspaces.Contains(workspaceId) && licence.Features.Contains(feature, StringComparer.Ordinal);
        }

        /// <summary>
        /// Binds a platform account, given as { platform, account id }, to the licensed workspace.
        /// </summary>
        public static void Bind(string workspaceId, string[] accountIdentity)
        {
            if (accountIdentity == null || accountIdentity.Length != 2 || accountIdentity.Any(string.IsNullOrWhiteSpace)) throw new ArgumentException("Choose the exact platform account to bind.");
            Require(LicenseService.Bind(Token(), workspaceId, accountIdentity[0], accountIdentity[1]));
        }

        /// <summary>
        /// Metered publishing: "reserve" before the first remote side effect, "commit" after the
        /// platform accepted, "release" when it refused before anything was published. The service
        /// keys each post on operationId, so a resumed job may reserve again.
        /// </summary>
        public static void Post(string workspaceId, string platform, string accountId, string operationId, string phase)
        {
            if (phase != "reserve" && phase != "commit" && phase != "release") throw new ArgumentException("Unknown publishing phase: " + phase);
            Require(LicenseService.Post(Token(), workspaceId, platform, accountId, operationId, phase));
        }

        /// <summary>Draft-credit balance; the tier is "creator", "studio" or "owner".</summary>
        public sealed class Reply
        {
            public int? included;
            public int? purchased;
            public int? monthlyAllowance;
            public string tier;
        }

        public sealed class HostedDraft
        {
            public string title;
            public string caption;
            public string text;
            public string[] hashtags;
        }

        /// <summary>
        /// The owner's credential for hosted drafts: the licence held when it was made, so a
        /// request started under one licence account is never spent from another.
        /// </summary>
        public sealed class OwnerSecret
        {
            internal readonly string token;
            internal readonly BrowserWorkerClient worker;
            public OwnerSecret(BrowserWorkerClient worker)
            {
                this.worker = worker;
                token = licence?.Token;
            }
        }

        /// <summary>The balance could not be read for a passing reason (network, timeout).</summary>
        public sealed class TemporaryBalanceException : Exception
        {
            public TemporaryBalanceException(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// Reports the licence scope the balance belongs to, then reads it. The scope is reported
        /// first, so a caller knows it even when the read fails.
        /// </summary>
        public static Reply ScopedDraftBalance(Action<string> reportScope)
        {
            var current = licence;
            reportScope(current == null ? null : AccountFolder);
            return Balance(current?.Token);
        }

        public static Task<Reply> ReadCreditBalance(OwnerSecret owner)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            return Task.Run(() => Balance(owner.token));
        }

        /// <summary>Drafts title, caption and hashtags from the brief; costs one credit.</summary>
        public static HostedDraft GenerateWorkspaceEditorDraft(string workspaceId, string videoId, string videoHash, string brief, string workspaceName)
        {
            return Draft(licence?.Token, workspaceId, videoHash, brief);
        }

        public static Task<HostedDraft> RequestHostedDraft(OwnerSecret owner, Video video, string brief)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            return Task.Run(() => Draft(owner.token, video.WorkspaceId, video.Hash, brief));
        }

        static Reply Balance(string token)
        {
            CreditAnswer answer;
            try { answer = LicenseService.Balance(token); }
            catch (Exception ex) when (ex is IOException || ex is WebException || ex is TimeoutException) { throw new TemporaryBalanceException("The credit balance could not be read. " + ex.Message, ex); }
            if (answer == null) throw new InvalidOperationException("The licence service gave no balance.");
            return new Reply { included = answer.Included, purchased = answer.Purchased, monthlyAllowance = answer.MonthlyAllowance, tier = answer.Tier };
        }

        static HostedDraft Draft(string token, string workspaceId, string videoHash, string brief)
        {
            DraftAnswer answer = LicenseService.Draft(token, workspaceId, videoHash, brief);
            if (answer == null || !answer.Accepted) throw new InvalidOperationException(answer?.Reason ?? "The licence service gave no draft.");
            return ToDraft(answer);
        }

        static HostedDraft ToDraft(DraftAnswer answer)
        {
            var hashtags = answer.Hashtags ?? new string[0];
            // text is the whole draft as the editor previews it: title, caption and tags as paragraphs.
            string text = string.Join(Environment.NewLine + Environment.NewLine, new[] { answer.Title, answer.Caption, string.Join(" ", hashtags) }.Where(p => !string.IsNullOrWhiteSpace(p)));
            return new HostedDraft { title = answer.Title, caption = answer.Caption, text = text, hashtags = hashtags };
        }

        static string Token()
        {
            lock (gate)
            {
                if (licence == null) throw new InvalidOperationException(refusal);
                return licence.Token;
            }
        }

        static void Require(LicenseAnswer answer)
        {
            if (answer == null || !answer.Accepted) throw new InvalidOperationException(answer?.Reason ?? "The licence service gave no answer.");
        }
    }
}
