/*
 * These nested classes hold the state of setup and deletion dialogs and act on it from their UI
 * handlers. SetupMetadataEditor edits a video's title, caption, hashtags and keywords, and
 * compares each box with its opening text to decide whether anything needs saving. Both AI draft
 * paths fill the boxes only if the overlay is still attached to window.shell and the active
 * workspace still owns the video. The Facebook and Instagram deletion classes lock their action
 * panel and window.busy while the remote delete runs. They close the dialog and refresh the
 * calendar only once removal is confirmed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Closure of SetupMetadataPage (MainWindow.CaptionEditor.cs): window is the MainWindow, owner the setup
        /// overlay, the other fields are that method's locals.
        /// </summary>
        private sealed partial class SetupMetadataEditor
        {
            public MainWindow window;
            public Grid owner;
            public Video video;
            public StackPanel fields;
            public TextBox title, caption, tags, keywords;
            /// <summary>
            /// Text of each box when the page opened; TryApplyDesktopDraft and SaveIfChanged
            /// compare against these to detect user edits.
            /// </summary>
            public string firstTitle, firstCaption, firstTags, firstKeywords;
            /// <summary>
            /// Stays null until a desktop draft is applied here; once set, SaveIfChanged always
            /// saves and SaveMetadata records it as the caption source.
            /// </summary>
            public string draftProvider;
            public TextBlock feedback;
            public Action<bool> setWorking;
            public Button desktop;
            public Action<VideoReviewMetadata> fill;
            public Action saveMetadata;

            /// <summary>
            /// Refuses the draft unless it is for this same Video instance, the overlay is still
            /// shown, the fields are enabled, and title and caption still match their opening text,
            /// so typed edits are never overwritten. After one success the title usually differs
            /// from firstTitle, so a second draft is refused unless it reuses the opening title.
            /// </summary>
            public bool TryApplyDesktopDraft(Video source, string newTitle, string newCaption)
            {
                if (!ReferenceEquals(source, video) || !ReferenceEquals(owner.Parent, window.shell) || !fields.IsEnabled || title.Text != firstTitle || caption.Text != firstCaption)
                    return false;
                draftProvider = "ChatGPT desktop";
                title.Text = newTitle;
                caption.Text = newCaption;
                feedback.Text = "ChatGPT draft ready to edit.";
                return true;
            }

            public async Task GenerateWithDesktopAsync()
            {
                if (window.demo)
                {
                    feedback.Text = "Open your creator workspace to generate a draft.";
                    return;
                }
                using (var cancel = new CancellationTokenSource())
                {
                    // Cancels the pending request if the overlay is unloaded, so a closed page
                    // stops waiting for the draft.
                    RoutedEventHandler cancelOnUnload = (sender, e) => cancel.Cancel();
                    owner.Unloaded += cancelOnUnload;
                    setWorking(true);
                    desktop.Content = "Generating…";
                    feedback.Text = "Preparing a draft with ChatGPT…";
                    try
                    {
                        try
                        {
                            // The review source and settings are passed as copies, taken before
                            // the await.
                            VideoReviewMetadata draft = await GenerateDesktopCaption(window.CopyReviewSource(video), CopyPublishingSettings(window.state.Settings), cancel.Token, false);
                            // The user may have left the overlay or switched workspace during the
                            // await; in that case the draft is dropped and no feedback is written.
                            if (!ReferenceEquals(owner.Parent, window.shell) || window.Wid != video.WorkspaceId) return;
                            // First throws InvalidOperationException when no workspace has the
                            // video's id; the general catch below shows its message.
                            fill(Integrations.ApplyChannelBrand(draft, window.CalendarWorkspaceName(window.state.Workspaces.First(IsVideoWorkspace))));
                            feedback.Text = "ChatGPT draft ready to edit.";
                        }
                        catch (OperationCanceledException)
                        {
                            feedback.Text = "Draft cancelled.";
                        }
                        catch (Exception ex)
                        {
                            feedback.Text = ex.Message;
                        }
                    }
                    finally
                    {
                        // Runs before the using block disposes the token source, so no unload
                        // after this point can call Cancel on a disposed source.
                        owner.Unloaded -= cancelOnUnload;
                        desktop.Content = "Generate with ChatGPT";
                        setWorking(false);
                    }
                }
            }

            public void SaveMetadata()
            {
                video.Title = title.Text.Trim();
                // A null separator splits on whitespace. For "fun #Fun ##travel #" the list
                // becomes "#fun", "#Fun", "#travel", "#". The bare "#" fails the length check, and
                // "#Fun" is dropped as a case-insensitive duplicate, leaving "#fun" and "#travel".
                video.Hashtags = tags.Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => "#" + t.TrimStart('#')).Where(t => t.Length > 1).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Must follow the Hashtags assignment because the posting caption is built from
                // the cleaned hashtag list.
                video.Caption = Video.PostingCaption(caption.Text.Trim(), video.Hashtags, null, " ");
                if (!string.IsNullOrEmpty(draftProvider)) MarkCaptionSource(video, draftProvider);
                // Keywords are comma-separated: "a, B,,b" trims to "a", "B", "", "b", and drops
                // the empty entry and the duplicate to give "a" and "B".
                video.SeoTags = keywords.Text.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }

            public void ContinueToSetup()
            {
                // Saves through the saveMetadata delegate rather than calling SaveMetadata
                // directly, then moves to the step one past the count of SetupSteps.
                saveMetadata();
                window.GoToSetupStep(SetupSteps.Length + 1);
            }

            public void SaveIfChanged()
            {
                // An applied desktop draft forces a save even when the text equals the opening
                // values, so the caption source still gets marked.
                if (title.Text != firstTitle || caption.Text != firstCaption || tags.Text != firstTags || keywords.Text != firstKeywords || draftProvider != null)
                    saveMetadata();
            }

            /// <summary>
            /// Predicate used by First in GenerateWithDesktopAsync to find the video's own
            /// workspace.
            /// </summary>
            public bool IsVideoWorkspace(Workspace w)
            {
                return w.Id == video.WorkspaceId;
            }
        }

        private sealed class ProviderDraft
        {
            public SetupMetadataEditor editor;
            public string service;
            public Button generate;
            /// <summary>
            /// Attempt id taken from a NeedsAttention review record; it is non-null only while a
            /// retry is offered and is passed to ReviewSourceAsync.
            /// </summary>
            public string retryAttempt;
            public Button connection;
            public Action updateRetry;

            /// <summary>
            /// A store load failure shows the error, disables generation and reveals the connection
            /// button. Otherwise the button label switches between "Draft with" and "Retry with"
            /// the configured provider. The provider "None" disables the button.
            /// </summary>
            public void RefreshRetryState()
            {
                if (editor.window.demo) return;
                AutoMetadataReviewRecord record;
                try
                {
                    record = AutoMetadataReviewStore.Load(editor.video.WorkspaceId, editor.video.Hash);
                }
                catch (Exception ex)
                {
                    editor.feedback.Text = ex.Message;
                    generate.IsEnabled = false;
                    connection.Visibility = Visibility.Visible;
                    return;
                }
                retryAttempt = record != null && record.Status == "NeedsAttention" ? record.AttemptId : null;
                service = editor.window.state.Settings.Provider;
                generate.Content = (retryAttempt == null ? "Draft with " : "Retry with ") + service;
                generate.IsEnabled = service != "None";
                connection.Visibility = retryAttempt == null ? Visibility.Collapsed : Visibility.Visible;
                // A Reviewing record means an earlier request has no confirmed result, so
                // generation stays disabled whatever the provider.
                if (record != null && record.Status == "Reviewing")
                {
                    editor.feedback.Text = "A previous AI request has no confirmed result. You can write a caption or use the ChatGPT desktop plugin.";
                    generate.IsEnabled = false;
                }
                // Only a NeedsAttention record reaches here, so this text never competes with the
                // Reviewing message above.
                if (retryAttempt != null)
                    editor.feedback.Text = ReviewAccessException.Explanation(record.ReasonCode) + " Retry starts one new request and may use provider credits.";
            }

            public async Task GenerateAsync()
            {
                if (editor.window.demo)
                {
                    editor.feedback.Text = "AI drafts are available in your creator workspace.";
                    return;
                }
                // Cleared before the request starts.
                editor.window.acceptSetupChatDraft = null;
                editor.setWorking(true);
                editor.feedback.Text = "Reviewing four frames from your video…";
                try
                {
                    try
                    {
                        // The default token means this request cannot be cancelled from here; the
                        // post-await check handles the page changing instead.
                        VideoReviewMetadata draft = await editor.window.ReviewSourceAsync(editor.video, editor.window.state.Settings, default(CancellationToken), retryAttempt);
                        // Beyond the overlay and workspace checks, the draft is also discarded
                        // unless the window is still on the Overview page.
                        if (!ReferenceEquals(editor.owner.Parent, editor.window.shell) || editor.window.page != "Overview" || editor.window.Wid != editor.video.WorkspaceId) return;
                        editor.fill(draft);
                        editor.feedback.Text = "Draft ready to edit.";
                    }
                    catch (Exception ex)
                    {
                        // updateRetry runs first, so the error text written next replaces any
                        // feedback it sets.
                        updateRetry();
                        editor.feedback.Text = ex.Message + (retryAttempt == null ? "" : " Retry starts a new provider request.");
                    }
                }
                finally
                {
                    editor.setWorking(false);
                }
            }

            public void OnRefreshRetry(object sender, RoutedEventArgs e)
            {
                updateRetry();
            }
        }

        private sealed class FacebookDeletion
        {
            public ImportedSchedule first;
            public string pageId;
            public string post;
            public MetaConnectionClient client;
            public Button button;
            public MainWindow window;
            public string workspace;
            public TextBlock instruction;
            public WrapPanel actions;
            public Window dialog;

            /// <summary>
            /// True when the row differs from the first reviewed row in page, exact post id, status
            /// or scheduled time.
            /// </summary>
            public bool DiffersFromFirst(ImportedSchedule row)
            {
                return row.AccountId != pageId || FacebookOwnedDeletion.ExactPostId(pageId, row.Id) != post || row.Status != first.Status || row.Utc != first.Utc;
            }

            /// <summary>
            /// async void, so every failure must be caught here. The early return blocks a second
            /// run while window.busy is set, after a workspace switch, or while the actions are
            /// disabled.
            /// </summary>
            public async void Delete()
            {
                if (window.busy || workspace != window.Wid || !actions.IsEnabled) return;
                actions.IsEnabled = false;
                window.busy = true;
                bool deleted = false;
                try
                {
                    deleted = await client.DeleteReviewedFacebookPostAsync(workspace, pageId, post, first.Status == "Published", first.Utc.Value, CancellationToken.None);
                    // An unconfirmed deletion relabels the button; clicking it again runs this
                    // same method and asks Facebook again.
                    if (!deleted)
                    {
                        button.Content = "Check deletion status";
                        instruction.Text = "Facebook has not confirmed removal. Check again to refresh this Page’s posts.";
                    }
                }
                catch (Exception ex)
                {
                    // InvalidOperationException messages are shown as they are; any other failure
                    // gets generic guidance.
                    instruction.Text = ex is InvalidOperationException ? ex.Message : "Facebook could not complete the request. Refresh the calendar and check this Page’s connection.";
                }
                finally
                {
                    window.busy = false;
                    actions.IsEnabled = true;
                }
                // Runs after the finally block, so the UI is unlocked before the dialog closes or
                // the calendar refreshes.
                if (!deleted) return;
                if (dialog.IsVisible) dialog.Close();
                // The workspace may have changed while awaiting; the board is refreshed only if
                // this workspace is still active.
                if (workspace == window.Wid)
                {
                    // Evidence rows are cleared so the refresh rebuilds them.
                    window.boardEvidenceRows = null;
                    window.BoardNotice("Facebook confirmed deletion. Refreshing this Page’s schedule.");
                    window.StartReadOnlyCalendarRefresh("Facebook");
                }
            }
        }

        private sealed class InstagramDeletion
        {
            public string account;
            public string media;
            public Button remove;
            public MainWindow window;
            public string workspace;
            public TextBlock instruction;
            public WrapPanel actions;
            public Window dialog;

            /// <summary>
            /// True for any row other than this exact media in this account.
            /// </summary>
            public bool IsOtherMedia(ImportedSchedule row)
            {
                return row.Id != media || row.AccountId != account;
            }

            public async void Delete()
            {
                // Checks the remove button rather than the action panel; both are re-enabled
                // together in the finally block.
                if (workspace != window.Wid || window.busy || !remove.IsEnabled) return;
                actions.IsEnabled = false;
                window.busy = true;
                bool deleted = false;
                try
                {
                    deleted = await window.MetaClient().DeleteInstagramMediaAsync(workspace, account, media, CancellationToken.None);
                    // Unconfirmed removal leaves the dialog open with a status-check button that
                    // runs Delete again.
                    if (!deleted)
                    {
                        instruction.Text = "Waiting for Instagram to confirm removal. Check status to read this creator’s posts again.";
                        remove.Content = "Check deletion status";
                    }
                }
                catch (Exception ex)
                {
                    instruction.Text = ex.Message;
                }
                finally
                {
                    actions.IsEnabled = true;
                    window.busy = false;
                }
                // The dialog is closed whether or not the workspace is still active, but the
                // calendar refresh happens only for the active one.
                if (deleted)
                {
                    if (dialog.IsVisible) dialog.Close();
                    if (workspace == window.Wid)
                    {
                        window.BoardNotice("Instagram confirmed removal. Refreshing this creator’s calendar.");
                        window.StartReadOnlyCalendarRefresh("Instagram");
                    }
                }
            }
        }

        private sealed partial class TikTokDeletion
        {
            public ImportedSchedule target;
            public TikTokConnectionClient client;
            public string account;
            public string video;
            public Button remove;
            public MainWindow window;
            public string workspace;
            public TextBlock instruction;
            public WrapPanel actions;
            public Window dialog;

            /// <summary>
            /// A row counts as the same target only if account, id and status all match.
            /// </summary>
            public bool DiffersFromTarget(ImportedSchedule row)
            {
                return row.AccountId != target.AccountId || row.Id != target.Id || row.Status != target.Status;
            }

            /// <summary>
            /// Throws if the active workspace changed, TikTok has no identity for it, the
            /// identity's OpenId is a different account, or the dialog has been closed.
            /// </summary>
            public void EnsureSameAccount()
            {
                TikTokAccountIdentity identity = client.GetIdentity(workspace);
                if (window.Wid != workspace || identity == null || identity.OpenId != account || !dialog.IsVisible)
                    throw new InvalidOperationException("The selected TikTok workspace changed. Reopen its post.");
            }

            /// <summary>
            /// Matches the video's remote id only while it is still present in the latest queue.
            /// </summary>
            public bool IsPendingVideo(NativeScheduledItem item)
            {
                return item.RemoteId == video && !item.MissingFromLatestQueue;
            }

            /// <summary>
            /// The batch matches on the exact account id, or on the username compared
            /// case-insensitively.
            /// </summary>
            public bool MatchesAccount(NativeScheduleBatch batch, string username)
            {
                return batch.AccountId == account || string.Equals(batch.AccountId, username, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
