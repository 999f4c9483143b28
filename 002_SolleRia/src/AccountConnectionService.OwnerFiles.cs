using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia {
	public sealed partial class AccountConnectionService {
		/// <summary>
		/// The uploaded file's name and size for each of the channel's videos. YouTube shows
		/// fileDetails to the channel owner only; videos of another channel are left out, and ids are
		/// read 50 at a time.
		/// </summary>
		public async Task<List<YouTubeOwnerFile>> ReadOwnerFilesAsync(string workspace, IEnumerable<string> ids, CancellationToken cancellation) {
			var vault = LoadVault(workspace);
			if (vault == null || vault.Identity == null) throw new InvalidOperationException("Connect YouTube in Accounts first.");
			var wanted = (ids ?? Enumerable.Empty<string>()).Where(id => Regex.IsMatch(id ?? "", @"\A[A-Za-z0-9_-]{11}\z")).Distinct().ToList();
			var files = new List<YouTubeOwnerFile>();
			for (int i = 0; i < wanted.Count; i += 50) {
				var list = await ApiAsync(workspace, "GET", "videos?part=snippet,fileDetails&id=" + string.Join(",", wanted.Skip(i).Take(50)), null, "read the uploaded file names", cancellation).ConfigureAwait(false);
				DateTime observed = DateTime.UtcNow;
				foreach (var item in Items(list)) {
					var snippet = Map(item, "snippet"); var details = Map(item, "fileDetails");
					if (snippet == null || Text(snippet, "channelId") != vault.Identity.ChannelId) continue;
					long size;
					files.Add(new YouTubeOwnerFile { WorkspaceId = workspace, ChannelId = vault.Identity.ChannelId, RemoteId = Text(item, "id"), Title = Text(snippet, "title"),
						FileName = Text(details, "fileName"), FileSize = long.TryParse(Text(details, "fileSize"), NumberStyles.None, CultureInfo.InvariantCulture, out size) ? size : (long?)null, ObservedUtc = observed });
				}
			}
			return files;
		}
	}

	/// <summary>Reads the channel owner's uploaded file details through the shared account service.</summary>
	public static class YouTubeOwnerFiles {
		public static Task<List<YouTubeOwnerFile>> ReadAsync(string workspace, IEnumerable<string> ids, CancellationToken cancellation) { return AccountConnections.ReadOwnerFilesAsync(workspace, ids, cancellation); }
	}
}
