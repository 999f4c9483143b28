/*
 * Loads a small preview bitmap for a file path through the Windows shell, and defines the data
 * kept for locally queued Instagram posting jobs. ReadAsync lets at most two reads run at once
 * through a shared semaphore, then runs the blocking shell and GDI work on a thread-pool thread.
 * Any failure yields null instead of an exception. The remaining classes are plain property bags:
 * a request describes one post, a local job wraps a request with its progress and remote
 * identifiers, and a vault groups jobs under one workspace id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolleRia
{
    public static class ShellPreviewFrame
    {
        public static async Task<System.Windows.Media.Imaging.BitmapSource> ReadAsync(string path)
        {
            // The wait comes before the try, so Release runs only after a slot was actually taken;
            // a third caller waits until one of the two in-flight reads finishes.
            await slots.WaitAsync().ConfigureAwait(false);
            try
            {
                // Task.Run keeps the synchronous COM and GDI calls off the caller's thread.
                return await Task.Run(function: () => Read(path: path)).ConfigureAwait(false);
            }
            finally
            {
                slots.Release();
            }
        }

        private static System.Windows.Media.Imaging.BitmapSource Read(string path)
        {
            ImageFactory factory = null;
            IntPtr bitmap = IntPtr.Zero;
            try
            {
                var size = new Size { Width = 360, Height = 360 };
                // This is the same interface id as the ImageFactory declaration below, so the
                // shell item comes back as that interface.
                var iid = new Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b");
                // A nonzero HRESULT or a null object means the path could not be resolved, and
                // null is returned.
                if (SHCreateItemFromParsingName(path: path, context: IntPtr.Zero, iid: ref iid, factory: out factory) != 0 || factory == null)
                {
                    return null;
                }
                // The same rule applies to the bitmap: a nonzero result or a zero handle returns
                // null, and the cleanup in finally still runs.
                if (factory.GetImage(size: size, flags: 0x00000008, bitmap: out bitmap) != 0 || bitmap == IntPtr.Zero)
                {
                    return null;
                }
                var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(bitmap: bitmap, palette: IntPtr.Zero, sourceRect: System.Windows.Int32Rect.Empty, sizeOptions: System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the bitmap read-only, so callers can use it on a thread other
                // than the pool thread that created it.
                source.Freeze();
                return source;
            }
            catch
            {
                // Any exception, including one from the conversion, is swallowed and reported as
                // null.
                return null;
            }
            finally
            {
                // Once obtained, the GDI handle is deleted on every path, even when the conversion
                // failed.
                if (bitmap != IntPtr.Zero)
                {
                    DeleteObject(value: bitmap);
                }
                if (factory != null)
                {
                    // Releases the COM reference now instead of waiting for finalization.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(o: factory);
                }
            }
        }

        [System.Runtime.InteropServices.DllImport(dllName: "shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr context, ref Guid iid, [System.Runtime.InteropServices.MarshalAs(unmanagedType: System.Runtime.InteropServices.UnmanagedType.Interface)] out ImageFactory factory);

        [System.Runtime.InteropServices.DllImport(dllName: "gdi32.dll")]
        private static extern bool DeleteObject(IntPtr value);

        /// <summary>
        /// All callers share this semaphore; its initial and maximum count of two cap concurrent
        /// shell reads.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim slots = new System.Threading.SemaphoreSlim(initialCount: 2, maxCount: 2);

        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.Guid(guid: "bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [System.Runtime.InteropServices.InterfaceType(interfaceType: System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        private interface ImageFactory
        {
            /// <summary>
            /// PreserveSig returns the HRESULT as an int instead of throwing, which lets Read test
            /// it against zero.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(methodImplOptions: System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int GetImage(Size size, int flags, out IntPtr bitmap);
        }

        private struct Size
        {
            public int Width;
            public int Height;
        }
    }

    /// <summary>
    /// Holds one post's inputs; the four acknowledgement and confirmation flags are plain booleans
    /// with no checks here.
    /// </summary>
    public sealed class InstagramJobRequest
    {
        public bool PublishNow { get; set; }
        public string OperationId { get; set; }
        public string WorkspaceId { get; set; }
        public string InstagramId { get; set; }
        public Video Source { get; set; }
        public string Caption { get; set; }
        public bool AiGenerated { get; set; }
        public DateTime TargetUtc { get; set; }
        public bool AnotherCopyAcknowledged { get; set; }
        public bool DuplicateReviewConfirmed { get; set; }
        public bool CapacityReviewConfirmed { get; set; }
        public bool ApplicationSchedulingAcknowledged { get; set; }
    }

    /// <summary>
    /// A mutable progress record for one request; the derived revalidation flag reads only Status
    /// and is true exactly when it equals "NeedsVerification".
    /// </summary>
    public sealed class InstagramLocalJob
    {
        public string Id { get; set; }
        public InstagramJobRequest Request { get; set; }
        public string Status { get; set; }
        public string LastDispatchStage { get; set; }
        public DateTime? RecoveryDispatchUtc { get; set; }
        public bool HiddenFromCalendar { get; set; }
        public bool BrowserSharePlanned { get; set; }
        public DateTime? BrowserShareUtc { get; set; }
        public string BrowserSharedCaption { get; set; }
        public string ContainerId { get; set; }
        public string UploadUri { get; set; }
        public string RemoteId { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public string Message { get; set; }
        /// <summary>An earlier outcome on the account is unconfirmed and must be read back before another post.</summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public bool AccountIdentityRevalidationRequired { get { return Status == "NeedsVerification"; } }
    }

    /// <summary>
    /// Groups jobs under a single workspace id; Jobs stays null until assigned, since nothing here
    /// initializes it.
    /// </summary>
    internal sealed class InstagramJobVault
    {
        public string WorkspaceId { get; set; }
        public List<InstagramLocalJob> Jobs { get; set; }
    }
}
