/*
 * Asynchronously reports whether the value read for "state" has its matches flag set.
 */
using System;
using System.Threading.Tasks;


namespace SolleRia
{
	public partial class MainWindow
	{
		private sealed partial class EmbeddedTikTokCaptionWriter
		{
			private async Task<bool> HasMatchesAsync()
			{
				State state = await Read("state", null);
				// A null state counts as no matches instead of throwing.
				return state != null && state.matches;
			}
		}
	}
}
