using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Media.Imaging;

namespace SolleRia
{
    /// <summary>
    /// The creator's profile photo as read from a signed-in studio, kept per workspace, and the
    /// decoded photos shown in avatars.
    /// </summary>
    internal sealed class CreatorPhotoCache
    {
        internal static readonly CreatorPhotoCache Shared = new CreatorPhotoCache();
        private static readonly object gate = new object();
        private readonly ConcurrentDictionary<string, Task<BitmapSource>> photos = new ConcurrentDictionary<string, Task<BitmapSource>>();

        private sealed class Entry
        {
            public string Platform { get; set; }
            public long Generation { get; set; }
            public string Owner { get; set; }
            public string Photo { get; set; }
        }

        private static string PathFor(string workspace) { return Path.Combine(Store.DataDirectory, "creator-photos", Uri.EscapeDataString(workspace) + ".json"); }

        /// <summary>
        /// Records the studio owner's photo for the workspace. Only an https address read in a
        /// live studio session (generation other than 0) is kept.
        /// </summary>
        internal static void SaveStudioPhoto(string workspace, string platform, long generation, string owner, string photo)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(workspace) || generation == 0L || string.IsNullOrWhiteSpace(owner) || !Uri.TryCreate(photo, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) return;
            string file = PathFor(workspace);
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, new JavaScriptSerializer().Serialize(new Entry { Platform = platform, Generation = generation, Owner = owner, Photo = photo }));
            }
        }

        /// <summary>
        /// The saved photo address, or null when none was saved or the studio session it came
        /// from has since ended.
        /// </summary>
        internal static string StudioPhoto(string workspace)
        {
            if (string.IsNullOrWhiteSpace(workspace)) return null;
            string file = PathFor(workspace);
            Entry entry;
            lock (gate)
            {
                if (!File.Exists(file)) return null;
                try { entry = new JavaScriptSerializer().Deserialize<Entry>(File.ReadAllText(file)); }
                catch (ArgumentException) { return null; }
                catch (InvalidOperationException) { return null; }
            }
            if (entry == null || entry.Generation == 0L || StudioCalendarCache.Generation(workspace, entry.Platform) != entry.Generation) return null;
            return entry.Photo;
        }

        /// <summary>
        /// Downloads and decodes a photo once per workspace and address; a failed download gives
        /// null and is tried again next time.
        /// </summary>
        internal Task<BitmapSource> Get(string workspace, Uri uri)
        {
            if (uri == null || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return Task.FromResult<BitmapSource>(null);
            string key = workspace + "|" + uri.AbsoluteUri;
            var task = photos.GetOrAdd(key, _ => Download(uri));
            task.ContinueWith(done => { if (done.Result == null) photos.TryRemove(key, out _); }, TaskScheduler.Default);
            return task;
        }

        private static async Task<BitmapSource> Download(Uri uri)
        {
            try
            {
                byte[] data;
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 4 * 1024 * 1024 }) data = await client.GetByteArrayAsync(uri).ConfigureAwait(false);
                var bitmap = new BitmapImage();
                using (var stream = new MemoryStream(data)) { bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = stream; bitmap.EndInit(); }
                bitmap.Freeze();
                return bitmap;
            }
            catch (HttpRequestException) { return null; }
            catch (TaskCanceledException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (IOException) { return null; }
        }
    }
}
