/*
 * Starts the desktop program and chooses one of several launch paths from the command-line
 * arguments. A licence check and an optional self-test run first; storage and the thread culture
 * are set up next. Ordinary runs then hold a named mutex so only one instance runs per session,
 * while test and demo runs skip it. After the WPF application and its shared control styles are
 * built, the code opens a requested calendar view, or does a normal or update-health launch
 * through the splash, or builds a test or demo window whose Loaded hooks write result files or
 * screenshots and then close it. Any exception reaching the outer catch is written to a temp file
 * and shown, and Main returns 1.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SolleRia
{
    /// <summary>
    /// Holds only the entry point and the two kernel object names it shares with the running
    /// instance.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The "Local\" prefix scopes the mutex to the current session, so separate user sessions
        /// each get their own instance.
        /// </summary>
        private const string InstanceName = "Local\\SolleRia.PrivateBeta";
        /// <summary>
        /// Internal, so the rest of the assembly can use the same name; Main only opens and signals
        /// this event and never creates it.
        /// </summary>
        internal const string RestoreEventName = "Local\\SolleRia.PrivateBeta.ShowWindow";

        /// <summary>
        /// WPF needs a single-threaded apartment on the UI thread, so Main must stay STA.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // Start receives true only for a launch with no arguments; a false result ends the
                // process with code 1 before the self-test or any other work.
                if (!DesktopLicense.Start(args.Length == 0)) return 1;
                // The self-test runs before storage, culture or the mutex are set up, prints its
                // report and also writes it next to the executable.
                if (args.Contains("--self-test"))
                {
                    string selfTest = Engine.SelfTest();
                    Console.WriteLine(selfTest);
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test-result.txt"), selfTest);
                    return 0;
                }
                // Crash capture is attached only for the plain and update-health launches, and
                // only exceptions that terminate the process are recorded, so test and demo runs
                // leave no crash records.
                if (args.Length == 0 || args[0] == "--update-health")
                {
                    AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e) {
                        if (e.IsTerminating) IssueReports.RememberCrash(e.ExceptionObject as Exception);
                    };
                }
                // Storage is prepared before any Store.Load call made by the splash paths below.
                Store.InitializeStorage();
                // Fixing both cultures to en-US keeps number and date text on this thread the same
                // on every machine; the calendar-view date parse below uses the invariant culture
                // instead.
                Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
                // Stays null when the guard is skipped; every release below checks for null first.
                Mutex appInstance = null;
                // Test and demo modes skip the single-instance guard so they can run beside a
                // normal instance.
                if (!args.Contains("--smoke-test") && !args.Contains("--demo") && !args.Contains("--thumbnail-test") && !args.Contains("--hover-test") && !args.Contains("--account-ui-test") && !args.Contains("--remote-hover-test"))
                {
                    bool createdNew;
                    // The mutex is requested as initially owned, so a new one belongs to this
                    // thread; createdNew is false when another process already holds the name.
                    appInstance = new Mutex(true, InstanceName, out createdNew);
                    if (!createdNew)
                    {
                        // This handle does not own the mutex, so it is only disposed, never
                        // released.
                        appInstance.Dispose();
                        EventWaitHandle existing;
                        // When the event exists it is signalled and this process exits with 0;
                        // without it the user gets only a notice, and the exit code is still 0.
                        if (EventWaitHandle.TryOpenExisting(RestoreEventName, out existing))
                        {
                            using (existing) existing.Set();
                            return 0;
                        }
                        UiNotice.Show("M&M is already running. Use the existing window to keep your calendar changes together.", "M&M");
                        return 0;
                    }
                }
                // Integrations and branding are set up before the App object exists.
                Integrations.Attach();
                NativeBrand.Initialize();
                Application app = new App();
                // Demo and smoke runs pass true for the second argument, and "--dark" sets the
                // third.
                AppearancePreferences.Initialize(app, args.Contains("--smoke-test") || args.Contains("--demo"), args.Contains("--dark"));
                // Adds shared templates for ComboBoxItem, ComboBox and CheckBox. Their colours use
                // DynamicResource keys, so they follow whatever brushes the appearance settings
                // place under those keys, even after a change. The XAML is parsed at run time, so
                // a malformed string throws into the outer catch.
                app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse("<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"><Style TargetType=\"ComboBoxItem\"><Setter Property=\"Padding\" Value=\"8,5\"/><Setter Property=\"Background\" Value=\"{DynamicResource Mmm.Surface}\"/><Setter Property=\"Foreground\" Value=\"{DynamicResource Mmm.Text}\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ComboBoxItem\"><Border x:Name=\"row\" CornerRadius=\"4\" Background=\"{TemplateBinding Background}\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter/></Border><ControlTemplate.Triggers><Trigger Property=\"IsHighlighted\" Value=\"True\"><Setter TargetName=\"row\" Property=\"Background\" Value=\"{DynamicResource Mmm.ChoiceHover}\"/></Trigger><Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"row\" Property=\"Background\" Value=\"{DynamicResource Mmm.ChoiceSelected}\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style><Style TargetType=\"ComboBox\"><Setter Property=\"FontSize\" Value=\"12\"/><Setter Property=\"Background\" Value=\"{DynamicResource Mmm.Surface}\"/><Setter Property=\"Foreground\" Value=\"{DynamicResource Mmm.Text}\"/><Setter Property=\"BorderBrush\" Value=\"#CCD5E0\"/><Setter Property=\"BorderThickness\" Value=\"1\"/><Setter Property=\"Padding\" Value=\"8,5\"/><Setter Property=\"MinHeight\" Value=\"30\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"ComboBox\"><Grid><ToggleButton Focusable=\"False\" IsChecked=\"{Binding IsDropDownOpen,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}\" ClickMode=\"Press\"><ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border x:Name=\"frame\" CornerRadius=\"6\" Background=\"{DynamicResource Mmm.Surface}\" BorderBrush=\"{Binding BorderBrush,RelativeSource={RelativeSource AncestorType=ComboBox}}\" BorderThickness=\"1\"><Grid><Path Data=\"M 0 0 L 4 4 L 8 0\" Stroke=\"#66758C\" StrokeThickness=\"1.5\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Center\" Margin=\"0,0,11,0\"/></Grid></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"frame\" Property=\"BorderBrush\" Value=\"#8DA275\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template></ToggleButton><ContentPresenter Margin=\"9,7,27,7\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Stretch\" ClipToBounds=\"True\" IsHitTestVisible=\"False\" Content=\"{TemplateBinding SelectionBoxItem}\" ContentTemplate=\"{TemplateBinding SelectionBoxItemTemplate}\"/><Popup x:Name=\"PART_Popup\" IsOpen=\"{TemplateBinding IsDropDownOpen}\" Placement=\"Bottom\" AllowsTransparency=\"True\" Focusable=\"False\" PopupAnimation=\"None\"><Border Background=\"{DynamicResource Mmm.Surface}\" CornerRadius=\"6\" Padding=\"4\" BorderBrush=\"#D5DDE7\" BorderThickness=\"1\" MinWidth=\"{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}\" MaxHeight=\"300\"><ScrollViewer CanContentScroll=\"False\" VerticalScrollBarVisibility=\"Auto\" HorizontalScrollBarVisibility=\"Disabled\" Padding=\"0\"><ItemsPresenter KeyboardNavigation.DirectionalNavigation=\"Contained\"/></ScrollViewer></Border></Popup></Grid><ControlTemplate.Triggers><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.5\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style><Style TargetType=\"CheckBox\"><Setter Property=\"Foreground\" Value=\"{DynamicResource Mmm.Text}\"/><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"CheckBox\"><Grid><Grid.ColumnDefinitions><ColumnDefinition Width=\"24\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions><Border x:Name=\"box\" Width=\"16\" Height=\"16\" BorderBrush=\"#9AAABD\" BorderThickness=\"1\" Background=\"{DynamicResource Mmm.Surface}\" VerticalAlignment=\"Center\"><Path x:Name=\"tick\" Visibility=\"Collapsed\" Data=\"M 3 7 L 6 10 L 12 3\" Stroke=\"#142137\" StrokeThickness=\"1.6\"/></Border><ContentPresenter Grid.Column=\"1\" VerticalAlignment=\"Center\" RecognizesAccessKey=\"True\"/></Grid><ControlTemplate.Triggers><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"box\" Property=\"Background\" Value=\"#CBF755\"/><Setter TargetName=\"box\" Property=\"BorderBrush\" Value=\"#9BC536\"/><Setter TargetName=\"tick\" Property=\"Visibility\" Value=\"Visible\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.5\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style></ResourceDictionary>"));
                // With this mode Run returns when the main window closes, which is how every test
                // hook below ends the process by calling window.Close().
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                // Needs exactly four arguments: the flag, a workspace ID, "week" or "month", and a
                // date in yyyy-MM-dd form.
                if (args.Length > 0 && args[0] == "--calendar-view")
                {
                    // Any wrong count, unknown view word or unparsable date throws, so the outer
                    // catch shows the usage text and returns 1.
                    if (args.Length != 4 || (args[2] != "week" && args[2] != "month") || !DateTime.TryParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime focus))
                        throw new ArgumentException("Use --calendar-view <workspace ID> <week or month> <yyyy-MM-dd>.");
                    try {
                        // The store loads on the thread pool so the splash stays responsive; the
                        // factory then selects the workspace, builds the window and moves it to
                        // the requested view and date. Crash capture is not attached in this mode.
                        return StartupSplash.Run(app, delegate { return Task.Run(delegate { return Store.Load(); }); }, saved => {
                            saved.SelectWorkspace(args[1]);
                            MainWindow opened = new MainWindow(false, saved, true);
                            opened.OpenCalendarDate(args[2], focus);
                            return opened;
                        }, null, null);
                    } finally { if (appInstance != null) { appInstance.ReleaseMutex(); appInstance.Dispose(); } }
                }
                // Plain launch with no arguments, or a launch whose first argument is
                // "--update-health".
                if (args.Length == 0 || args[0] == "--update-health") {
                    Action backgroundStartup=null;
                    // The update-health form needs exactly three arguments, for example
                    // "--update-health T N", which makes the background action call
                    // AcknowledgeStartup("T", "N").
                    if(args.Length > 0) {
                        if(args.Length != 3) throw new ArgumentException("Invalid update startup request.");
                        string transaction=args[1], nonce=args[2];
                        backgroundStartup=delegate { UpdateClient.AcknowledgeStartup(transaction,nonce); };
                    }
                    // The same background load as above; the background action stays null for a
                    // plain launch.
                    int splashResult = StartupSplash.Run(app, delegate { return Task.Run(delegate { return Store.Load(); }); }, saved => new MainWindow(false, saved, true), null, backgroundStartup);
                    if (appInstance != null) { appInstance.ReleaseMutex(); appInstance.Dispose(); }
                    return splashResult;
                }
                // Reached for every other argument set, including unknown flags. The window is
                // built directly without the splash, and the mutex is still held unless a test or
                // demo flag skipped it.
                MainWindow window = new MainWindow(args.Contains("--smoke-test") || args.Contains("--demo") || args.Contains("--thumbnail-test") || args.Contains("--hover-test") || args.Contains("--account-ui-test") || args.Contains("--remote-hover-test"), null, false);
                // The value after the 13-character prefix is split on 'x', for example
                // "--smoke-size=1280x720" gives width 1280 and height 720. A malformed value
                // throws into the outer catch.
                string smokeSize = args.FirstOrDefault(a => a.StartsWith("--smoke-size="));
                if (smokeSize != null)
                {
                    string[] size = smokeSize.Substring(13).Split('x');
                    window.Width = int.Parse(size[0]);
                    window.Height = int.Parse(size[1]);
                }
                // Width and height use prefixes of 8 and 9 characters and are applied only with
                // smoke or demo flags. They come after the smoke size, so they override it.
                string argWidth = args.FirstOrDefault(a => a.StartsWith("--width=")), argHeight = args.FirstOrDefault(a => a.StartsWith("--height="));
                if ((args.Contains("--smoke-test") || args.Contains("--demo")) && argWidth != null) window.Width = int.Parse(argWidth.Substring(8));
                if ((args.Contains("--smoke-test") || args.Contains("--demo")) && argHeight != null) window.Height = int.Parse(argHeight.Substring(9));
                // On Loaded the result or "FAILED: " plus the message goes to a file and the exit
                // code is set to 1 on failure; the finally closes the window, which ends Run.
                if (args.Contains("--account-ui-test"))
                    window.Loaded += delegate {
                        try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "account-ui-test-result.txt"), window.AccountUiSelfTest()); }
                        catch (Exception ex) { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "account-ui-test-result.txt"), "FAILED: " + ex.Message); Environment.ExitCode = 1; }
                        finally { window.Close(); }
                    };
                // The argument after the flag is the address. If the flag is the last argument,
                // the index is out of range inside the try and is reported as FAILED.
                if (args.Contains("--thumbnail-test"))
                    window.Loaded += async delegate {
                        try
                        {
                            string address = args[Array.IndexOf(args, "--thumbnail-test") + 1];
                            string result = await window.SaveThumbnailTest(address);
                            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "thumbnail-test-result.txt"), result);
                        }
                        catch (Exception ex)
                        {
                            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "thumbnail-test-result.txt"), "FAILED: " + ex.Message);
                            Environment.ExitCode = 1;
                        }
                        finally { window.Close(); }
                    };
                // Same pattern, but the address is read outside the try and a failure writes the
                // full exception text, not just the message.
                if (args.Contains("--remote-hover-test"))
                    window.Loaded += async delegate {
                        string address = args[Array.IndexOf(args, "--remote-hover-test") + 1];
                        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "remote-hover-test-result.txt");
                        try { File.WriteAllText(path, await window.RunRemoteHoverTest(address)); }
                        catch (Exception ex) { File.WriteAllText(path, "FAILED: " + ex.ToString()); Environment.ExitCode = 1; }
                        finally { window.Close(); }
                    };
                // Same pattern as the thumbnail test, with its own result file.
                if (args.Contains("--hover-test"))
                {
                    window.Loaded += async delegate {
                        try
                        {
                            string address = args[Array.IndexOf(args, "--hover-test") + 1];
                            string result = await window.RunHoverTest(address);
                            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hover-test-result.txt"), result);
                        }
                        catch (Exception ex)
                        {
                            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hover-test-result.txt"), "FAILED: " + ex.Message);
                            Environment.ExitCode = 1;
                        }
                        finally { window.Close(); }
                    };
                }
                // Text after the 17-character prefix names the fixture. A fixture also delays the
                // smoke screenshot and sends it to a "test-artifacts" folder.
                string visualFixture = args.FirstOrDefault(a => a.StartsWith("--visual-fixture="));
                if (visualFixture != null) window.SetVisualFixture(visualFixture.Substring(17));
                // These set up window state before Run, in this order. Several flags can be
                // combined.
                if (args.Contains("--smoke-appearance")) window.AppearanceForSmoke();
                if (args.Contains("--smoke-month")) window.MonthCalendarForSmoke();
                if (args.Contains("--smoke-master-grid")) window.MasterGridForSmoke();
                if (args.Contains("--smoke-empty")) window.EmptyDemoForSmoke();
                if (args.Contains("--smoke-account-demo")) window.AccountDemoForSmoke();
                if (args.Contains("--smoke-account-unavailable")) window.UnavailableAccountForSmoke();
                if (args.Contains("--smoke-meta-demo")) window.MetaDemoForSmoke();
                if (args.Contains("--smoke-unified-calendar")) window.UnifiedDemoForSmoke();
                if (args.Contains("--smoke-three-remote-rows")) window.ThreeRemoteRowsForSmoke();
                if (args.Contains("--smoke-remote-schedule")) window.RemoteCalendarForSmoke();
                if (args.Contains("--smoke-browser-accounts")) window.BrowserAccountsForSmoke();
                if (args.Contains("--smoke-browser-observation")) window.BrowserObservationForSmoke();
                // Text after the 7-character "--view=" prefix names the page, and the smoke
                // screenshot name reuses it.
                string smokeView = args.FirstOrDefault(a => a.StartsWith("--view="));
                if (smokeView != null) window.ShowPage(smokeView.Substring(7));
                // Shows the picker, then at idle priority renders it to a PNG named with the main
                // window size, for example "app-picker-1280x720.png", and closes both windows.
                if (args.Contains("--smoke-picker")) window.Loaded += delegate {
                    Window picker = window.CreatePickerForSmoke();
                    picker.Show();
                    window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate {
                        picker.UpdateLayout();
                        // At 96 DPI one pixel equals one device-independent unit; the casts drop
                        // fractional sizes.
                        RenderTargetBitmap image = new RenderTargetBitmap((int)picker.ActualWidth, (int)picker.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                        image.Render(picker);
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(image));
                        using (FileStream stream = File.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app-picker-" + (int)window.Width + "x" + (int)window.Height + ".png"))) encoder.Save(stream);
                        picker.Close();
                        window.Close();
                    }));
                };
                // These hooks only call into the window on Loaded; ending the run is left to the
                // window.
                if (args.Contains("--smoke-selector"))
                    window.Loaded += delegate { window.SmokePlatformSelector(); };
                if (args.Contains("--smoke-tomorrow"))
                    window.Loaded += delegate { window.SmokeTomorrow(); };
                if (args.Contains("--smoke-meta-empty-pages"))
                    window.Loaded += delegate { window.SmokeMetaDialog(true, true); };
                if (args.Contains("--smoke-meta-pages"))
                    window.Loaded += delegate { window.SmokeMetaDialog(true, false); };
                if (args.Contains("--smoke-meta-data"))
                    window.Loaded += delegate { window.SmokeMetaDialog(false, false); };
                if (args.Contains("--smoke-browser-observation-dialog"))
                    window.Loaded += delegate { window.SmokeBrowserObservationDialog(); };
                if (args.Contains("--smoke-youtube-library"))
                    window.Loaded += delegate { window.SmokeYouTubeLibrary(); };
                // The general screenshot is skipped when a dialog or picker flag is present, so a
                // smoke run captures at most one of them.
                if (args.Contains("--smoke-test") && !args.Contains("--smoke-picker") && !args.Contains("--smoke-youtube-library") && !args.Contains("--smoke-browser-observation-dialog") && !args.Contains("--smoke-meta-pages") && !args.Contains("--smoke-meta-data") && !args.Contains("--smoke-meta-empty-pages"))
                    window.Loaded += async delegate {
                        // The 1.5-second wait gives fixture content time to settle before capture.
                        if (visualFixture != null) await Task.Delay(1500);
                        // Idle priority runs the capture after pending layout and render work, so
                        // the bitmap shows the finished frame.
                        window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate {
                        window.UpdateLayout();
                        RenderTargetBitmap image = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                        image.Render(window);
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(image));
                        // For example "--view=Month Grid" gives "app-smoke-month-grid.png", and
                        // any size flag turns it into "app-smoke-month-grid-1280x720.png" for a
                        // 1280 by 720 window.
                        string outputName = smokeView == null ? "app-smoke-test.png" : "app-smoke-" + smokeView.Substring(7).Replace(" ", "-").ToLowerInvariant() + ".png";
                        if (smokeSize != null || argWidth != null || argHeight != null)
                            outputName = Path.GetFileNameWithoutExtension(outputName) + "-" + (int)window.Width + "x" + (int)window.Height + ".png";
                        string outputDirectory = visualFixture == null ? AppDomain.CurrentDomain.BaseDirectory : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-artifacts");
                        // The output folder is created when missing, because the fixture case
                        // writes into a subfolder.
                        Directory.CreateDirectory(outputDirectory);
                        using (FileStream stream = File.Create(Path.Combine(outputDirectory, outputName))) encoder.Save(stream);
                        window.Close();
                        }));
                    };
                // Blocks on the dispatcher loop until the main window closes.
                int result = app.Run(window);
                // A test hook that failed set the exit code to 1, and that value replaces Run's
                // result.
                if (Environment.ExitCode != 0) result = Environment.ExitCode;
                // Released on the Main thread that acquired the mutex.
                if (appInstance != null) { appInstance.ReleaseMutex(); appInstance.Dispose(); }
                return result;
            }
            catch (Exception ex)
            {
                // Only plain and update-health launches record the crash, but every failure writes
                // its full text to a temp file, shows the message and returns 1.
                if (args.Length == 0 || args[0] == "--update-health") IssueReports.RememberCrash(ex);
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "M-M-startup-error.txt"), ex.ToString());
                UiNotice.Show(ex.Message, "M&M needs attention", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
    }
}
