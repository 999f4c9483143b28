namespace SolleRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// "AI & voice settings": the workspace's AI connection, after which the supporter view
        /// shows the provider now chosen.
        /// </summary>
        private void Voice()
        {
            if (demo) return;
            Integrations.Configure(this, state);
            Render();
        }
    }
}
