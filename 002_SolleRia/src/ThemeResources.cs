/*
 * Turns a fixed hex palette into frozen brushes for Light or Dark mode and swaps them into the
 * application's merged dictionaries. Elements and styles refer to those brushes by key through
 * resource references, so a later Apply recolors them without rebinding. Contrast scores a
 * foreground and background pair from hex colors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolleRia {
    public static class ThemeResources {
        public static readonly string[] Modes = { "Light", "Dark" };
        /// <summary>
        /// Only dictionaries built by Create carry this key, which is how Apply finds earlier theme
        /// dictionaries to remove.
        /// </summary>
        const string Marker = "Mmm.Theme.Marker";
        /// <summary>
        /// Mode matching is ordinal and case-sensitive, so "dark" or null throws. Both modes return
        /// the same keys, and Accent, AccentText, Sidebar and SidebarText keep the same color in
        /// both.
        /// </summary>
        public static IDictionary<string, string> Palette(string mode) {
            if (!Modes.Contains(mode)) throw new ArgumentException("Choose Light or Dark.");
            bool dark = mode == "Dark";
            return new Dictionary<string, string>(StringComparer.Ordinal) {
                {"Background",dark?"#111827":"#FAFBFC"}, {"Surface",dark?"#192334":"#FFFFFF"},
                {"ChoiceHover",dark?"#354865":"#EEF4E3"}, {"ChoiceSelected",dark?"#29443B":"#EEF6DB"},
                {"SurfaceAlt",dark?"#223047":"#F0F3F7"}, {"Text",dark?"#EDF2F8":"#142137"},
                {"Muted",dark?"#B7C3D5":"#52647D"}, {"Border",dark?"#506078":"#CBD5E1"},
                {"Accent","#CBF755"}, {"AccentText","#142137"}, {"Sidebar","#101F35"},
                {"SidebarText","#EDF2F8"}, {"Success",dark?"#7FE0B6":"#006C49"},
                {"Warning",dark?"#FFD17A":"#865100"}, {"Danger",dark?"#FFAFB9":"#A8233F"},
                {"Focus",dark?"#CBF755":"#466A0B"}
            };
        }
        public static ResourceDictionary Create(string mode) {
            var result = new ResourceDictionary();
            result[Marker] = mode;
            foreach (var pair in Palette(mode)) {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pair.Value));
                // Frozen brushes are immutable and can be shared across every element that
                // references them.
                brush.Freeze();
                // A palette key such as "Text" is stored as "Mmm.Text", the form that Bind,
                // SetButtonSelection and the control styles reference.
                result["Mmm." + pair.Key] = brush;
            }
            result["Mmm.Mode"] = mode;
            return result;
        }
        public static void Apply(Application application, string mode) {
            if (application == null) throw new ArgumentNullException("application");
            // Throws when called off the application's dispatcher thread, because Resources
            // belongs to that thread.
            application.Dispatcher.VerifyAccess();
            var replacement = Create(mode);
            var merged = application.Resources.MergedDictionaries;
            // Walking backwards keeps RemoveAt from shifting entries not yet checked, and it
            // removes every earlier theme dictionary. The replacement is added last.
            for (int i = merged.Count - 1; i >= 0; i--)
                if (merged[i].Contains(Marker)) merged.RemoveAt(i);
            merged.Add(replacement);
        }
        public static void Bind(FrameworkElement element, DependencyProperty property, string token) {
            // Tokens are checked against the Light palette. Both modes share the same keys, so
            // validity does not depend on the active mode.
            if (!Palette("Light").ContainsKey(token))
                throw new ArgumentException("Unknown theme token.");
            element.SetResourceReference(property, "Mmm." + token);
        }
        public static void SetButtonSelection(Button button, bool selected) {
            object background = selected ? "Mmm.Accent" : "Mmm.Surface";
            object foreground = selected ? "Mmm.AccentText" : "Mmm.Text";
            // The high-contrast check runs only at call time, so the button keeps whichever key
            // set applied then until this is called again.
            if (SystemParameters.HighContrast) {
                background = selected ? SystemColors.HighlightBrushKey : SystemColors.ControlBrushKey;
                foreground = selected ? SystemColors.HighlightTextBrushKey : SystemColors.ControlTextBrushKey;
            }
            button.SetResourceReference(Control.BackgroundProperty, background);
            button.SetResourceReference(Control.ForegroundProperty, foreground);
        }
        public static ResourceDictionary CreateControlStyles() {
            var result = new ResourceDictionary();
            var input = new Style(typeof(TextBox));
            // Dynamic references let these styles follow a later Apply instead of holding the
            // brushes from the time of creation.
            input.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Mmm.Surface")));
            input.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Mmm.Text")));
            input.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("Mmm.Border")));
            input.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            input.Setters.Add(new Setter(Control.FontSizeProperty, 12d));
            input.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(9, 7, 9, 7)));
            result["Mmm.Input"] = input;
            var label = new Style(typeof(TextBlock));
            label.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Mmm.Text")));
            label.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12d));
            result["Mmm.Label"] = label;
            return result;
        }
        /// <summary>
        /// Linearizes each sRGB channel, weights it into relative luminance, and returns (lighter +
        /// 0.05) / (darker + 0.05). The order of the arguments does not matter. For example,
        /// "#FFFFFF" on "#000000" gives luminances 1 and 0, so 1.05 / 0.05 = 21, while identical
        /// colors give 1.
        /// </summary>
        public static double Contrast(string foreground, string background) {
            double Luminance(Color color) {
                Func<byte,double> channel = value => {
                    double normal = value / 255.0;
                    return normal <= 0.04045 ? normal / 12.92 : Math.Pow((normal + 0.055) / 1.055, 2.4);
                };
                return 0.2126 * channel(color.R) + 0.7152 * channel(color.G) + 0.0722 * channel(color.B);
            }
            var a = Luminance((Color)ColorConverter.ConvertFromString(foreground));
            var b = Luminance((Color)ColorConverter.ConvertFromString(background));
            return (Math.Max(a,b) + 0.05) / (Math.Min(a,b) + 0.05);
        }
    }
    /// <summary>
    /// Holds settable properties only. Nothing here checks SchemaVersion, Culture or whether
    /// Strings is null.
    /// </summary>
    public sealed class LanguagePackage {
        public int SchemaVersion { get; set; }
        public string Culture { get; set; }
        public string NativeName { get; set; }
        public Dictionary<string,string> Strings { get; set; }
    }
}
