/*
 * Keeps the app's UI text and light/dark appearance. LocalizationCatalog holds language packages
 * keyed by culture and starts with a built-in English reference. A package is loaded from a
 * size-limited JSON file, checked against that reference's keys and placeholders, and stored as a
 * copy; Text looks a key up in the selected culture, then in en-US. AppearancePreferences keeps a
 * static Light/Dark mode, saves it to appearance.txt in Store.DataDirectory, and registers class
 * handlers once. Those handlers set focus styles and sizing on loaded elements and, in Dark mode,
 * swap hard-coded light colors for semantic palette brushes; switching back to Light walks open
 * windows to undo those swaps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolleRia
{
    public sealed class LocalizationCatalog
    {
        /// <summary>
        /// Raised only by Select, and also when the culture already selected is chosen again.
        /// </summary>
        public event EventHandler Changed;
        /// <summary>
        /// Keys ignore case, so "EN-us" finds the en-US entry; Select then stores the package's own
        /// Culture spelling, which Text and CultureInfo use from then on.
        /// </summary>
        private readonly Dictionary<string, LanguagePackage> packages = new Dictionary<string, LanguagePackage>(StringComparer.OrdinalIgnoreCase);
        public string Culture { get; private set; }
        /// <summary>
        /// The English entry must exist: Text falls back to the "en-US" key, and the constructor
        /// selects it first. Installing another en-US package replaces this entry, but Validate
        /// still compares against a fresh English().
        /// </summary>
        public LocalizationCatalog()
        {
            var english = English();
            packages.Add(english.Culture, english);
            Culture = english.Culture;
        }
        public IEnumerable<LanguagePackage> Available
        {
            // Each package is cloned, so callers cannot change the catalog's dictionaries through
            // the returned list.
            get { return packages.Values.Select(Clone).OrderBy(p => p.Culture).ToList(); }
        }
        /// <summary>
        /// Builds a new instance on every call. Its key set and its placeholders, such as {0} in
        /// review.sampled and {0},{1} in batch.progress, are the reference that Validate requires
        /// every package to match.
        /// </summary>
        public static LanguagePackage English()
        {
            return new LanguagePackage
            {
                SchemaVersion = 1,
                Culture = "en-US",
                NativeName = "English",
                Strings = new Dictionary<string, string>
                {
                    {"nav.overview","Studio Overview"},{"nav.library","Video Library"},{"nav.scheduler","Visual Scheduler"},{"nav.master","Master Calendar"},
                    {"nav.analytics","Analytics"},{"nav.command","Command Center"},{"nav.settings","Settings"},{"nav.accounts","Accounts"},{"nav.activity","Activity"},
                    {"action.done","Done"},{"action.cancel","Cancel"},{"action.save","Save"},{"action.refresh","Refresh status"},{"action.addVideos","Add videos"},
                    {"action.browse","Browse"},{"action.next","Next"},{"action.previous","Previous"},{"action.today","Today"},{"action.close","Close"},
                    {"action.connect","Connect account"},{"action.disconnect","Disconnect from this app"},{"appearance.title","Appearance & language"},
                    {"appearance.theme","Theme"},{"appearance.light","Light"},{"appearance.dark","Dark"},{"appearance.language","Language"},
                    {"appearance.scope","Appearance applies to this Windows app, across all creator workspaces."},
                    {"appearance.translationCoverage","Only complete, validated language packages are available."},
                    {"status.prepared","Local plan"},{"status.confirmed","Platform confirmed"},{"status.observed","Observed schedule"},{"status.refresh","Needs refresh"},
                    {"status.processing","Processing"},{"status.failed","Needs attention"},{"status.published","Published"},{"status.uploading","Uploading"},{"status.notConnected","Not connected"},
                    {"calendar.week","Week"},{"calendar.month","Month"},{"calendar.allPlatforms","All platforms"},{"calendar.postingRules","Posting rules"},
                    {"calendar.syncStatus","Sync status"},{"calendar.timezone","Timezone"},{"empty.videos","Add videos to start your library."},
                    {"empty.accounts","Connect your accounts to view their schedules."},{"review.sampled","Reviewed {0} sampled frames. Audio was not reviewed."},
                    {"review.pending","A previous review needs attention. It will not be charged again automatically."},{"batch.progress","{0} / {1} verified"},
                    {"error.language","This language package is incomplete or invalid."},{"error.theme","Choose Light or Dark."}
                }
            };
        }
        /// <summary>
        /// An unknown culture throws ArgumentException, and a null culture makes ContainsKey throw
        /// ArgumentNullException. The handler is copied to a local before it is invoked.
        /// </summary>
        public void Select(string culture)
        {
            if (!packages.ContainsKey(culture)) throw new ArgumentException("Choose an installed, complete language package.");
            Culture = packages[culture].Culture;
            var changed = Changed; if (changed != null) changed(this, EventArgs.Empty);
        }
        /// <summary>
        /// Looks in the current package, then in en-US, and otherwise returns the key in brackets,
        /// e.g. "[missing]". Formatting happens only when arguments are given, so
        /// Text("batch.progress") returns "{0} / {1} verified" as is, while Text("batch.progress",
        /// 3, 10) gives "3 / 10 verified" using the selected culture.
        /// </summary>
        public string Text(string key, params object[] args)
        {
            string value;
            var package = packages[Culture];
            if (!package.Strings.TryGetValue(key, out value) && !packages["en-US"].Strings.TryGetValue(key,out value)) return "["+key+"]";
            return args != null && args.Length > 0 ? string.Format(CultureInfo.GetCultureInfo(Culture), value, args) : value;
        }
        /// <summary>
        /// Validation runs before storing, and a copy is stored, so later edits to the caller's
        /// object do not reach the catalog. A package for an existing culture replaces it.
        /// </summary>
        public void Install(LanguagePackage package)
        {
            Validate(package); packages[package.Culture] = Clone(package);
        }
        public void LoadFile(string path)
        {
            var info = new FileInfo(path);
            // Length is in bytes. The serializer limit below is in characters, and RecursionLimit
            // 8 bounds nesting depth.
            if (!info.Exists || info.Length > 262144) throw new ArgumentException("Language package is missing or exceeds its size limit.");
            var serializer = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 8 };
            // Any failure inside the try, including a failed file read, is reported as invalid
            // JSON. A JSON "null" yields a null package, which Validate rejects.
            LanguagePackage package; try { package = serializer.Deserialize<LanguagePackage>(File.ReadAllText(path, Encoding.UTF8)); } catch { throw new ArgumentException("Language package JSON is invalid."); }
            Install(package);
        }
        /// <summary>
        /// The culture must resolve and be specific and canonical. For example, "fr" fails as
        /// neutral, "en-us" fails because Name is "en-US", and a null culture fails in the
        /// GetCultureInfo catch.
        /// </summary>
        public static void Validate(LanguagePackage p)
        {
            if (p == null || p.SchemaVersion != 1 || string.IsNullOrWhiteSpace(p.NativeName) || p.NativeName.Length > 64 || p.NativeName.Any(char.IsControl) || p.Strings == null) throw new ArgumentException("Invalid language package.");
            CultureInfo culture; try { culture = CultureInfo.GetCultureInfo(p.Culture); } catch { throw new ArgumentException("Invalid language culture."); }
            if (culture.IsNeutralCulture || culture.Name != p.Culture) throw new ArgumentException("Use a specific canonical language culture.");
            var reference = English();
            // Equal counts plus every reference key present means the package has no extra keys
            // either.
            if (p.Strings.Count != reference.Strings.Count || reference.Strings.Keys.Any(k => !p.Strings.ContainsKey(k))) throw new ArgumentException("Language package must translate every reference key exactly.");
            foreach (var pair in p.Strings)
            {
                // Control characters other than \n and \t are rejected, including \r. Angle
                // brackets are rejected anywhere in the text.
                if (string.IsNullOrWhiteSpace(pair.Value) || pair.Value.Length > 2000 || pair.Value.Any(c => char.IsControl(c) && c != '\n' && c != '\t') || pair.Value.Contains("<") || pair.Value.Contains(">")) throw new ArgumentException("Invalid translated text.");
                // Placeholder indices are compared as sorted lists, so reordering is allowed: "{1}
                // of {0}" gives "0|1", the same as "{0} / {1}". Repeating or dropping an index
                // fails.
                if (string.Join("|", Placeholders(reference.Strings[pair.Key])) != string.Join("|", Placeholders(pair.Value))) throw new ArgumentException("Translation placeholders must match the reference.");
                // A trial format with eight arguments (0–7) turns a stray brace or an index above
                // 7 into a FormatException, reported as an invalid format.
                string format = pair.Value; try { string.Format(CultureInfo.InvariantCulture, format, 0,1,2,3,4,5,6,7); } catch { throw new ArgumentException("Invalid translation format."); }
            }
        }
        /// <summary>
        /// Captures the index digits of {n} or {n,align:format}. The lookarounds skip escaped
        /// braces, so "{{0}}" yields no placeholder.
        /// </summary>
        private static IEnumerable<string> Placeholders(string text) { return Regex.Matches(text, @"(?<!\{)\{([0-9]+)(?:[^{}]*)\}(?!\})").Cast<Match>().Select(m=>m.Groups[1].Value).OrderBy(x=>x); }
        /// <summary>
        /// The dictionary is copied, not shared. Its values are immutable strings.
        /// </summary>
        private static LanguagePackage Clone(LanguagePackage p) { return new LanguagePackage { SchemaVersion = p.SchemaVersion, Culture = p.Culture, NativeName = p.NativeName, Strings = new Dictionary<string,string>(p.Strings) }; }
    }
    public static class AppearancePreferences
    {
        /// <summary>
        /// Holds "Light" or "Dark"; it is "Light" until Initialize or Select changes it.
        /// </summary>
        public static string Mode { get; private set; }
        static AppearancePreferences() { Mode = "Light"; }
        /// <summary>
        /// Guards the one-time registration, so repeated Initialize calls add no duplicate class
        /// handlers or scrollbar dictionaries.
        /// </summary>
        private static bool registered;
        public static void Initialize(Application application, bool demo, bool dark)
        {
            InterfaceSizing.Initialize(demo);
            // The dark flag wins, demo forces Light, and otherwise the saved file decides.
            Mode = dark ? "Dark" : (demo ? "Light" : Load());
            ThemeResources.Apply(application, Mode);
            application.Resources[SystemParameters.FocusVisualStyleKey] = UiIcons.SharedKeyboardFocusStyle;
            if (!registered)
            {
                application.Resources.MergedDictionaries.Add(ScrollbarResources.Create());
                ScrollbarResources.Register();
                // Passing true for handledEventsToo means elements still get processed when
                // another handler has already marked Loaded handled.
                EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
                EventManager.RegisterClassHandler(typeof(Control), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
                // A ContextMenu's content sits in its own popup tree, so it is themed as a whole
                // when the menu opens.
                EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, new RoutedEventHandler((sender,e)=>ApplyTree(sender as DependencyObject)));
                // Assigns the focus style to each element just before it gains keyboard focus.
                EventManager.RegisterClassHandler(typeof(UIElement), Keyboard.PreviewGotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((sender,e)=>ApplyFocusStyle(e.NewFocus as FrameworkElement)), true);
                registered = true;
            }
        }
        /// <summary>
        /// Leaves elements that use the action focus style alone. Focusable tab-stop controls,
        /// other than Window and ScrollViewer, get the shared style; every other element gets null,
        /// which removes its focus rectangle.
        /// </summary>
        private static void ApplyFocusStyle(FrameworkElement element)
        {
            if (element == null || ReferenceEquals(element.FocusVisualStyle, UiIcons.ActionKeyboardFocusStyle)) return;
            Control control = element as Control;
            bool reusable = control != null && control.Focusable && control.IsTabStop && !(control is Window) && !(control is ScrollViewer);
            element.FocusVisualStyle = reusable ? UiIcons.SharedKeyboardFocusStyle : null;
        }
        public static string Load() { return LoadFrom(Store.DataDirectory); }
        public static string LoadFrom(string directory)
        {
            // A missing or unreadable file, or an unknown value, falls back to "Light".
            try { string mode = File.ReadAllText(Path.Combine(directory, "appearance.txt")).Trim(); return ThemeResources.Modes.Contains(mode) ? mode : "Light"; } catch { return "Light"; }
        }
        /// <summary>
        /// Throws on an unknown mode before anything changes. When persisting, it writes a temp
        /// file and then replaces or moves it over the target; the finally block removes any temp
        /// file left behind. If the write throws, Mode is not changed.
        /// </summary>
        public static void Select(string mode, bool persist)
        {
            if (!ThemeResources.Modes.Contains(mode)) throw new ArgumentException("Choose Light or Dark.");
            if (persist)
            {
                Directory.CreateDirectory(Store.DataDirectory);
                string target = Path.Combine(Store.DataDirectory, "appearance.txt");
                string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temporary, mode);
                try
                {
                    if (File.Exists(target)) File.Replace(temporary, target, null);
                    else File.Move(temporary, target);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            // Dark-mode swaps are set with SetCurrentValue, so applying Light resources alone
            // would not undo them. They are reverted while Mode is still Dark, before the switch.
            if (mode == "Light" && Mode == "Dark" && Application.Current != null)
                foreach (Window window in Application.Current.Windows)
                    RestoreLightTree(window);
            Mode = mode; ThemeResources.Apply(Application.Current, mode);
        }
        /// <summary>
        /// Prefers the application resource "Mmm."+token, and otherwise parses the current mode's
        /// palette value.
        /// </summary>
        public static Brush Brush(string token) { return Application.Current != null && Application.Current.Resources.Contains("Mmm." + token) ? (Brush)Application.Current.Resources["Mmm." + token] : (Brush)new BrushConverter().ConvertFromString(ThemeResources.Palette(Mode)[token]); }
        /// <summary>
        /// In Light mode the hex is used as given. In Dark mode, uppercasing lets "#ffffff" match;
        /// known light colors map to semantic tokens, e.g. "#142137" to Text and "#52647D" to
        /// Muted. Unlisted colors keep their original hex.
        /// </summary>
        public static Brush Neutral(string hex)
        {
            if (Mode != "Dark") return (Brush)new BrushConverter().ConvertFromString(hex);
            string key = (hex ?? "").ToUpperInvariant(); string semantic = null;
            if (key == "#FFFFFF" || key == "WHITE") semantic = "Surface";
            else if (key == "#FAFBFC" || key == "#FAFBFD" || key == "#F8FAFC" || key == "#F6F8FB") semantic = "Background";
            else if (textColors.Contains(key)) semantic = (key == "#142137" || key == "#101F35" || key == "#0E2135" ? "Text" : "Muted");
            else if (key == "#CBD5E1" || key == "#CCD5E0" || key == "#DDE4ED" || key == "#DFE5ED" || key == "#E1E6EE" || key == "#E2E7EF" || key == "#E3E7EE" || key == "#E7EBF1" || key == "#DFE5EE" || key == "#DDE3EC" || key == "#DDE5EE" || key == "#D8E1ED") semantic = "Border";
            else if (key == "#F0F3F7" || key == "#F0F3F9" || key == "#F0F3F8" || key == "#F0F4F8" || key == "#EEF2F7" || key == "#F4F7FB" || key == "#EEF4E3" || key == "#EEF6DB" || key == "#F4F8EC" || key == "#F2F6FC" || key == "#EFF3FA" || key == "#F4F6FA" || key == "#F1F5F9") semantic = "SurfaceAlt";
            // These keys do not overlap the chain above, so this separate if only adds more
            // SurfaceAlt colors.
            if (key == "#F0FAF2" || key == "#E5F7F2" || key == "#E6EDDA" || key == "#E9EEF6" || key == "#ECFBC4" || key == "#EDF9D0" || key == "#EEF1F6" || key == "#EFF2F7" || key == "#F3F6FA" || key == "#F7F9FC" || key == "#FCFDFE" || key == "#FFF0CD" || key == "#FFF1DC") semantic = "SurfaceAlt";
            if (key == "#178B67") semantic = "Success";
            return semantic != null ? Brush(semantic) : (Brush)new BrushConverter().ConvertFromString(hex);
        }
        /// <summary>
        /// The reverse of the dark mapping: an opaque solid color that equals a Dark palette value
        /// becomes the Light palette value of the same token. The match is exact string equality
        /// against "#RRGGBB" in uppercase.
        /// </summary>
        private static Brush LightBrush(Brush value)
        {
            SolidColorBrush brush = value as SolidColorBrush; if (brush == null || brush.Color.A != 255) return value;
            string color = "#" + brush.Color.R.ToString("X2") + brush.Color.G.ToString("X2") + brush.Color.B.ToString("X2");
            var dark = ThemeResources.Palette("Dark"); var light = ThemeResources.Palette("Light");
            foreach (string semantic in new[]{"Background","Surface","SurfaceAlt","Text","Muted","Border","Success","Warning","Danger","Focus"})
                if (dark[semantic] == color) return (Brush)new BrushConverter().ConvertFromString(light[semantic]);
            return value;
        }
        /// <summary>
        /// Returns true if the element or any visual ancestor is a ScrollBar. GetParent throws for
        /// non-visual objects, and those count as not part of a scrollbar.
        /// </summary>
        private static bool ScrollbarPart(DependencyObject element)
        {
            DependencyObject current = element;
            while (current != null)
            {
                if (current is System.Windows.Controls.Primitives.ScrollBar) return true;
                try { current = VisualTreeHelper.GetParent(current); } catch { return false; }
            }
            return false;
        }
        /// <summary>
        /// Skips values that come from an expression or from inheritance, and sets a value only
        /// when both brushes are solid with different colors. SetCurrentValue leaves the property's
        /// value source in place.
        /// </summary>
        private static void ApplyBrush(FrameworkElement element, DependencyProperty property, Brush brush)
        {
            ValueSource source = DependencyPropertyHelper.GetValueSource(element, property);
            if (source.IsExpression || source.BaseValueSource == BaseValueSource.Inherited) return;
            SolidColorBrush current = element.GetValue(property) as SolidColorBrush, replacement = brush as SolidColorBrush;
            if (current != null && replacement != null && current.Color != replacement.Color) element.SetCurrentValue(property, replacement);
        }
        public static void RestoreLightTree(DependencyObject root)
        {
            if (ScrollbarPart(root)) return;
            // Returning before the child loop also skips these elements' subtrees, and scrollbar
            // subtrees as well.
            if (root == null || root is Image || root is System.Windows.Controls.MediaElement || root is System.Windows.Shapes.Shape) return;
            Panel panel = root as Panel; if (panel != null) ApplyBrush(panel, Panel.BackgroundProperty, LightBrush(panel.Background));
            Border border = root as Border; if (border != null) { ApplyBrush(border, Border.BackgroundProperty, LightBrush(border.Background)); ApplyBrush(border, Border.BorderBrushProperty, LightBrush(border.BorderBrush)); }
            TextBlock text = root as TextBlock; if (text != null) ApplyBrush(text, TextBlock.ForegroundProperty, LightBrush(text.Foreground));
            Control control = root as Control; if (control != null) { ApplyBrush(control, Control.BackgroundProperty, LightBrush(control.Background)); ApplyBrush(control, Control.ForegroundProperty, LightBrush(control.Foreground)); ApplyBrush(control, Control.BorderBrushProperty, LightBrush(control.BorderBrush)); }
            // Recurses depth-first over visual children.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) RestoreLightTree(VisualTreeHelper.GetChild(root, i));
        }
        /// <summary>
        /// Records combo boxes already hooked, so a box that loads again subscribes DropDownOpened
        /// only once. The weak keys do not keep boxes alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ComboBox, object> hookedChoices=new System.Runtime.CompilerServices.ConditionalWeakTable<ComboBox, object>();
        private static void OnDropDown(object sender, EventArgs e)
        {
            ComboBox box = sender as ComboBox; if (box == null) return;
            // Runs at Loaded priority, so the popup's content exists by the time it is themed.
            box.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                var popup = box.Template.FindName("PART_Popup", box) as System.Windows.Controls.Primitives.Popup;
                if (popup != null) ApplyTree(popup.Child);
            }));
        }
        /// <summary>
        /// Applies the Loaded logic to each node depth-first, stopping at scrollbar subtrees. The
        /// new RoutedEventArgs has no OriginalSource, so the focus style falls back to the sender.
        /// </summary>
        public static void ApplyTree(DependencyObject root)
        {
            if (root == null || ScrollbarPart(root)) return;
            OnLoaded(root, new RoutedEventArgs());
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) ApplyTree(VisualTreeHelper.GetChild(root, i));
        }
        /// <summary>
        /// Light-theme text colors: the three darkest map to Text and the rest to Muted.
        /// </summary>
        private static readonly HashSet<string> textColors = new HashSet<string>{"#142137","#101F35","#0E2135","#66758C","#52647D","#8190A7","#607085","#596C83","#96A1B2"};
        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyFocusStyle(e.OriginalSource as FrameworkElement ?? sender as FrameworkElement);
            if (ScrollbarPart(sender as DependencyObject)) return;
            // Sizing applies in both modes; only the color remapping below is limited to Dark.
            InterfaceSizing.ApplyElement(sender as DependencyObject);
            if (Mode != "Dark") return;
            FrameworkElement frameworkElement = sender as FrameworkElement;
            if (frameworkElement == null || frameworkElement is System.Windows.Shapes.Shape || frameworkElement is System.Windows.Controls.Image || frameworkElement is System.Windows.Controls.MediaElement) return;
            Panel panel = frameworkElement as Panel;
            if (panel != null) ApplyBrush(panel, Panel.BackgroundProperty, Remap(panel.Background,false));
            Border border = frameworkElement as Border;
            if (border != null) { ApplyBrush(border, Border.BackgroundProperty, Remap(border.Background,false)); ApplyBrush(border, Border.BorderBrushProperty, Remap(border.BorderBrush,false)); }
            TextBlock text = frameworkElement as TextBlock;
            if (text != null)
            {
                ApplyBrush(text, TextBlock.ForegroundProperty, Remap(text.Foreground,true));
                DependencyObject parent = VisualTreeHelper.GetParent(text);
                // Checks up to six visual ancestors. If one has the accent background, the text
                // gets dark #142137 instead of its remapped foreground.
                for (int hops=0; hops<6 && parent!=null; hops++,parent=VisualTreeHelper.GetParent(parent))
                {
                    Control parentControl = parent as Control; Border parentBorder = parent as Border; bool accent = parentControl != null && IsAccent(parentControl.Background) || parentBorder != null && IsAccent(parentBorder.Background);
                    if (accent) { ApplyBrush(text, TextBlock.ForegroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#142137"))); break; }
                }
            }
            ComboBox choiceList = frameworkElement as ComboBox; object hooked;
            if (choiceList != null && !hookedChoices.TryGetValue(choiceList, out hooked)) { hookedChoices.Add(choiceList, new object()); choiceList.DropDownOpened += OnDropDown; }
            Control control = frameworkElement as Control;
            // The accent is tested before the background is remapped. Remapping "#CBF755" through
            // Neutral finds no match, so the accent background stays and its foreground becomes
            // #142137.
            if (control != null) { bool accent=IsAccent(control.Background); ApplyBrush(control, Control.BackgroundProperty, Remap(control.Background,false)); ApplyBrush(control, Control.BorderBrushProperty, Remap(control.BorderBrush,false)); ApplyBrush(control, Control.ForegroundProperty, accent ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#142137")) : Remap(control.Foreground,true)); }
        }
        /// <summary>
        /// Ignores alpha and compares only RGB 203,247,85, which is #CBF755.
        /// </summary>
        private static bool IsAccent(Brush brush) { SolidColorBrush b=brush as SolidColorBrush; return b!=null && b.Color.R==203 && b.Color.G==247 && b.Color.B==85; }
        /// <summary>
        /// Non-solid or translucent brushes are returned unchanged. For backgrounds, dark navy is
        /// kept, because Neutral would map it to Text. For foregrounds, black becomes Text and
        /// white is kept, because Neutral would map it to Surface. Everything else goes through
        /// Neutral, e.g. a #66758C foreground becomes Muted.
        /// </summary>
        private static Brush Remap(Brush brush, bool foreground)
        {
            SolidColorBrush source = brush as SolidColorBrush; if (source == null || source.Color.A != 255) return brush;
            string color = "#" + source.Color.R.ToString("X2") + source.Color.G.ToString("X2") + source.Color.B.ToString("X2");
            if (!foreground && (color == "#101F35" || color == "#0E2135")) return brush;
            if (foreground && color == "#000000") return Brush("Text");
            if (foreground && color == "#FFFFFF") return brush;
            return Neutral(color);
        }
    }
}
