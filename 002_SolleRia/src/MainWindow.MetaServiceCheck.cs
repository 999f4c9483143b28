/*
 * Checks only that the configured Meta service is reachable. It loads and validates the workspace
 * configuration, then calls CheckServiceAsync without any Facebook or Instagram account.
 * ReadMetaAsync routes here in demonstration mode.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SolleRia
{
    public partial class MainWindow
    {
        private async void CheckMeta()
        {
            var config = MetaConnectionSettings.LoadConfig(Wid);
            if (config == null)
            {
                Notify("Meta is not configured.");
                return;
            }

            // A validation failure shows its message and stops before any network call.
            try { MetaConnectionClient.ValidateConfiguration(config); }
            catch (Exception ex) { UiNotice.Show(this, ex.Message, "Meta service setup"); return; }

            var status = new TextBlock
            {
                Text = "Reachable. No Facebook or Instagram consent is required.",
                Foreground = Muted,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0)
            };

            var result = await MetaOperation<Dictionary<string, object>>(
                "Check Meta service",
                "Checking service availability only. This does not connect or verify a Meta account.",
                _ => MetaConnectionClient.CheckServiceAsync(config));

            // Any non-null result counts as reachable. A null result adds nothing further here.
            if (result != null)
            {
                status.Text = "Service reachable. Account sign-in and permissions are not verified.";
                Notify(status.Text);
            }
        }
    }
}
