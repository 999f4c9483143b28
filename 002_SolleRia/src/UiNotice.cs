using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;

namespace SolleRia {
    /// <summary>
    /// The app's themed message boxes and dialog frames. They take the place of MessageBox: the
    /// same buttons and results, drawn with the Mmm.* theme tokens like ThemedDialog.
    /// </summary>
    internal static class UiNotice {
        /// <summary>
        /// Longest text a typed confirmation accepts.
        /// </summary>
        internal const int InspectionModalLimit = 64;

        sealed class NoticeWindow : Window {
            internal MessageBoxResult Result = MessageBoxResult.None;
        }

        /// <summary>
        /// A notice without an owner, for startup before any window exists.
        /// </summary>
        internal static MessageBoxResult Show(string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None) {
            return Show(null, message, title, buttons, image);
        }

        /// <summary>
        /// primaryLabel (or modalContinue) renames the affirmative button; closing the window
        /// without a choice gives the cancelling result of the button set.
        /// </summary>
        internal static MessageBoxResult Show(Window owner, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None, string primaryLabel = null, string modalContinue = null) {
            // A notice raised off the UI thread is shown on it.
            var dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            if (dispatcher != null && !dispatcher.CheckAccess())
                return (MessageBoxResult)dispatcher.Invoke(new Func<MessageBoxResult>(() => Show(owner, message, title, buttons, image, primaryLabel, modalContinue)));
            var dialog = (NoticeWindow)BuildWindow(owner, message, title, buttons, image, primaryLabel, modalContinue);
            dialog.ShowDialog();
            return dialog.Result;
        }

