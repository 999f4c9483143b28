using System.Collections.Generic;

namespace SolleRia
{
    /// <summary>
    /// The desktop tools' plugin list, as /api/codex-plugin/catalog returns it.
    /// </summary>
    public sealed class DesktopCatalog
    {
        public List<DesktopCatalogPlugin> installed { get; set; }
    }

    public sealed class DesktopCatalogPlugin
    {
        public string pluginId { get; set; }
        public bool installed { get; set; }
        public bool enabled { get; set; }
    }
}
