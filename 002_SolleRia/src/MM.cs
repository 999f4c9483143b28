using System.Resources;

namespace SolleRia
{
    /// <summary>
    /// The app's own string table, looked up by key (MM.Strings.GetString). Its texts are an
    /// embedded resource, "SolleRia.MM.Strings.resources", that this source tree does not hold;
    /// the keys are read through the framework's ResourceManager as they are.
    /// </summary>
    internal static class MM
    {
        internal static readonly ResourceManager Strings = new ResourceManager("SolleRia.MM.Strings", typeof(MM).Assembly);
    }
}