        /// <summary>
        /// The borderless themed window. With a message its content is the standard notice:
        /// header, text and the buttons of the set; with an empty message the caller fills it,
        /// usually through CreateHeader and CreateFrame.
        /// </summary>
        internal static Window BuildWindow(Window owner, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None, string primaryLabel = null, string modalContinue = null) {
            var dialog = new NoticeWindow {
                Title = title ?? "", Width = 480, SizeToContent = SizeToContent.Height, MinHeight = 160,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize, ShowInTaskbar = owner == null,
                WindowStartupLocation = owner != null && owner.IsLoaded ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                FontFamily = new FontFamily("Segoe UI"), FontSize = 13
            };
            if (owner != null && owner.IsLoaded) { dialog.Owner = owner; dialog.FontFamily = owner.FontFamily; }
            FitInitialDialog(dialog, DialogWorkArea(owner));
            dialog.SourceInitialized += delegate { FitInitialDialog(dialog, DialogWorkArea(dialog.Owner)); };
            // The 44-unit caption equals the header height, so the header drags the window.
            WindowChrome.SetWindowChrome(dialog, new WindowChrome { CaptionHeight = 44, ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false });
            dialog.KeyDown += (sender, e) => { if (e.Key == Key.Escape) { e.Handled = true; dialog.Close(); } };
            if (string.IsNullOrEmpty(message)) return dialog;
            // Closing without a choice answers Cancel, No or OK, as MessageBox does.
            dialog.Result = buttons == MessageBoxButton.OK ? MessageBoxResult.OK : buttons == MessageBoxButton.OKCancel || buttons == MessageBoxButton.YesNoCancel ? MessageBoxResult.Cancel : MessageBoxResult.No;
            var panel = new StackPanel();
            var header = CreateHeader(title, dialog.Close, "Close " + (title ?? "notice"));
            header.Margin = new Thickness(0, 0, 0, 14);
            panel.Children.Add(header);
            var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 19, Foreground = AppearancePreferences.Brush("Text") };
            if (image == MessageBoxImage.Error || image == MessageBoxImage.Warning) {
                var marked = new DockPanel();
                var mark = new Border { Width = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 2, 12, 2), Background = AppearancePreferences.Brush(image == MessageBoxImage.Error ? "Danger" : "Warning") };
                DockPanel.SetDock(mark, Dock.Left); marked.Children.Add(mark); marked.Children.Add(text);
                panel.Children.Add(new ScrollViewer { Content = marked, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            } else panel.Children.Add(new ScrollViewer { Content = text, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
            string affirmative = primaryLabel ?? modalContinue;
            Action<string, MessageBoxResult, bool> add = (label, result, primary) => {
                var button = UiIcons.DialogAction(label, () => { dialog.Result = result; dialog.Close(); }, primary);
                button.Margin = new Thickness(8, 0, 0, 0);
                if (primary) button.IsDefault = true;
                actions.Children.Add(button);
            };
            if (buttons == MessageBoxButton.OKCancel) { add("Cancel", MessageBoxResult.Cancel, false); add(affirmative ?? "OK", MessageBoxResult.OK, true); }
            else if (buttons == MessageBoxButton.YesNo) { add("No", MessageBoxResult.No, false); add(affirmative ?? "Yes", MessageBoxResult.Yes, true); }
            else if (buttons == MessageBoxButton.YesNoCancel) { add("Cancel", MessageBoxResult.Cancel, false); add("No", MessageBoxResult.No, false); add(affirmative ?? "Yes", MessageBoxResult.Yes, true); }
            else add(affirmative ?? "OK", MessageBoxResult.OK, true);
            panel.Children.Add(actions);
            dialog.Content = CreateFrame(panel);
            return dialog;
        }

        /// <summary>
        /// Title on the left, the close icon on the right; the close button stays clickable inside
        /// the window chrome's caption.
        /// </summary>
        internal static DockPanel CreateHeader(string title, Action dismiss, string closeLabel) {
            var header = new DockPanel { LastChildFill = true };
            var close = UiIcons.FocusAction("close", closeLabel, dismiss);
            WindowChrome.SetIsHitTestVisibleInChrome(close, true);
            DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
            header.Children.Add(new TextBlock { Text = title ?? "", FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = AppearancePreferences.Brush("Text"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
            return header;
        }

        /// <summary>
        /// The rounded, shadowed surface every notice sits on.
        /// </summary>
        internal static UIElement CreateFrame(UIElement content) {
            return new Border {
                Background = AppearancePreferences.Brush("Surface"), BorderBrush = AppearancePreferences.Brush("Border"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(22, 18, 22, 20),
                Margin = new Thickness(12), Child = content,
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 3, Opacity = 0.22, Color = Colors.Black }
            };
        }

        /// <summary>
        /// The exception's message on one plain line, without the inner stack or type names.
        /// </summary>
        internal static string PlainNoticeText(Exception exception) {
            if (exception == null) return "";
            var inner = exception is AggregateException && exception.InnerException != null ? exception.InnerException : exception;
            return string.Join(" ", (inner.Message ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()));
        }

        /// <summary>
        /// An alert that stays until dismissed. A modal alert waits for the user; otherwise the
        /// caller continues, for example a timer tick.
        /// </summary>
        internal static void ShowDurableAlert(Window owner, string title, string message, bool modal) {
            var dialog = BuildWindow(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            if (modal) dialog.ShowDialog(); else dialog.Show();
        }

        /// <summary>
        /// A small non-modal note near the owner's lower right corner that closes itself after a
        /// few seconds.
        /// </summary>
        internal static void PushPopup(Window owner, string title, string message) {
            var popup = BuildWindow(owner, "", title);
            popup.Width = 340; popup.ShowActivated = false; popup.Topmost = owner == null;
            var panel = new StackPanel();
            var header = CreateHeader(title, popup.Close, "Close " + title); header.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(header);
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = AppearancePreferences.Brush("Muted") });
            popup.Content = CreateFrame(panel);
            if (owner != null && owner.IsLoaded && owner.WindowState != WindowState.Minimized) {
                popup.WindowStartupLocation = WindowStartupLocation.Manual;
                popup.Loaded += delegate {
                    popup.Left = owner.Left + Math.Max(0, owner.ActualWidth - popup.ActualWidth - 24);
                    popup.Top = owner.Top + Math.Max(0, owner.ActualHeight - popup.ActualHeight - 24);
                };
            }
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            timer.Tick += delegate { timer.Stop(); popup.Close(); };
            popup.Closed += delegate { timer.Stop(); };
            popup.Show(); timer.Start();
        }

        /// <summary>
        /// Asks for a typed confirmation. Returns the trimmed text, or null when cancelled. The
        /// primary button stays disabled until something is typed; a destructive confirmation
        /// draws it in the danger colour.
        /// </summary>
        internal static string ShowTextEntry(Window owner, string message, string title, string primaryLabel, string note, int limit, Window returnFocus, bool destructive) {
            var dialog = BuildWindow(owner, "", title);
            string entered = null;
            var panel = new StackPanel();
            var header = CreateHeader(title, dialog.Close, "Close " + title); header.Margin = new Thickness(0, 0, 0, 14);
            panel.Children.Add(header);
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = AppearancePreferences.Brush("Text") });
            var input = new TextBox { MaxLength = limit, Margin = new Thickness(0, 12, 0, 0) };
            if (Application.Current != null && Application.Current.Resources.Contains("Mmm.Input")) input.Style = (Style)Application.Current.Resources["Mmm.Input"];
            panel.Children.Add(input);
            if (!string.IsNullOrWhiteSpace(note)) panel.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 0), Foreground = AppearancePreferences.Brush("Muted") });
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            var cancel = UiIcons.DialogAction("Cancel", dialog.Close, false);
            var confirm = UiIcons.DialogAction(primaryLabel, () => { entered = input.Text.Trim(); dialog.Close(); }, true);
            confirm.Margin = new Thickness(8, 0, 0, 0); confirm.IsEnabled = false;
            if (destructive) { confirm.Background = AppearancePreferences.Brush("Danger"); confirm.BorderBrush = confirm.Background; confirm.Foreground = Brushes.White; }
            input.TextChanged += delegate { confirm.IsEnabled = input.Text.Trim().Length > 0; };
            actions.Children.Add(cancel); actions.Children.Add(confirm);
            panel.Children.Add(actions);
            dialog.Content = CreateFrame(panel);
            dialog.Loaded += delegate { input.Focus(); };
            dialog.ShowDialog();
            if (returnFocus != null && returnFocus.IsLoaded) returnFocus.Activate();
            return string.IsNullOrWhiteSpace(entered) ? null : entered;
        }

