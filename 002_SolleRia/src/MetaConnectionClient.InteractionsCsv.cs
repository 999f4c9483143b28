using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SolleRia
{
    public sealed partial class MetaConnectionClient
    {
        /// <summary>
        /// Writes the interactions of a Meta read, one row per published Facebook and Instagram
        /// post with its views, likes and comments, to the workspace's interactions CSV in the data
        /// root. A count Meta did not report is left empty. Returns the file's path.
        /// </summary>
        internal string WriteInteractionsCsv(string workspace, MetaReadSnapshot snapshot)
        {
            string path = Path.Combine(root, "meta-interactions-" + Key(workspace) + ".csv");
            var lines = new List<string> { "Platform,Post id,Published (UTC),Views,Likes,Comments,Link" };
            foreach (MetaReadCollection<MetaObservedPost> read in new[] { snapshot.FacebookPublished, snapshot.InstagramPublished })
                foreach (MetaObservedPost post in read == null || read.Items == null ? new List<MetaObservedPost>() : read.Items)
                    lines.Add(string.Join(",", new[] { post.Platform, post.Id,
                        post.PublishedUtc.HasValue ? post.PublishedUtc.Value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) : "",
                        Count(post.Views), Count(post.Likes), Count(post.Comments), post.Permalink }.Select(CsvField)));
            Directory.CreateDirectory(root);
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));
            return path;
        }

        static string Count(long? value) { return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : ""; }

        /// <summary>Quotes a field holding a comma, quote or line break, doubling its quotes.</summary>
        static string CsvField(string value)
        {
            value = value ?? "";
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
