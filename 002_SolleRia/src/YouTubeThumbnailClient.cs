using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SolleRia
{
    /// <summary>
    /// Prepares a custom YouTube thumbnail chosen in an upload form: a copy is kept in the app's
    /// folder under its SHA-256, which the upload later checks before setting it.
    /// </summary>
    static class YouTubeThumbnailClient
    {
        internal sealed class PreparedThumbnail
        {
            public string LocalPath;
            public string Credential;
            public string Filename;
            public string Detail;
        }

        // YouTube takes JPEG or PNG thumbnails of at most 2 MB.
        const long MaxBytes = 2 * 1024 * 1024;

        internal static Task<PreparedThumbnail> PrepareAsync(string file, string folder)
        {
            return Task.Run(() =>
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension != ".jpg" && extension != ".jpeg" && extension != ".png") throw new InvalidOperationException("Choose a JPEG or PNG image.");
                byte[] image = File.ReadAllBytes(file);
                if (image.Length > MaxBytes) throw new InvalidOperationException("YouTube thumbnails must be 2 MB or smaller.");
                string hash;
                using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(image)).Replace("-", "").ToLowerInvariant();
                string directory = Path.Combine(folder, "youtube-thumbnails");
                Directory.CreateDirectory(directory);
                string local = Path.Combine(directory, hash + (extension == ".png" ? ".png" : ".jpg"));
                if (!File.Exists(local)) File.WriteAllBytes(local, image);
                return new PreparedThumbnail { LocalPath = local, Credential = hash, Filename = Path.GetFileName(file), Detail = Math.Max(1, image.Length / 1024) + " KB" };
            });
        }
    }
}