        /// <summary>
        /// A second, explicit confirmation for a step that widens what an operation does.
        /// </summary>
        internal static MessageBoxResult ConfirmEscalation(Window owner, string message, string title, string primaryLabel) {
            return Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, primaryLabel);
        }

        /// <summary>
        /// The window a follow-up notice belongs to: the active window owned by owner, or owner.
        /// </summary>
        internal static Window ActiveDialogOwner(Window owner) {
            if (Application.Current == null) return owner;
            var active = Application.Current.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive && window.IsVisible);
            for (var parent = active; parent != null; parent = parent.Owner)
                if (parent == owner) return active;
            return owner;
        }

        /// <summary>
        /// Runs handler each time the app is activated again; the element removes it when it
        /// unloads.
        /// </summary>
        internal static void AttachParentLifecycle(FrameworkElement element, EventHandler handler) {
            if (Application.Current == null || element == null) return;
            Application.Current.Activated -= handler;
            Application.Current.Activated += handler;
        }

        /// <summary>
        /// The platform's icon for a platform dialog, otherwise the app's symbol.
        /// </summary>
        internal static FrameworkElement HeaderMark(string title, string platform, double size) {
            FrameworkElement mark = platform != null
                ? UiIcons.Create(platform.ToLowerInvariant(), size, AppearancePreferences.Brush("Text"))
                : new Image { Source = NativeBrand.Symbol(), Width = size, Height = size, Stretch = Stretch.Uniform };
            mark.VerticalAlignment = VerticalAlignment.Center;
            System.Windows.Automation.AutomationProperties.SetName(mark, platform ?? title ?? "M&M");
            return mark;
        }

        /// <summary>
        /// The work area of the monitor that holds window; without a window handle, the primary
        /// work area. In WPF units.
        /// </summary>
        internal static Rect DialogWorkArea(Window window) {
            Rect area = SystemParameters.WorkArea;
            if (window == null) return area;
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero) return area;
            var screen = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
            var source = PresentationSource.FromVisual(window);
            double x = 1, y = 1;
            if (source != null && source.CompositionTarget != null) { x = source.CompositionTarget.TransformFromDevice.M11; y = source.CompositionTarget.TransformFromDevice.M22; }
            return new Rect(screen.Left * x, screen.Top * y, screen.Width * x, screen.Height * y);
        }

        /// <summary>
        /// Keeps a window's first size and place inside the work area, leaving a small margin.
        /// </summary>
        internal static void FitInitialDialog(Window window, Rect area) {
            if (window == null || area.IsEmpty) return;
            double maxWidth = Math.Max(200, area.Width - 24), maxHeight = Math.Max(160, area.Height - 24);
            if (window.MinWidth > maxWidth) window.MinWidth = maxWidth;
            if (window.MinHeight > maxHeight) window.MinHeight = maxHeight;
            if (!double.IsNaN(window.Width) && window.Width > maxWidth) window.Width = maxWidth;
            if (!double.IsNaN(window.Height) && window.Height > maxHeight) window.Height = maxHeight;
            window.MaxHeight = Math.Min(window.MaxHeight, area.Height);
            if (window.WindowStartupLocation == WindowStartupLocation.Manual) {
                if (!double.IsNaN(window.Left)) window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - window.Width));
                if (!double.IsNaN(window.Top)) window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - window.Height));
            }
        }
    }
}
