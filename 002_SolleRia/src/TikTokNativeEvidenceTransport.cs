/*
 * Declares a disposable TikTok loopback that receives a code for an expected state, and a chunked
 * binary uploader.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace SolleRia {
 public interface ITikTokLoopback:IDisposable { string RedirectUri{get;} Task<string> ReceiveCodeAsync(string expectedState,CancellationToken ct); }
 public interface ITikTokBinaryTransport { Task<AccountHttpReply> UploadChunkAsync(Uri uri,byte[] bytes,long offset,long total,string mime,CancellationToken ct); }
}
