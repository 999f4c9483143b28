/*
 * Builds one TikTok correction adapter per embedded session whose owning workspace has selected
 * videos in the plan. Each adapter closes over the session's scoped daily store and that owner's
 * video list. It hands the correction framework delegates that look up the selected creator, write
 * updated states back through the store, decide whether the account is usable, and decide which
 * sources the adapter covers.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
namespace SolleRia
{
    public partial class MainWindow
    {
        private async Task<List<IUnifiedCorrectionAdapter>> LoadSavedTikTokCorrectionAdapters(string workspace, UnifiedCorrectionPlan plan, CancellationToken token, IEnumerable<string> selected, List<EmbeddedTikTokSession> sessions)
        {
            List<IUnifiedCorrectionAdapter> adapters = new List<IUnifiedCorrectionAdapter>();
            foreach (EmbeddedTikTokSession session in sessions)
            {
                // A session whose owner has no source in the plan, or no selected videos there,
                // gets no adapter.
                List<Video> owned = plan.Source(session.OwnerWorkspaceId) == null ? new List<Video>() : plan.Source(session.OwnerWorkspaceId).Videos(selected);
                if (!owned.Any()) continue;
                string owner = session.OwnerWorkspaceId;
                CreatorTikTokDailyStore store = await session.ScopedSessionAsync(token);
                adapters.Add(new CreatorTikTokCorrectionAdapter(owner,
                    request => TikTokWeb.IdentityState.SelectedCreator(store.Load().ToList(), request.ExactSelector, request.Nickname),
                    (states, request) => store.UpdateScoped(states, request, all => {
                        // The probes run innermost first: coverage is assigned from the states and
                        // owned videos, that result feeds the upload-date probe, and its result
                        // feeds the identity probe.
                        CreatorTikTokIdentityProbe.Assign(all, states, CreatorUploadDateProbe.Assign(all, CreatorUploadCoverageProbe.Assign(all, states, owned), owned), owned);
                    }).ToList(),
                    request => Wid != null && workspace == null && store.Load().Any(state => TikTokWeb.IdentityState.AccountMatches(state, request.ExactSelector, request.Nickname)),
                    source => source.Platform == "TikTok" && owned.Any(video => video.WorkspaceId == owner)));
            }
            return adapters;
        }
    }
}
