/*
 * Sends account HTTP requests and defines the state types used around them. AccountHttpTransport
 * creates a new HttpClient for each call with redirects turned off. It copies the caller's headers
 * except Content-Type, which TextBody uses to build the body content instead. It returns the
 * status code and body text without rejecting non-success statuses. Timeouts and network failures
 * become InvalidOperationException with user-facing text, while caller cancellation is rethrown.
 * GoogleAccountVault holds an account's tokens, scopes, sync flags and cached videos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace SolleRia {
	public sealed class AccountHttpTransport : IAccountTransport {
		internal static HttpContent TextBody(string method, string body, string contentType) {
			// With no Content-Type given, PUT defaults to JSON and every other method to form
			// encoding.
			var media = MediaTypeHeaderValue.Parse(contentType ?? (string.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/x-www-form-urlencoded"));
			// Quotes around a charset are stripped, so a quoted "utf-8" becomes utf-8; an unknown
			// charset name makes GetEncoding throw.
			var encoding = string.IsNullOrEmpty(media.CharSet) ? Encoding.UTF8 : Encoding.GetEncoding(media.CharSet.Trim(new[] { '"' }));
			// Writes the chosen encoding's web name back so the header names the charset actually
			// used.
			if(string.IsNullOrEmpty(media.CharSet)) media.CharSet = encoding.WebName;
			return new StringContent(body, encoding) { Headers = { ContentType = media } };
		}
		public async Task<AccountHttpReply> SendAsync(string method, Uri uri, Dictionary<string, string> headers, string body, CancellationToken cancellation) {
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			// With redirects off, a 3xx status and its body come back to the caller as an ordinary
			// reply.
			var handler = new HttpClientHandler { AllowAutoRedirect = false };
			using(var client = new HttpClient(handler)) using(var request = new HttpRequestMessage(new HttpMethod(method), uri)) {
				client.Timeout = TimeSpan.FromSeconds(60);
				// Content-Type is skipped here because it belongs on the content, not the request
				// headers.
				foreach(var header in headers) if(!string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
				var contentType = headers.Where(h => string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).FirstOrDefault();
				if(body != null) request.Content = TextBody(method, body, contentType);
				// The 60-second timeout and the caller's token both raise
				// OperationCanceledException; only the token's is rethrown.
				try {
					using(var response = await client.SendAsync(request, cancellation).ConfigureAwait(false)) {
						var reply = new AccountHttpReply { StatusCode = (int)response.StatusCode };
						reply.Body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						return reply;
					}
				}
				catch(OperationCanceledException) { if(cancellation.IsCancellationRequested) throw; throw new InvalidOperationException("The account request timed out. Please try again."); }
				catch(HttpRequestException) { throw new InvalidOperationException("The account service could not be reached. Check your connection and try again."); }
			}
		}
	}

	internal class GoogleAccountVault {
		public AccountIdentity Identity { get; set; }
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }
		public bool ReconnectRequired { get; set; }
		public List<string> GrantedScopes { get; set; }
		public bool CacheCompletenessRecorded { get; set; }
		public bool LastSyncIncomplete { get; set; }
		public bool CurrentUploadQueueComplete { get; set; }
		public DateTime ExpiresUtc { get; set; }
		public List<RemoteVideo> Videos { get; set; }
		internal int ConnectionGeneration;
	}

	internal sealed class YouTubeAuthorizationException : InvalidOperationException {
		internal YouTubeAuthorizationException(string message) : base(message) { }
	}
}
