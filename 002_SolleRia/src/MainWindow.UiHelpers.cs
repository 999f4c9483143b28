using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using FontFamily = System.Windows.Media.FontFamily;

namespace SolleRia {
    public partial class MainWindow : Window {
        /// <summary>
        /// Colours of the dark chart frames that are not theme tokens.
        /// </summary>
        static readonly Dictionary<string, string> FramePalette = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "Amber", "#F2A93B" }, { "CharcoalBorder", "#2B3338" }, { "FrameMuted", "#8A99A6" },
            { "FrameSoft", "#C9D3DB" }, { "Line", "#243036" }
        };

        /// <summary>
        /// A light-theme colour; in Dark mode the known light neutrals map to their theme tokens.
        /// </summary>
        static Brush Hex(string hex) { return AppearancePreferences.Neutral(hex); }

        /// <summary>
        /// A fixed colour shared by every window, so it is frozen.
        /// </summary>
        static Brush FrozenBrush(string hex) { return Theme.Frozen(hex); }

        /// <summary>
        /// 0xRRGGBB as an opaque brush.
        /// </summary>
        static Brush Brush(int rgb) { return FrozenBrush("#" + (rgb & 0xFFFFFF).ToString("X6")); }

        /// <summary>
        /// A chart-frame colour by name, otherwise the theme token of that name.
        /// </summary>
        static Brush Brush(string name) { return FramePalette.TryGetValue(name, out string hex) ? FrozenBrush(hex) : AppearancePreferences.Brush(name); }

        Brush Ash { get { return AppearancePreferences.Brush("Muted"); } }
        Brush PanelBg { get { return AppearancePreferences.Brush("Surface"); } }
        Brush Accent { get { return AppearancePreferences.Brush("Accent"); } }
        Brush Line { get { return AppearancePreferences.Brush("Border"); } }

        // BrandFont's families by font name.
        static readonly Dictionary<string, FontFamily> brandFonts = new Dictionary<string, FontFamily>(StringComparer.Ordinal);

        /// <summary>
        /// The bundled brand fonts beside the executable, with the system UI font as fallback;
        /// each family is made once and then shared.
        /// </summary>
        static FontFamily BrandFont(string name) {
            lock (brandFonts) {
                FontFamily family;
                if (!brandFonts.TryGetValue(name, out family))
                    brandFonts[name] = family = new FontFamily(new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "fonts") + System.IO.Path.DirectorySeparatorChar), "./#" + name + ", Segoe UI");
                return family;
            }
        }

        /// <summary>
        /// A label above its input.
        /// </summary>
        UIElement Field(string label, UIElement input) {
            var field = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            var caption = Text(label, 12, Muted, true); caption.Margin = new Thickness(0, 0, 0, 4);
            field.Children.Add(caption); field.Children.Add(input);
            return field;
        }

        TextBox TextField(string value) { return Input(value); }

        /// <summary>
        /// Text limited to width units, trimmed with an ellipsis on one line.
        /// </summary>
        TextBlock Text(string value, double size, Brush color, bool bold, double width) {
            var text = Text(value, size, color, bold);
            text.MaxWidth = width; text.TextWrapping = TextWrapping.NoWrap; text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        /// <summary>
        /// The status line under the page.
        /// </summary>
        void SetStatus(string message) { Notify(message); }

        void Say(string message) { Notify(message); }
        void Toast(string message) { Notify(message); }

        /// <summary>
        /// Records an unexpected failure for the log and the next issue report.
        /// </summary>
        void LogUnexpected(string context, Exception error) {
            Logs.Write("Unexpected", context + ": " + (error == null ? "" : error.GetType().Name + ": " + error.Message));
            CaptureReportContext(context, null, error?.Message);
        }

        /// <summary>
        /// An activity entry in the given workspace; the event code goes to the diagnostic log.
        /// </summary>
        void Log(string workspace, string code, string message) { Store.Log(state, message, workspace); Logs.Write(code, message); Save(); }

        /// <summary>
        /// The media worker's failure as one line for the progress strip.
        /// </summary>
        string WorkerProblemMessage(Exception error) { return ErrorLog.UserMessage(error); }

        /// <summary>
        /// Runs a UI action; a failure is shown instead of thrown. True when the action finished.
        /// </summary>
        bool UiError(Action action) {
            try { action(); return true; }
            catch (Exception ex) { UiNotice.Show(this, UserFacingMessage.PlainText(ex), "M&M", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
        }

        /// <summary>
        /// Asks before a second copy of a video goes to a platform that already has one (existing
        /// names its state). With openExisting the existing copy can be opened instead. True only
        /// for "Post another copy".
        /// </summary>
        bool ConfirmAnotherPlatformCopy(string platform, string title, string existing, Action openExisting) {
            var actions = new List<DialogAction> { new DialogAction("Cancel", null, () => DialogResult.No, true) };
            actions.Add(new DialogAction("Post another copy", "Creates a second copy on " + platform + ".", () => DialogResult.Yes));
            if (openExisting != null) actions.Add(new DialogAction("Open existing", "Shows the earlier " + platform + " upload.", () => DialogResult.Tertiary));
            string detail = string.IsNullOrEmpty(existing) ? platform + " already has a copy of this video." : "An earlier " + platform + " upload of this video is " + existing + ".";
            var answer = StyledDialog.ShowDialog(platform + " copy", "", this, "Post “" + title + "” again?", detail, actions.ToArray());
            if (answer == DialogResult.Tertiary) openExisting();
            return answer == DialogResult.Yes;
        }

        /// <summary>
        /// A job list dialog's content: the list scrolls, Close stays below it.
        /// </summary>
        UIElement JobListLayout(StackPanel list, Window dialog) {
            var root = new DockPanel { Margin = new Thickness(20) };
            var close = Button("Close", dialog.Close); close.HorizontalAlignment = HorizontalAlignment.Right; close.Margin = new Thickness(0, 12, 0, 0);
            DockPanel.SetDock(close, Dock.Bottom); root.Children.Add(close);
            root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            return root;
        }

        /// <summary>
        /// After content grew or shrank, fits the dialog's height to it inside the work area.
        /// </summary>
        void ResizeDialogForContent(Window dialog, FrameworkElement content) {
            dialog.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => {
                if (!dialog.IsLoaded) return;
                double frame = Math.Max(0, dialog.ActualHeight - content.ActualHeight);
                content.Measure(new Size(content.ActualWidth > 0 ? content.ActualWidth : double.PositiveInfinity, double.PositiveInfinity));
                var area = UiNotice.DialogWorkArea(dialog);
                dialog.Height = Math.Max(dialog.MinHeight, Math.Min(area.Height - 24, content.DesiredSize.Height + frame));
            }));
        }

        /// <summary>
        /// Longer text in a read-only box that can be selected and copied, with one closing button.
        /// </summary>
        void ShowThemedInput(string title, string text, string closeLabel) {
            var dialog = Dialog(title, 560, 380);
            var root = new DockPanel { Margin = new Thickness(20) };
            var close = Button(closeLabel, dialog.Close, true); close.HorizontalAlignment = HorizontalAlignment.Right; close.Margin = new Thickness(0, 12, 0, 0);
            DockPanel.SetDock(close, Dock.Bottom); root.Children.Add(close);
            var box = Input(text ?? ""); box.IsReadOnly = true; box.TextWrapping = TextWrapping.Wrap; box.AcceptsReturn = true; box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; box.VerticalContentAlignment = VerticalAlignment.Top;
            root.Children.Add(box);
            dialog.Content = root;
            dialog.ShowDialog();
        }

        /// <summary>
        /// A labelled input added to fields; returns the input.
        /// </summary>
        TextBox AddField(StackPanel fields, string label, string value) {
            var input = Input(value);
            fields.Children.Add(Field(label, input));
            return input;
        }

        Button ThemedPrimaryButton(string label) { return Button(label, () => { }, true); }

        /// <summary>
        /// The emphasized form of BoardSmallButton: the same name and action, drawn as a primary
        /// button.
        /// </summary>
        Button SecondaryButton(string label, string name, Action click) {
            var button = BoardSmallButton(label, name, click);
            button.Background = Lime; button.Foreground = AppearancePreferences.Brush("AccentText");
            return button;
        }

        /// <summary>
        /// The date and time typed in a dialog, read in the workspace zone; null when either can't
        /// be read, and the unreadable field is marked.
        /// </summary>
        DateTime? ReadDialogLocal(Grid form, TextBox day, TextBox time, string zone) {
            DateTime date, clock;
            bool dayOk = DateTime.TryParseExact(day.Text.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
            bool timeOk = DateTime.TryParseExact(time.Text.Trim(), "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out clock);
            day.BorderBrush = dayOk ? Line : AppearancePreferences.Brush("Danger");
            time.BorderBrush = timeOk ? Line : AppearancePreferences.Brush("Danger");
            if (!dayOk || !timeOk) return null;
            return DateTime.SpecifyKind(date.Date + clock.TimeOfDay, DateTimeKind.Unspecified);
        }

        static string Plural(int count, string noun) { return count + " " + noun + (count == 1 ? "" : "s"); }

        bool Confirm(string message, string title) {
            return UiNotice.Show(this, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Opens a local file or folder with its default program.
        /// </summary>
        void OpenFile(string path) {
            if (string.IsNullOrWhiteSpace(path) || (!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path))) { Notify("That file or folder is no longer there."); return; }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        /// <summary>
        /// Opens a web address in the default browser; only http and https addresses are opened.
        /// </summary>
        void OpenUrl(string url) {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri address) || (address.Scheme != Uri.UriSchemeHttps && address.Scheme != Uri.UriSchemeHttp)) { Notify("That address can't be opened."); return; }
            Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
        }

        void CopyClipboard(string text) {
            if (string.IsNullOrEmpty(text)) return;
            try { System.Windows.Clipboard.SetText(text); Notify("Copied."); }
            catch (System.Runtime.InteropServices.COMException) { Notify("The clipboard is busy. Try copying again."); }
        }

        /// <summary>
        /// The saved posts of one video or time slot: platform, time, state and any problem.
        /// </summary>
        void PostDialog(List<ScheduledPost> posts) {
            var dialog = Dialog(posts.Count == 1 ? posts[0].Platform + " post" : "Posts", 520, 420);
            var list = new StackPanel { Margin = new Thickness(20) };
            foreach (var post in posts) {
                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
                row.Children.Add(Text(post.Platform + " · " + post.LocalTime, 13, Ink, true));
                row.Children.Add(Text(post.Status ?? "", 12, Muted));
                if (!string.IsNullOrWhiteSpace(post.Error)) row.Children.Add(Text(post.Error, 12, AppearancePreferences.Brush("Warning")));
                list.Children.Add(Card(row, new Thickness(14)));
            }
            var close = Button("Close", dialog.Close); close.HorizontalAlignment = HorizontalAlignment.Right;
            list.Children.Add(close);
            dialog.Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            dialog.ShowDialog();
        }

        /// <summary>
        /// The answer of a StyledDialog choice. Nested so that it is found before Window's
        /// DialogResult property inside the window's code.
        /// </summary>
        new enum DialogResult { None, Yes, No, Tertiary }

        /// <summary>
        /// One button of a StyledDialog; the cancel action also answers Escape and closing.
        /// </summary>
        sealed class DialogAction {
            internal readonly string Label, Detail;
            internal readonly Func<DialogResult> Choose;
            internal readonly bool Cancel;
            internal DialogAction(string label, string detail, Func<DialogResult> choose, bool cancel = false) { Label = label; Detail = detail; Choose = choose; Cancel = cancel; }
        }

        /// <summary>
        /// A themed question with a heading, a detail line and several labelled answers.
        /// </summary>
        static class StyledDialog {
            internal static DialogResult ShowDialog(string title, string message, Window owner, string heading, string detail, params DialogAction[] actions) {
                var dialog = UiNotice.BuildWindow(owner, "", title);
                var answer = DialogResult.None;
                var cancel = actions.FirstOrDefault(a => a.Cancel);
                if (cancel != null) answer = cancel.Choose();
                var panel = new StackPanel();
                var header = UiNotice.CreateHeader(title, dialog.Close, "Close " + title); header.Margin = new Thickness(0, 0, 0, 12);
                panel.Children.Add(header);
                panel.Children.Add(new TextBlock { Text = heading, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = AppearancePreferences.Brush("Text") });
                foreach (var text in new[] { detail, message }.Where(t => !string.IsNullOrWhiteSpace(t)))
                    panel.Children.Add(new TextBlock { Text = text, FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = AppearancePreferences.Brush("Muted") });
                var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
                foreach (var action in actions.OrderBy(a => a.Cancel ? 0 : 1)) {
                    var chosen = action;
                    var button = UiIcons.DialogAction(chosen.Label, () => { answer = chosen.Choose(); dialog.Close(); }, chosen == actions.FirstOrDefault(a => !a.Cancel));
                    if (!string.IsNullOrEmpty(chosen.Detail)) button.ToolTip = chosen.Detail;
                    button.Margin = new Thickness(8, 0, 0, 8);
                    buttons.Children.Add(button);
                }
                panel.Children.Add(buttons);
                dialog.Content = UiNotice.CreateFrame(panel);
                dialog.ShowDialog();
                return answer;
            }
        }
    }
}
