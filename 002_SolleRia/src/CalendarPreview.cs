using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SolleRia
{
    /// <summary>
    /// The poster cell of a calendar tile. Its own type lets playback status walk up to it.
    /// </summary>
    public sealed class CalendarPreviewSlot : Border
    {
    }

    /// <summary>
    /// A small placeholder for a post that only opens on its platform, named for screen readers.
    /// </summary>
    public sealed class CalendarMini : Border
    {
        public CalendarMini(string label)
        {
            ToolTip = label;
            AutomationProperties.SetName(this, label);
            Child = new TextBlock { Text = "▶", FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
    }
}
