/*
 * Keeps one process-wide interface size (Standard, Compact or Smaller, scaling by 1.0, 0.90 or
 * 0.85), stores it as a one-line text file, and rescales text and controls in a visual tree to
 * match. Initialize or Select sets Current, and ApplyTree then walks the tree, handing each
 * element to ApplyElement. The first time an element is seen, its unscaled metrics are saved in a
 * weak table keyed by that element. Every later pass scales from those saved values, so switching
 * sizes repeatedly never compounds the scaling.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SolleRia {
/// <summary>Interface size presets, selected by the user and stored in the data directory.</summary>
public static class InterfaceSizing {
    /// <summary>
    /// LoadFrom, Select and SaveTo all accept only exact, case-sensitive matches from this list.
    /// </summary>
    public static readonly string[] Choices = new[] { "Standard", "Compact", "Smaller" };
    /// <summary>
    /// Weak keys let elements be collected normally, and each entry disappears along with its
    /// element.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, Metrics> originals = new System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, Metrics>();
    public static string Current { get; private set; }
    static InterfaceSizing() { Current = "Standard"; }
    /// <summary>
    /// Any value other than Compact or Smaller gives 1.0. For example, a 14pt font becomes 12.6
    /// under Compact.
    /// </summary>
    public static double Scale => Current == "Compact" ? 0.90 : (Current == "Smaller" ? 0.85 : 1.0);
    /// <summary>
    /// Any read failure (missing directory or file, denied access) or any unlisted content falls
    /// back to Standard instead of throwing. Surrounding whitespace is trimmed first.
    /// </summary>
    public static string LoadFrom(string directory) {
        try {
            string value = File.ReadAllText(System.IO.Path.Combine(directory, "interface-size.txt")).Trim();
            return Choices.Contains(value) ? value : "Standard";
        } catch { return "Standard"; }
    }
    /// <summary>
    /// Demo mode ignores any stored choice.
    /// </summary>
    public static void Initialize(bool demo) { Current = demo ? "Standard" : LoadFrom(Store.DataDirectory); }
    public static void Select(string choice, bool persist) {
        if (!Choices.Contains(choice)) throw new ArgumentException("Choose Standard, Compact, or Smaller.");
        // Saving happens before Current changes, so a failed save throws and leaves the previous
        // size in effect.
        if (persist) SaveTo(Store.DataDirectory, choice);
        Current = choice;
    }
    public static void SaveTo(string directory, string choice) {
        if (!Choices.Contains(choice)) throw new ArgumentException("Invalid interface size.");
        Directory.CreateDirectory(directory);
        string destination = System.IO.Path.Combine(directory, "interface-size.txt");
        // A unique temporary name in the same directory keeps concurrent saves apart, and the
        // destination is only touched after the full text is written.
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, choice);
        // The finally block removes the temporary file only if Replace or Move failed and left it
        // behind.
        try {
            if (File.Exists(destination)) File.Replace(temp, destination, null);
            else File.Move(temp, destination);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static void ApplyTree(DependencyObject root) {
        // Images, media and shapes are skipped along with their whole subtrees.
        if (root == null || root is Image || root is MediaElement || root is Shape) return;
        ApplyElement(root);
        for (int child = 0; child < VisualTreeHelper.GetChildrenCount(root); child++) ApplyTree(VisualTreeHelper.GetChild(root, child));
    }
    public static void ApplyElement(DependencyObject root) {
        var framework = root as FrameworkElement;
        if (framework == null) return;
        var text = root as TextBlock;
        var control = root as Control;
        // Panels and other containers are not changed themselves, but ApplyTree still visits their
        // children.
        if (text == null && control == null) return;
        // Title text blocks with these exact strings keep their designed size.
        if (text != null && (text.Text == "M I D N I G H T" || text.Text == "M E D I A  M A N A G E R")) return;
        if (control is Button) {
            var titleButton = System.Convert.ToString(control.ToolTip);
            // Caption buttons are recognised by their tooltip text and left unscaled.
            if (new[] { "Minimize", "Maximize", "Restore", "Close" }.Contains(titleButton)) return;
        }
        Metrics original;
        if (!originals.TryGetValue(root, out original)) {
            original = new Metrics();
            DependencyProperty fontProperty = text != null ? TextBlock.FontSizeProperty : Control.FontSizeProperty;
            var fontSource = DependencyPropertyHelper.GetValueSource(root, fontProperty);
            // A font is recorded only when it is set locally, set by a style, or belongs to a
            // Window. Inherited sizes are left alone so they follow the already-scaled parent and
            // are not scaled twice.
            if (fontSource.BaseValueSource == BaseValueSource.Local || fontSource.BaseValueSource == BaseValueSource.Style
                || fontSource.BaseValueSource == BaseValueSource.DefaultStyle || control is Window) {
                original.HasFont = true;
                original.Font = (double)root.GetValue(fontProperty);
            }
            if (control != null) {
                original.HasControl = true;
                original.Padding = control.Padding;
                original.MinHeight = control.MinHeight;
                original.Height = control.Height;
                original.Width = control.Width;
            }
            originals.Add(root, original);
        }
        double scale = Scale;
        // Fonts have a floor of 10. For example, 10 × 0.85 = 8.5, which becomes 10.
        if (original.HasFont) root.SetValue(text != null ? TextBlock.FontSizeProperty : Control.FontSizeProperty, Math.Max(10, original.Font * scale));
        if (original.HasControl) {
            control.Padding = new Thickness(original.Padding.Left * scale, original.Padding.Top * scale, original.Padding.Right * scale, original.Padding.Bottom * scale);
            if (!(control is Window)) {
                // A MinHeight of 0 stays 0. Otherwise the floor is 24, so 28 × 0.85 = 23.8 becomes
                // 24.
                control.MinHeight = original.MinHeight > 0 ? Math.Max(24, original.MinHeight * scale) : 0;
                bool primary = control is Button || control is ComboBox;
                // An Auto (NaN) height fails the > 0 test and stays automatic. Only explicit
                // heights up to 48 are scaled.
                if (primary && original.Height > 0 && original.Height <= 48) control.Height = Math.Max(24, original.Height * scale);
                // Buttons whose content is a plain string keep their width so their text has room.
                // Other small fixed widths shrink, for example 32 becomes 28.8 under Compact.
                if (primary && original.Width > 0 && original.Width <= 100 && !(control is Button && ((Button)control).Content is string)) control.Width = Math.Max(24, original.Width * scale);
            }
        }
    }
    /// <summary>
    /// HasFont and HasControl mark which of the recorded fields hold real values.
    /// </summary>
    private sealed class Metrics {
        public bool HasFont; public double Font; public Thickness Padding; public double MinHeight; public double Height; public double Width; public bool HasControl;
    }
}
}
