using System.Windows;

namespace SolleRia
{
    /// <summary>
    /// The WPF application Program starts. Port is the loopback port of the app's local API
    /// (/api/codex-plugin/catalog, /api/ai/status, /api/codex-action/*), which the desktop chat
    /// settings and ChatGPT drafts call; it stays 0 until that API listens, and a call to port 0
    /// gets no answer.
    /// </summary>
    public partial class App : Application
    {
        internal static int Port { get; set; }
    }
}
