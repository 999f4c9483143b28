using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Runtime.ExceptionServices;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Web;
using System.Windows.Resources;
using System.Windows.Documents;
using QRCoder;
using Windows.ApplicationModel;

namespace SolleRia
{
    /// <summary>
    /// Local record of one queued short-video post; it holds the request, the upload progress and
    /// the remote ids so an upload can be tracked and resumed later.
    /// </summary>
    public sealed class TikTokLocalJob
    {
        /// <summary>
        /// Internal, so it stays out of the public surface beside Request.
        /// </summary>
        internal Dictionary<string, object> LegacyRequest;
        public bool HiddenFromCalendar { get; set; }
        public string Id { get; set; }
        public TikTokPostRequest Request { get; set; }
        public string Status { get; set; }
        public string PublishId { get; set; }
        public string UploadUri { get; set; }
        /// <summary>
        /// ChunkCount and UploadedBytes only mean something together with this size. Changing it
        /// mid-upload would misalign resume offsets.
        /// </summary>
        public long ChunkSize { get; set; }
        public int ChunkCount { get; set; }
        public long UploadedBytes { get; set; }
        public List<string> RemoteIds { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public string Message { get; set; }
        public string LastDispatchStage { get; set; }
        public string FailureCode { get; set; }
        /// <summary>
        /// The code TikTok refused with; the same value as FailureCode.
        /// </summary>
        [ScriptIgnore] public string LastCode { get { return FailureCode; } set { FailureCode = value; } }
        /// <summary>
        /// The dispatch stage reached; the same value as LastDispatchStage, null until a request
        /// may have left.
        /// </summary>
        [ScriptIgnore] public string Phase { get { return LastDispatchStage; } set { LastDispatchStage = value; } }
        /// <summary>
        /// A job is sent only within the minute after its target, so the target is its send time.
        /// </summary>
        [ScriptIgnore] public DateTime SubmittedUtc { get { return Request == null ? DateTime.MinValue : Request.TargetUtc; } }
        /// <summary>
        /// True once TikTok returned a publish ID: TikTok carries that operation on by itself, so
        /// another upload would post the video again.
        /// </summary>
        [ScriptIgnore] public bool WillRepeatExternally { get { return PublishId != null; } }
        /// <summary>
        /// The saved request's workspace, target and caption, as the job list shows them.
        /// </summary>
        [ScriptIgnore] public string WorkspaceId { get { return Request.WorkspaceId; } }
        [ScriptIgnore] public DateTime TargetUtc { get { return Request.TargetUtc; } }
        [ScriptIgnore] public string Caption { get { return Request.Caption; } }
    }

    /// <summary>
    /// Groups a workspace's jobs under its WorkspaceId.
    /// </summary>
    internal sealed class TikTokJobVault
    {
        public string WorkspaceId { get; set; }
        public List<TikTokLocalJob> Jobs { get; set; }
    }
}
