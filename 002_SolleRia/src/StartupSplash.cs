using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolleRia {
    // Branded cold start shows the studio's preview-ready state, not a chrome-free main window.
    // The workspace loads and the main shell constructs offscreen under the Preview budget while the branded splash holds the
    // desktop; the shell is revealed only after its first render, on the splash's screen.
    public static class StartupSplash {
        // Exceptions from the tasks deliberately left running after a timeout are observed here, so a Store.Load
        // that faults late cannot surface through TaskScheduler.UnobservedTaskException.
        static void Observe(Task task) {
            task.ContinueWith(t => { var unobserved = t.Exception; }, CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        // Bounds waiting on a task without cancelling it: if the task outlives the budget it completes on its own later.
        static async Task<T> Bounded<T>(Task<T> task, TimeSpan limit, CancellationToken cancellation) {
            Observe(task);
            var delay = Task.Delay(limit, cancellation);
            Task completed = await Task.WhenAny(task, delay);
            if (completed != task) {
                Observe(task);
                cancellation.ThrowIfCancellationRequested();
                throw new TimeoutException("Local workspace preparation took too long. Close Midnight and try again; your saved data was not replaced.");
            }
            return await task;
        }

        // The studio is prepared under the stored Preview budget.
        public static int Run(Application application) {
            return Run(application, () => Task.Run(() => Store.Load()), state => new MainWindow(false, state, true));
        }

        // `previewBudget` overrides the Preview budget for tests (production passes none, so
        // MainWindow.StartupPreviewBudget applies).
        public static int Run(Application application, Func<Task<AppState>> loadWorkspace,
                Func<AppState, MainWindow> createWindow, TimeSpan? previewBudget = null,
                Action readyHook = null) {
            // Startup must not end when the splash, the first window, closes; only an explicit
            // Shutdown ends it until the reveal switches the mode.
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var splash = new StartupSplashWindow();
            var main = (MainWindow)null;
            var revealed = false;
            var shuttingDown = false;

            // Until the studio is revealed, any other way the splash can close — most realistically Alt+F4 — aborts
            // startup and exits explicitly, so nothing strands.
            splash.Closed += (sender, e) => {
                // Also skips the retry path: a failure resets shuttingDown to false, so closing
                // the failure splash shuts down here.
                if (revealed || shuttingDown) return;
                shuttingDown = true;
                // A half-prepared shell is offscreen and disabled; it is aborted rather than left
                // open with no visible owner.
                if (main != null) main.AbortStartup();
                application.Shutdown();
            };

            // Assigned in two steps so the lambda can refer to itself through RetryRequested.
            Action begin = null;
            begin = async () => {
                var cancellation = splash.Cancellation.Token;
                // The main shell is constructed offscreen and forced through render before any handoff.
                try {
                    splash.Report(0, "Reading your local workspace…", "Preparing saved videos and posting rules");
                    // A late result is ignored once the 20-second bound passes; the load keeps
                    // running and its fault is observed.
                    AppState state = await Bounded(loadWorkspace(), TimeSpan.FromSeconds(20), cancellation);
                    cancellation.ThrowIfCancellationRequested();
                    splash.Report(20, "Reading saved account details…", "Loading saved schedules and account details");
                    // On the splash's own dispatcher, after it has rendered. Awaited so construction can never
                    // interleave with the preview wait below.
                    await splash.Dispatcher.InvokeAsync(() => splash.UpdateLayout(), DispatcherPriority.Render);
                    cancellation.ThrowIfCancellationRequested();
                    main = createWindow(state);
                    // Constructed offscreen (never active): no taskbar entry, focus
                    // change or brief flash before reveal, and the restored StartupLocation never participates.
                    main.WindowStartupLocation = WindowStartupLocation.Manual;
                    // Offscreen at -32000 so Show can render the shell without it appearing on any
                    // desktop.
                    main.Left = -32000; main.Top = -32000;
                    main.Opacity = 0; main.IsEnabled = false;
                    main.ShowInTaskbar = false; main.ShowActivated = false;
                    application.MainWindow = main;
                    main.Show();
                    // Force the offscreen shell through layout and first render before any handoff or fit is read.
                    await main.Dispatcher.InvokeAsync(() => main.UpdateLayout(), DispatcherPriority.ApplicationIdle);
                    cancellation.ThrowIfCancellationRequested();
                    splash.Report(55, "Preparing visible previews…", "Checking local video frames and saved status");
                    var preview = await main.WaitForStartupReadyAsync(previewBudget ?? main.StartupPreviewBudget(), cancellation,
                        (value, message) => splash.Report(value, "Preparing visible previews…", message));
                    cancellation.ThrowIfCancellationRequested();
                    var readyMessage = preview;
                    splash.Report(100, "Opening your studio…", readyMessage);
                    await splash.Dispatcher.InvokeAsync(() => splash.UpdateLayout(), DispatcherPriority.Render);
                    cancellation.ThrowIfCancellationRequested();
                    // WorkingArea is in device pixels and excludes the taskbar; the splash handle
                    // picks the screen the user is looking at.
                    var desktop = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(splash).Handle).WorkingArea;
                    // The splash is already open on the target desktop, so its device-to-WPF transform is authoritative.
                    var source = PresentationSource.FromVisual(splash);
                    // Without a composition target the device pixels are used unscaled as WPF
                    // units.
                    var transform = source?.CompositionTarget != null ? source.CompositionTarget.TransformFromDevice : Matrix.Identity;
                    var topLeft = transform.Transform(new System.Windows.Point(desktop.Left, desktop.Top));
                    var size = transform.Transform(new Vector(desktop.Width, desktop.Height));
                    var area = new Rect(topLeft, new System.Windows.Size(size.X, size.Y));
                    // Lowering the minimums first lets a window larger than the work area shrink;
                    // otherwise MinWidth would clamp Width back up.
                    main.MinWidth = Math.Min(main.MinWidth, area.Width);
                    main.MinHeight = Math.Min(main.MinHeight, area.Height);
                    // ActualWidth comes from the forced offscreen layout; for example a 1400-wide
                    // shell on a 1280-wide area becomes 1280.
                    main.Width = Math.Min(main.ActualWidth, area.Width);
                    main.Height = Math.Min(main.ActualHeight, area.Height);
                    // Centred within the area; Max(0, ...) pins an oversized shell to the top-left
                    // edge instead of a negative offset.
                    main.Left = area.Left + Math.Max(0, (area.Width - main.Width) / 2);
                    main.Top = area.Top + Math.Max(0, (area.Height - main.Height) / 2);
                    if (readyHook != null) readyHook();
                    main.CompleteStartup(readyMessage);
                    // The shell is ready: back on the taskbar, enabled and visible.
                    main.ShowInTaskbar = true;
                    main.IsEnabled = true; main.Opacity = 1; main.ShowActivated = true;
                    main.LandStartupMark(splash.StartupMark);
                    // From here on, closing the splash no longer shuts the application down.
                    revealed = true;
                    // From now on, closing the studio window ends the application.
                    application.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    splash.Finish();
                    main.Activate();
                    main.EnableBackgroundTray();
                } catch (OperationCanceledException) {
                    shuttingDown = true;
                    if (main != null) main.AbortStartup();
                    application.Shutdown();
                } catch (Exception exception) {
                    shuttingDown = true;
                    if (main != null) main.AbortStartup();
                    // Only shown while the splash is still open; if it closed, its Closed handler
                    // has already shut down.
                    if (splash.IsVisible)
                        splash.ShowFailure(exception is TimeoutException
                            ? "Preparation did not finish. Retry startup to try again."
                            : "Your workspace could not be prepared. Retry startup to try again.");
                    // Cleared so a retry builds a new shell and the Closed handler does not abort
                    // the discarded one.
                    main = null;
                    shuttingDown = false;
                }
            };

            // No retry once the splash's cancellation has fired, since startup is already shutting
            // down.
            splash.RetryRequested += () => { if (!splash.Cancellation.IsCancellationRequested) begin(); };
            splash.Loaded += (sender, e) => begin();
            return application.Run(splash);
        }
    }
}
