/*
 * Builds the workspace switcher menu and some window chrome. CalendarWorkspaceName works out a
 * display name for a workspace, first from connected account identities and then from learned
 * Facebook schedule data. WorkspaceMenu uses that name, plus an avatar lookup chain, to build one
 * row for each other workspace, and each row's click goes through SwitchCreatorWorkspace.
 * MidnightMenu and MenuDivider give menus a flat themed template: MidnightMenu caches one shared
 * MenuItem style in flatMenuItemStyle and copies brushes into the menu's resources each time it
 * opens. SwitchCreatorWorkspace uses switchingWorkspace as a re-entrancy flag and restores the
 * previous selection if saving fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Web;
using QRCoder;
using System.Windows.Shell;

namespace SolleRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Combines the workspace name with an account name when one can be found. For example, "My
        /// workspace" with account "Channel A" gives "Channel A", "Studio" with account "Channel A"
        /// gives "Studio (Channel A)", and "Studio" with no account gives "Studio".
        /// </summary>
        private string CalendarWorkspaceName(Workspace workspace)
        {
            // A custom, non-blank name is returned at once, so no identity or cache lookups
            // happen.
            if (workspace.Name != "My workspace" && !String.IsNullOrWhiteSpace(workspace.Name)) return workspace.Name;

            string account = null;
            try
            {
                // In demo mode only the current workspace (Wid) gets an identity, from
                // ConnectedIdentity. Otherwise the stored YouTube identity is used, and the
                // WorkspaceId check below ignores one that belongs to another workspace.
                AccountIdentity loaded = demo ? (workspace.Id == Wid ? ConnectedIdentity() : null) : AccountConnections.GetIdentity(workspace.Id, "YouTube");
                if (loaded != null && loaded.WorkspaceId == workspace.Id) account = loaded.DisplayName;
                // The Meta and TikTok fallbacks take no workspace id, so they are tried only for
                // the current workspace.
                if (String.IsNullOrWhiteSpace(account) && workspace.Id == Wid)
                {
                    MetaReadIdentity meta = MetaIdentity();
                    if (meta != null) account = meta.PageName;
                    if (String.IsNullOrWhiteSpace(account))
                    {
                        TikTokAccountIdentity tiktok = TikTokIdentity();
                        if (tiktok != null) account = tiktok.DisplayName;
                    }
                }
            }
            catch (InvalidOperationException) { }

            // The Facebook fallback runs only outside demo mode and only when StudioConfirmation
            // returns a record for this workspace.
            if (String.IsNullOrWhiteSpace(account) && !demo && StudioConfirmation(workspace.Id, "Facebook") != null)
            {
                try
                {
                    List<string> pages = EmbeddedPlannerCache.SignedInRows(workspace.Id).Where(row => row.Platform == "Facebook")
                        .Select(row => row.AccountId).Distinct().ToList();
                    // The name is used only if the signed-in Facebook rows share exactly one
                    // distinct account id. With zero or several pages there is no single name to
                    // pick, so account stays empty.
                    if (pages.Count == 1)
                    {
                        NativeScheduleBatch learned = NativeScheduleObservations.LoadAll(workspace.Id, "Facebook")
                            .FirstOrDefault(batch => batch.AccountId == pages[0]);
                        if (learned != null) account = learned.AccountName;
                    }
                }
                catch (IOException) { }
                catch (CryptographicException) { }
                catch (InvalidOperationException) { }
            }

            if (String.IsNullOrWhiteSpace(account)) return workspace.Name;
            // Repeats the account name alone when the workspace is unnamed or already has that
            // name, which avoids text like "Channel A (Channel A)".
            return workspace.Name == "My workspace" || workspace.Name == account ? account : workspace.Name + " (" + account + ")";
        }

        /// <summary>
        /// Draws a 1-pixel line through a bare Border template. Its "Mmm.Border" brush resolves
        /// from the resources that MidnightMenu's Opened handler fills in. It takes no hit tests or
        /// focus, so mouse and keyboard skip over it.
        /// </summary>
        private static System.Windows.Controls.Separator MenuDivider()
        {
            var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Mmm.Border");
            border.SetValue(FrameworkElement.HeightProperty, 1.0);
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            return new System.Windows.Controls.Separator
            {
                Template = new ControlTemplate(typeof(System.Windows.Controls.Separator)) { VisualTree = border },
                Height = 1, MinHeight = 0, Margin = new Thickness(10, 4, 10, 4), Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch, IsHitTestVisible = false, Focusable = false
            };
        }

        private System.Windows.Controls.ContextMenu MidnightMenu(double width)
        {
            // The Bind calls theme the menu control itself. The template below draws from the
            // "Mmm." keys that are filled in when the menu opens.
            var menu = new System.Windows.Controls.ContextMenu { MinWidth = width, FontFamily = BrandFont("Inter"), FontSize = 13, Padding = new Thickness(4) };
            ThemeResources.Bind(menu, Control.BackgroundProperty, "Surface");
            ThemeResources.Bind(menu, Control.ForegroundProperty, "Text");
            ThemeResources.Bind(menu, Control.BorderBrushProperty, "Border");
            var panel = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            panel.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Mmm.Surface");
            panel.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Mmm.Border");
            panel.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
            panel.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(6));
            panel.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(4));
            panel.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            menu.Template = new ControlTemplate(typeof(System.Windows.Controls.ContextMenu)) { VisualTree = panel };
            // The MenuItem style is built on the first call and then shared by every menu this
            // window creates.
            if (flatMenuItemStyle == null)
            {
                var row = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                row.Name = "row";
                // The row's background follows the item's own Background until the highlight
                // trigger sets it directly.
                row.SetBinding(System.Windows.Controls.Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
                row.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(4));
                row.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(10, 6, 10, 6));
                var text = new FrameworkElementFactory(typeof(ContentPresenter));
                text.SetValue(ContentPresenter.ContentSourceProperty, "Header");
                row.AppendChild(text);
                var template = new ControlTemplate(typeof(System.Windows.Controls.MenuItem)) { VisualTree = row };
                var highlight = new Trigger { Property = System.Windows.Controls.MenuItem.IsHighlightedProperty, Value = true };
                // The setter targets the element named "row", so only the rounded row turns the
                // accent colour on highlight.
                highlight.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, new DynamicResourceExtension("Mmm.Accent"), "row"));
                highlight.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Mmm.AccentText")));
                template.Triggers.Add(highlight);
                flatMenuItemStyle = new Style(typeof(System.Windows.Controls.MenuItem));
                flatMenuItemStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Mmm.Text")));
                flatMenuItemStyle.Setters.Add(new Setter(Control.TemplateProperty, template));
            }
            // Reads the current theme brushes on every open, so a theme change made while the menu
            // was closed shows the next time it opens. The template's resource references then
            // update live.
            menu.Opened += (s, e) => { foreach (string key in new[] { "Surface", "Border", "Text", "Accent", "AccentText" }) menu.Resources["Mmm." + key] = AppearancePreferences.Brush(key); };
            // Keying the style by type applies it to every MenuItem in this menu without setting
            // it on each item.
            menu.Resources[typeof(System.Windows.Controls.MenuItem)] = flatMenuItemStyle;
            return menu;
        }

        private void SwitchCreatorWorkspace(string id)
        {
            // Does nothing if the target is already current or a switch is already under way.
            if (id == Wid || switchingWorkspace) return;
            Guard(delegate
            {
                switchingWorkspace = true;
                string previousWorkspace = Wid;
                try
                {
                    // Stops the pending Meta read and the supporters work before the selection
                    // changes, so they do not run on against the new workspace.
                    pendingMetaRead.Cancel(); StopSupporters(false); state.SelectWorkspace(id);
                    try { Save(); }
                    catch { state.SelectWorkspace(previousWorkspace); throw; }
                    // Rebuilds the shell only after a successful save, with the imported-group
                    // selection and preview cleared first.
                    selectedImportedGroup = null; CloseActivePreview(); BuildShell();
                }
                finally { switchingWorkspace = false; }
            });
        }

        private System.Windows.Controls.ContextMenu WorkspaceMenu()
        {
            // Replaces MidnightMenu's template with a scrolling one, so a long workspace list
            // scrolls within the 420 height limit.
            var menu = MidnightMenu(270); menu.MaxHeight = 420;
            var scrollPanel = new FrameworkElementFactory(typeof(ScrollViewer));
            scrollPanel.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            scrollPanel.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            scrollPanel.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            var menuPanel = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            menuPanel.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Mmm.Surface");
            menuPanel.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Mmm.Border");
            menuPanel.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new Thickness(1));
            menuPanel.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(8));
            menuPanel.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(6));
            menuPanel.AppendChild(scrollPanel);
            menu.Template = new ControlTemplate(typeof(System.Windows.Controls.ContextMenu)) { VisualTree = menuPanel };
            // The current workspace is left out, so every row is a switch target.
            foreach (Workspace item in state.Workspaces.Where(w => w.Id != Wid))
            {
                var id = item.Id;
                string name = CalendarWorkspaceName(item);
                var row = new DockPanel { MinHeight = 38 };
                string photo = null;
                // Photo lookup chain: the YouTube avatar for this workspace, then the studio photo
                // cache, then the embedded planner photo when Facebook is confirmed. Demo mode
                // stops after the first step, which is itself skipped in demo.
                try { AccountIdentity loaded = demo ? null : AccountConnections.GetIdentity(id, "YouTube"); if (loaded != null && loaded.WorkspaceId == id) photo = loaded.AvatarUrl; }
                catch (InvalidOperationException) { }
                if (!demo && String.IsNullOrWhiteSpace(photo)) photo = CreatorPhotoCache.StudioPhoto(id);
                if (!demo && String.IsNullOrWhiteSpace(photo) && StudioConfirmation(id, "Facebook") != null) photo = EmbeddedPlannerCache.CreatorPhoto(id, EmbeddedPlannerCache.SignedInRows(id));
                var avatar = CreatorAvatar(name, photo, 32, id);
                avatar.Margin = new Thickness(0, 0, 10, 0);
                DockPanel.SetDock(avatar, Dock.Left);
                row.Children.Add(avatar);
                var label = Text(name, 13, Ink, true);
                // Menu row labels follow the enclosing menu item's foreground.
                label.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.MenuItem), 1) });
                label.VerticalAlignment = VerticalAlignment.Center;
                // Long names are cut off with an ellipsis at 185 pixels, and the tooltip on the
                // item shows the full name.
                label.TextWrapping = TextWrapping.NoWrap; label.TextTrimming = TextTrimming.CharacterEllipsis; label.MaxWidth = 185;
                row.Children.Add(label);
                var direct = new System.Windows.Controls.MenuItem { Header = row, ToolTip = name };
                AutomationProperties.SetName(direct, "Switch to " + name);
                direct.Click += (s, e) => SwitchCreatorWorkspace(id);
                menu.Items.Add(direct);
            }
            // The divider is added only when at least one workspace row exists, so an empty list
            // does not start with a stray line.
            if (menu.Items.Count > 0) menu.Items.Add(MenuDivider());
            if (!demo)
            {
                var usage = new System.Windows.Controls.MenuItem();
                Action refreshUsage = () => usage.Header = DraftUsageMenuHeader(usage);
                // The usage header is computed when the menu is built and again on every open, so
                // the figures stay current.
                refreshUsage(); menu.Opened += (s, e) => refreshUsage(); usage.Click += (s, e) => Guard(delegate { ShowPage(BillingPage); });
                // Inserted at index 0, so it sits above the workspace rows even though it is
                // created after them.
                menu.Items.Insert(0, usage);
            }
            var add = new System.Windows.Controls.MenuItem { Header = "+  Add creator" };
            add.Click += (s, e) => Guard(NewWorkspace); menu.Items.Add(add);
            var manage = new System.Windows.Controls.MenuItem { Header = "Manage current accounts" };
            manage.Click += (s, e) => Guard(delegate { ShowPage("Accounts"); }); menu.Items.Add(manage);
            return menu;
        }

        /// <summary>
        /// When nothing is busy, every destination is allowed. While busy, only a background read
        /// permits the listed pages. For example, ("Calendar", true, true) gives true, ("Calendar",
        /// true, false) gives false, and ("Settings", true, true) gives false.
        /// </summary>
        public static bool CanNavigateDuringOperation(string destination, bool operationBusy, bool backgroundRead)
        {
            if (!operationBusy) return true;
            return backgroundRead && new[] { "Overview", "Calendar", "Master Calendar", "Video inbox", "Supporters", "Analytics", "Command Center", "Accounts", BillingPage, "Activity" }.Contains(destination);
        }

        /// <summary>
        /// Side effect: each call replaces the sidebarMark field with the newly created image.
        /// </summary>
        private StackPanel BrandLockup(double markHeight, double nameSize, double subtitleSize)
        {
            StackPanel lockup = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            sidebarMark = new Image { Source = NativeBrand.Symbol(), Height = markHeight, Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
            lockup.Children.Add(sidebarMark);
            lockup.Children.Add(new TextBlock
            {
                Text = "M I D N I G H T",
                FontFamily = BrandFont("Inter"), FontSize = nameSize,
                FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 2, 0, 3)
            });
            lockup.Children.Add(new TextBlock
            {
                Text = "M E D I A  M A N A G E R",
                FontFamily = BrandFont("Inter"), FontSize = subtitleSize,
                Foreground = Hex("#C3D0E0"), TextAlignment = TextAlignment.Center
            });
            return lockup;
        }

        private static System.Windows.Media.DrawingBrush ContourPaper(string surface, string stroke, bool sidebar, bool titleBar)
        {
            // Picks one region of a shared canvas whose sidebar is 249 wide and title bar is 32
            // high. For example, sidebar=false and titleBar=true gives the rect (249, 0, 1305,
            // 32), the title bar strip to the right of the sidebar.
            var clip = new Rect(sidebar ? 0 : 249, titleBar ? 0 : 32, sidebar ? 249 : 1305, titleBar ? 32 : 980);
            var drawing = new DrawingGroup { ClipGeometry = new RectangleGeometry(clip) };
            var pen = new Pen(new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(stroke)), 1.0);
            using (var context = drawing.Open())
            {
                context.DrawRectangle(new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(surface)), null, clip);
                // The same contour line set is drawn in full each time, and the clip geometry
                // keeps only the part inside this region.
                foreach (var line in sidebar ? SidebarLines : WorkspaceLines) context.DrawGeometry(null, pen, Geometry.Parse(line));
            }
            // Setting Viewbox to the clip rect in absolute units maps just that region onto the
            // target, so the separate brushes line up as one continuous pattern. Freezing makes
            // the brush immutable.
            var brush = new System.Windows.Media.DrawingBrush(drawing) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = clip, Stretch = System.Windows.Media.Stretch.Fill };
            brush.Freeze(); return brush;
        }
    }
}
