/*
 * Connects the supporter comment sources for the current workspace and keeps the supporter panel's
 * status up to date. The Meta flow first tries a stored-connection refresh on a background thread.
 * If that yields no token, it opens a sign-in channel window instead. TikTok availability is
 * decided from the cloud product list for the account, and each outcome is saved as a source
 * status. YouTube reconnection needs confirmation, runs a cloud cleanup, polls until the product
 * reports the missing comments scope, and then reopens channel authorization. The Meta and YouTube
 * flows share supporterNotice, and Meta also uses the supporterWorking flag, Render and
 * UpdateSupporterRefreshStatus.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Web.Script.Serialization;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Brushes = System.Windows.Media.Brushes;
using Path = System.IO.Path;
using ListView = System.Windows.Controls.ListView;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using WinForms = System.Windows.Forms;
using Windows.Security.Credentials.UI;
using UserConsentVerifier = Windows.Security.Credentials.UI.UserConsentVerifier;
using UserConsentVerifierAvailability = Windows.Security.Credentials.UI.UserConsentVerifierAvailability;

namespace SolleRia;

public partial class MainWindow : Window
{
    private async void EnableSupporterMetaAccess()
    {
        // supporterWorking blocks a second connect while one is running. Each return path below
        // sets it back to false before rendering.
        if (supporterWorking) return;
        supporterWorking = true; supporterNotice = "Connecting Facebook and Instagram comments…"; Render(); UpdateSupporterRefreshStatus();
        string error = "";
        // The refresh runs on the thread pool so the UI stays responsive. The out error is
        // captured by the lambda and assigned there.
        var values = await Task.Run(() => AccountConnections.Refresh(Wid, out error));
        // The refresh result is positional: the Facebook id and name are at indexes 0 and 1, the
        // Instagram id and name at 2 and 3, and the token at 4.
        string facebook = Field(values, 0), facebookName = Field(values, 1), instagram = Field(values, 2), instagramName = Field(values, 3), token = Field(values, 4);
        // A non-empty token is the only signal that the stored connection succeeded. No window is
        // opened in that case.
        if (!string.IsNullOrEmpty(token))
        {
            // The connection is persisted before the refresh, and supporterWorking stays true
            // until that refresh finishes.
            AccountConnections.SaveMetaComment(Wid, facebook, facebookName, instagram, instagramName, token);
            supporterNotice = "Meta comments are connected. Refreshing now…";
            await RefreshSupporters();
            supporterWorking = false; Render(); UpdateSupporterRefreshStatus();
            return;
        }
        // The property pattern binds a non-null window. A null result means no channel window was
        // opened, so the attempt ends here.
        if (!(AddChannel("auto", "Auto detect channel type") is { } socials))
        {
            supporterWorking = false; supporterNotice = "Meta comments were not connected."; Render(); UpdateSupporterRefreshStatus();
            return;
        }
        await socials.WaitForNavigationAsync(false);
        // A window the user closed during navigation counts as a failed connection, not as a
        // pending sign-in.
        if (socials.IsClosed)
        {
            supporterWorking = false; supporterNotice = "Meta comments were not connected."; Render(); UpdateSupporterRefreshStatus();
            return;
        }
        // Sign-in is left to the user here, and supporterWorking is cleared so a manual Refresh
        // can run afterwards.
        supporterWorking = false; supporterNotice = "Complete the Facebook/Instagram sign-in in the opened window, then Refresh. Comments use your connected Meta comment-management access — nothing is sent unless you reply."; Render(); UpdateSupporterRefreshStatus();
    }

    /// <summary>
    /// Three cases, all keyed on the "tiktok-comments" product. An entry with Status "error" gives
    /// an incomplete source carrying that product's message, and no fetch happens. Any other entry
    /// fetches comments through the cloud client. A missing entry gives an incomplete source asking
    /// for a new DeepLink. The cancellation token is only used on the fetch path.
    /// </summary>
    private async Task<SupporterSource> TikTokCommentAvailability(string workspace, string account, bool refresh, CancellationToken token)
    {
        var products = await CloudConnectionClient.FetchAccountProductsAsync(workspace, AccountConnections.LoadSettings(Wid).CloudServerUrl, account);
        SupporterSource source;
        if (products.TryGetValue("tiktok-comments", out var product) && product.Status == "error")
            source = new SupporterSource { Platform = "TikTok", Account = account, Complete = false, Message = product.Message };
        else if (products.ContainsKey("tiktok-comments"))
            source = await CloudSupporterClient.FetchCommentsAsync(workspace, account, refresh, token);
        else
            source = new SupporterSource { Platform = "TikTok", Account = account, Complete = false, Message = "Create a new DeepLink in TechHub, then reconnect this account to enable comments." };
        // The status is saved for every one of the three outcomes before the source is returned.
        TechHubIntegration.SaveSourceStatus(workspace, state.Settings.CloudServerUrl, source);
        return source;
    }

    /// <summary>
    /// Reconnects YouTube comments in a fixed order: confirmation, cloud close, browser open,
    /// polling for cleanup, then channel authorization, then a supporter refresh.
    /// </summary>
    private async void CompleteYouTubeConnection()
    {
        // Any answer other than OK returns before any cleanup or browser step runs.
        if (MessageBox.Show("Midnight will close Comments & Replies, delete every Midnight-created public comment on the channel, reset Social Hub comment processing, and open Google's YouTube checkbox screen for a fresh comment authorization. Continue?", "Reconnect YouTube comments", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        string? closeError = await TechHubIntegration.CloseYouTubeAsync(Wid, AccountConnections.LoadSettings(Wid).CloudServerUrl);
        // A non-empty close error stops the flow, so the browser is never opened for a cleanup
        // that failed.
        if (!string.IsNullOrEmpty(closeError)) { UiNotice.Show(this, closeError!, "YouTube cleanup failed"); return; }
        TechHubIntegration.OpenBrowser(Wid, state, "Social", "YouTube");
        supporterNotice = $"{AppPaths.TechHubProduct} is cleaning YouTube comments and waiting for a fresh authorization. The missing comments checkbox will appear automatically.";
        bool cleaned = false; string cleanupError = "";
        // Polls up to 60 times, 2 seconds apart, which is about two minutes. Cleanup counts as
        // finished only when the "youtube" product is in error with a message starting "Comments
        // scope still missing". Until then, the latest non-empty product message is kept as
        // cleanupError.
        for (int attempt = 0; attempt < 60; attempt++)
        {
            await Task.Delay(2000);
            var products = await CloudConnectionClient.FetchAccountProductsAsync(Wid, AccountConnections.LoadSettings(Wid).CloudServerUrl, YouTubeConnectionClient.MidnightWorkspaceId(Wid));
            if (products.TryGetValue("youtube", out var product) && product.Status == "error" && product.Message.StartsWith("Comments scope still missing")) { cleaned = true; break; }
            if (products.TryGetValue("youtube", out product) && !string.IsNullOrEmpty(product.Message)) cleanupError = product.Message;
        }
        // On timeout, one more fetch is made for the newest message, falling back to the last
        // polled one. The method then returns without opening authorization.
        if (!cleaned)
        {
            var products = await CloudConnectionClient.FetchAccountProductsAsync(Wid, AccountConnections.LoadSettings(Wid).CloudServerUrl, YouTubeConnectionClient.MidnightWorkspaceId(Wid));
            cleanupError = products.TryGetValue("youtube", out var product) && !string.IsNullOrEmpty(product.Message) ? product.Message : cleanupError;
            supporterNotice = $"YouTube cleanup is still running: {cleanupError}"; return;
        }
        // Keep YouTube analytics connected during the required disconnect. Request comment
        // management here from the new authorization; never fall back to the solid consent path.
        var popup = AddChannel("youtube", "Connect a YouTube channel");
        // A popup that is null, or that the user closes while it navigates, ends the flow before
        // RefreshSupporters is reached.
        if (popup is null) { supporterNotice = "YouTube comments were not re-authorized."; return; }
        await popup.WaitForNavigationAsync(false);
        if (popup.IsClosed) { supporterNotice = "YouTube comments were not re-authorized."; return; }
        await RefreshSupporters();
    }
}
