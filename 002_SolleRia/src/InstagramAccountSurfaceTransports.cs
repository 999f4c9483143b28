/*
 * Declares four asynchronous transport contracts for uploads and browser calls. The uploaders
 * differ in payload shape: one takes a byte array with a content type, and two take a stream with
 * an explicit length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia {
 public interface IYouTubeUploadTransport { Task<YouTubeUploadReply> SendAsync(string method,Uri uri,Dictionary<string,string> headers,byte[] body,string contentType,CancellationToken cancellation); }
 /// <summary>
 /// This one takes a page token with the stream; the Instagram uploader below takes a user token
 /// and otherwise has the same parameters.
 /// </summary>
 public interface IMetaBinaryUploadTransport { Task<AccountHttpReply> UploadAsync(Uri uri,string pageToken,Stream source,long length,CancellationToken cancellation); }
 public interface IInstagramBinaryTransport { Task<AccountHttpReply> UploadAsync(Uri uploadUri,string userToken,Stream source,long length,CancellationToken cancellation); }
 /// <summary>
 /// Read and verify both take the account, asset and remote identifiers, and verify also takes an
 /// operation id. Execute takes a free-form request dictionary, and all three return loosely typed
 /// dictionaries.
 /// </summary>
 public interface IInstagramNativeBrowserChannel { Task<Dictionary<string,object>> ReadInstagramNativeAsync(string workspace,string pageId,string accountId,string assetId,string remoteId,CancellationToken cancellation); Task<Dictionary<string,object>> ExecuteInstagramNativeAsync(string workspace,string pageId,Dictionary<string,object> request,CancellationToken cancellation); Task<Dictionary<string,object>> VerifyInstagramNativeAsync(string workspace,string pageId,string operationId,string accountId,string assetId,string remoteId,CancellationToken cancellation); }
}
