// Stand-in for the Windows Runtime storage types the app names (Windows.Storage,
// Windows.Storage.Streams): a file is found by its path as the API does; nothing more is called.
using System.IO;
using Windows.Foundation;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        StorageFile() { }

        // A missing file fails the operation with FileNotFoundException, as the API does.
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return new AsyncOperation<StorageFile>(() =>
            {
                if (!File.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified.", path);
                return new StorageFile();
            });
        }
    }

    // Named in an alias only; no value is used.
    public enum FileAccessMode { }
}

namespace Windows.Storage.Streams
{
    // Named in usings only.
    public interface IRandomAccessStream { }
}
