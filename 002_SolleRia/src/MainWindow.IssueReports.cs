/*
 * Collects and sends user issue reports from a modal dialog. CaptureReportContext records the
 * details of the last action for each workspace, and ShowIssueReport uses them to fill its
 * preview. The dialog's send button cycles through sending, stopping and closing. It builds the
 * payload off the UI thread and posts it through MailPrivately inside an IssueReports.Request. The
 * local flags sending, received, lastPayload and request are shared by the dialog's handlers and
 * decide what each click, close attempt and late callback may change. IssueReportForm groups the
 * same controls and flags into one object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia;

public partial class MainWindow
{
    /// <summary>
    /// Only the latest details for each workspace are kept, so earlier ones are overwritten.
    /// Nothing is stored in demo mode or when no workspace is selected, and the dialog then falls
    /// back to generic details.
    /// </summary>
    private void CaptureReportContext(string action, string platform, string reason)
    {
        if (!demo && !string.IsNullOrEmpty(Wid))
            lastIssue[Wid] = IssueReports.Details(page, action, platform, reason);
    }
    private void ShowIssueReport()
    {
        var dialog = Dialog("Report an issue", 560, 490);
        var page = new StackPanel { Margin = new Thickness(20) };
        var message = Input("");
        message.MaxLength = 2400;
        message.AcceptsReturn = true;
        message.TextWrapping = TextWrapping.Wrap;
        message.Height = 86;
        page.Children.Add(Text("What were you trying to do?", 12, Ink, true));
        page.Children.Add(message);
        // The local page hides the window's page field, hence this.page in the fallback. The
        // fallback builds generic details with no platform or reason.
        if (Wid == null || !lastIssue.TryGetValue(Wid, out var fields))
            fields = IssueReports.Details(this.page, "Report issue", null, null);
        // Demo mode never looks up a crash. A null crash leaves the checkbox unchecked and
        // collapsed, so it cannot be chosen.
        var crash = demo ? null : IssueReports.Crash();
        var crashChoice = new CheckBox
        {
            FontSize = 12, Content = "Report the previous MM crash",
            IsChecked = crash != null,
            Visibility = crash == null ? Visibility.Collapsed : Visibility.Visible,
            Margin = new Thickness(0, 12, 0, 0)
        };
        var include = new CheckBox
        {
            FontSize = 12, Content = "Include the details shown below",
            IsChecked = true, Margin = new Thickness(0, 10, 0, 6)
        };
        var preview = Text("", 12, Muted);
        preview.TextWrapping = TextWrapping.Wrap;
        // Missing fields become empty text, except Version, which falls back to the running app's
        // version. The fields carry IssueReports.Details' keys.
        Func<Dictionary<string, string>> diagnostic = () => new Dictionary<string, string>
        {
            ["Screen"] = fields.TryGetValue("screen", out var screen) ? screen : "",
            ["Action"] = fields.TryGetValue("action", out var action) ? action : "",
            ["Platform"] = fields.TryGetValue("platform", out var platform) ? platform : "",
            ["Version"] = fields.TryGetValue("build", out var version) ? version : IssueReports.AppVersion(),
            ["Details"] = fields.TryGetValue("result", out var technical) ? technical : "",
            ["Security"] = "Secrets removed; readable text limited for Private Haven"
        };
        // show rebuilds the whole preview from diagnostic on each checkbox toggle, one "Key:
        // value" line per entry, for example "Action: Report issue".
        Action show = () => preview.Text = string.Join("\n", diagnostic()
            .Select(pair => pair.Key + ": " + pair.Value));
        include.Checked += (_, _) => show();
        include.Unchecked += (_, _) => show();
        crashChoice.Checked += (_, _) => show();
        crashChoice.Unchecked += (_, _) => show();
        show();
        page.Children.Add(crashChoice);
        page.Children.Add(include);
        page.Children.Add(preview);
        var status = Text("", 12, Muted);
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(0, 10, 0, 4);
        page.Children.Add(status);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var close = Button("Close", dialog.Close);
        actions.Children.Add(close);
        var send = Button("Send report", () => { }, true);
        actions.Children.Add(send);
        page.Children.Add(actions);
        var sending = false;
        var received = false;
        object lastPayload = null;
        IssueReports.Request request = null;
        // While a send is in flight and no receipt is confirmed, closing the window is refused, so
        // the user has to stop the send first.
        dialog.Closing += (_, eventArgs) =>
        {
            if (sending && !received)
                eventArgs.Cancel = true;
        };
        // Send starts disabled. Typing enables it only when the trimmed message has at least eight
        // characters and IssueReports.CanSend allows it. While sending, typing leaves the button
        // to the send flow.
        send.IsEnabled = false;
        message.TextChanged += (_, _) => { if (!sending) send.IsEnabled = message.Text.Trim().Length >= 8 && IssueReports.CanSend(); };
        // One button has three roles: it starts a send, stops one in progress, and closes the
        // dialog after a confirmed receipt.
        send.Click += async (_, _) =>
        {
            if (sending)
            {
                if (received) { dialog.Close(); return; }
                // A stop before the first request exists still ends the attempt.
                request?.AbortCurrent();
                // lastPayload is set only once Send starts mailing. Null therefore means nothing
                // could have left the device, while a value means the post may have reached the
                // receiver.
                status.Text = lastPayload == null
                    ? "Report was not sent. It has not left this device."
                    : "Send was stopped. This report may or may not have arrived; create it again only if needed.";
                send.Content = "Create a new report";
                close.Content = "Close";
                // Clearing sending makes requestStillActive false, so callbacks from the stopped
                // attempt no longer change the dialog.
                sending = false;
                return;
            }
            sending = true;
            received = false;
            send.Content = "Stop sending";
            close.Content = "Close step";
            try
            {
                // The crash is attached only when its box is checked and a crash was found.
                var includesCrash = crashChoice.IsChecked == true && crash != null;
                // The payload is built off the UI thread.
                // Unchecking "Include the details" sends none of them.
                var details = include.IsChecked == true ? fields : new Dictionary<string, string>();
                var payload = await Task.Run(() => IssueReports.Payload(
                    details, message.Text, crash, includesCrash));
                // A stop while the payload was built sends nothing.
                if (!sending) return;
                // Each attempt gets its own cancellation source. requestStillActive compares the
                // current request's source with it, so callbacks from a stopped or replaced
                // attempt are ignored.
                var cancellation = new System.Threading.CancellationTokenSource();
                bool requestStillActive() => sending && request != null &&
                    ReferenceEquals(request.Cancellation, cancellation);
                // Whether the operation finishes or throws, the send button is re-enabled if this
                // attempt is still current. Exceptions still reach the caller.
                async Task<bool> completeRequest(Func<Task> operation)
                {
                    try { await operation(); return true; }
                    finally { if (requestStillActive()) send.IsEnabled = true; }
                }
                request = new IssueReports.Request(cancellation, completeRequest);
                void ShowStopping()
                {
                    if (requestStillActive())
                    { status.Text = "Stopping…"; send.IsEnabled = false; }
                }
                void PromptIfStillActive(string text)
                {
                    if (!requestStillActive()) return;
                    status.Text = text; send.IsEnabled = true; send.Content = "Try sending again";
                    close.Content = "Close";
                }
                void warn(string text)
                {
                    if (!requestStillActive()) return;
                    status.Text = text;
                    send.IsEnabled = true;
                }
                bool IsBusy(Exception failure) => failure is System.Net.Http.HttpRequestException;
                bool TimedOut(Exception failure) => failure is OperationCanceledException;
                void sent(string text)
                {
                    if (!requestStillActive()) return;
                    // Clearing request makes later callbacks from this attempt do nothing.
                    // received, together with the "Close" caption, makes the next click close the
                    // dialog, and the Closing guard no longer blocks.
                    request = null; status.Text = text; received = true; lastPayload = null; send.IsEnabled = true; send.Content = "Close";
                    close.Visibility = Visibility.Collapsed;
                }
                // The payload is recorded before mailing, so a later stop reports that it may have
                // arrived. The ticket comes back through the result callback.
                async Task<string> Send(object payloadValue)
                {
                    string result = null;
                    lastPayload = payloadValue;
                    await MailPrivately(payloadValue,
                        () => status.Text = "Trying the safe report address.",
                        text => { if (requestStillActive()) status.Text = text; },
                        text => result = text);
                    return result;
                }
                // The request runs Send with the dialog's callbacks. TimedOut and IsBusy sort
                // failures into cancellations and HTTP request errors.
                await request.Run(() => Send(payload), sent, warn, PromptIfStillActive, ShowStopping, TimedOut, IsBusy);
            }
            catch (Exception ex)
            {
                // A failure after a confirmed receipt is ignored, so the dialog keeps showing
                // success. Otherwise the dialog resets for another try and logs only the exception
                // message.
                if (!received)
                {
                    status.Text = "This report did not send.";
                    sending = false;
                    send.Content = "Try sending again";
                    close.Content = "Close";
                    Logs.Write("IssueReport", ex.Message);
                }
            }
        };
        // The page scrolls inside the fixed 560 by 490 dialog, and ShowDialog blocks until the
        // dialog closes.
        dialog.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        dialog.ShowDialog();
    }
    /// <summary>
    /// Posts the report body to the configured receiver only; trying reports the start, progress
    /// the confirmed receipt and result the ticket. A refused or unconfirmed send throws.
    /// </summary>
    private async Task MailPrivately(object payload, Action trying, Action<string> progress, Action<string> result)
    {
        // The receiver is resolved before trying runs, so a failure there throws without changing
        // the status. The payload must be a string at run time, since the cast throws otherwise.
        var receiver = IssueReports.Receiver();
        trying();
        var ticket = await IssueReports.Send(receiver, (string)payload);
        // progress and result run only after IssueReports.Send returns a ticket. A throw skips
        // both, so a result is never reported for a refused send.
        progress("Received · " + ticket);
        result(ticket);
    }
    /// <summary>
    /// The report form's controls and send state, read by SendReportClick (MainWindow.IssueReportSending.cs).
    /// </summary>
    sealed partial class IssueReportForm
    {
        readonly MainWindow owner;
        readonly TextBox message;
        readonly TextBlock status;
        readonly Button send, close;
        readonly CheckBox include, crashChoice;
        readonly string crash;
        readonly Func<Dictionary<string, string>> diagnostic;
        bool sending, received;
        string lastPayload, request;
        /// <summary>
        /// Reads the owner's demo flag on every access instead of copying it at construction.
        /// </summary>
        bool demo => owner.demo;
        internal IssueReportForm(MainWindow owner, TextBox message, TextBlock status, Button send, Button close,
            CheckBox include, CheckBox crashChoice, string crash, Func<Dictionary<string, string>> diagnostic)
        {
            this.owner = owner; this.message = message; this.status = status; this.send = send; this.close = close;
            this.include = include; this.crashChoice = crashChoice; this.crash = crash; this.diagnostic = diagnostic;
        }
    }
}
