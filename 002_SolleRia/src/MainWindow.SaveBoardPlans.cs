/*
 * Handles two board actions: checking one imported scheduled post through MetaOperation, and
 * saving the visual board draft while the workspace picker and content are locked. Both compare
 * their workspace with Wid before they change any view.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Win32;

namespace SolleRia
{
    public partial class MainWindow : Window
    {

        private async void StartVerifyImportedSchedule(
            string workspace,
            ImportedSchedule row)
        {
            // Nothing starts in demo mode, while another operation is busy, or for a row from a
            // workspace that is no longer current.
            if (demo || busy || workspace != Wid)
            {
                return;
            }

            var notice =
                await MetaOperation<string>(
                    "Verify " + row.Platform + " time",
                    "Checking the scheduled post in MM…",
                    token => VerifyImportedScheduleAsync(
                        workspace,
                        row),
                    null,
                    row.Platform,
                    null);

            // The await can outlast a workspace switch, so cached views are reloaded only if the
            // same workspace is still selected.
            if (Wid != workspace)
            {
                return;
            }

            ReloadScheduleViewsFromCache(workspace);

            // A null result means there is no notice to show.
            if (notice != null)
            {
                BoardNotice(notice);
            }
        }

        private async Task SaveBoardPlansAsync()
        {
            // The visualBoardSaving flag stops a second save from starting while one is still
            // running.
            if (visualBoardSaving || busy)
            {
                return;
            }

            VisualScheduleDraft draft = boardDraft;
            // A draft left from another workspace is not saved, and Render rebuilds the board for
            // the current one.
            if (draft.WorkspaceId != Wid)
            {
                Render();
                return;
            }

            // The picker's prior state is stored so the finally block does not enable a picker
            // that was disabled before the save.
            bool pickerEnabled = workspacePicker.IsEnabled;
            SetProcessingFlag(ref visualBoardSaving, true);
            workspacePicker.IsEnabled = false;
            content.IsEnabled = false;
            try
            {
                try
                {
                    ShowBoardSaveStatus(
                        draft.HasChanges
                            ? "Saving plans…"
                            : "Reviewing platform changes…",
                        true);
                    // Yielding at Background priority lets the status text render before the save
                    // work begins.
                    await Dispatcher.Yield(
                        DispatcherPriority.Background);
                    await SaveVisualBoardAsync(draft);
                }
                catch (Exception ex)
                {
                    BoardNotice(ex.Message);
                }
            }
            finally
            {
                SetProcessingFlag(ref visualBoardSaving, false);
                // The picker is re-enabled only if it was enabled before and no other operation
                // became busy meanwhile.
                workspacePicker.IsEnabled = pickerEnabled && !busy;
                content.IsEnabled = true;
                if (page == "Calendar")
                {
                    Render();
                }
            }
        }
    }
}
