/*
 * Runs resumable YouTube uploads and schedule moves, with a JSON journal per operation so work
 * survives interruptions and restarts. An upload validates the request, checks the connected
 * channel and the source guard, re-checks the file, and saves the journal and the guard.
 * TransferAsync then sends chunks from the last confirmed byte, and ConfirmAsync reads the video
 * back. VerifyYouTubeUploadAsync reports progress with an empty status query and sends no video
 * bytes. A schedule move reads the video's status, records Prepared and then Sent before its PUT,
 * and always ends in VerifyYouTubeScheduleChangeAsync. The journal's Fingerprint ties a saved
 * operation to the exact request fields it was created with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia {
	/// <summary>
	/// Resumable uploads and schedule moves. Each upload keeps a journal under its operation id
	/// (stage, session URI, confirmed bytes, result), and each source file a guard naming the
	/// operation that owns it, so an interrupted upload resumes instead of sending a second copy.
	/// </summary>
	public sealed partial class AccountConnectionService {
		/// <summary>
		/// Upload journals are keyed by workspace and operation id, so a retry with the same
		/// operation id finds the same journal.
		/// </summary>
		string JournalPath(string workspace, string operation) { return FileIn("youtube-uploads", workspace, operation); }
		string GuardPath(string workspace, string channel, string hash) { return FileIn("youtube-upload-sources", workspace, channel, hash); }
		/// <summary>
		/// Schedule journals sit apart from upload journals, so an operation id used for both kinds
		/// of work does not collide.
		/// </summary>
		string SchedulePath(string workspace, string operation) { return FileIn("youtube-schedule-changes", workspace, operation); }
		/// <summary>
		/// A null or empty operation id returns null without building a path, and callers treat
		/// that as "no journal".
		/// </summary>
		YouTubeUploadJournal ReadJournal(string workspace, string operation) { return string.IsNullOrEmpty(operation) ? null : ReadJson<YouTubeUploadJournal>(JournalPath(workspace, operation)); }
		/// <summary>
		/// The path is taken from the journal's own request, so Request with its workspace and
		/// operation ids must be set before the first save; UpdatedUtc is restamped on every save.
		/// </summary>
		void SaveJournal(YouTubeUploadJournal journal) { journal.UpdatedUtc = DateTime.UtcNow; WriteJson(JournalPath(journal.Request.WorkspaceId, journal.Request.OperationId), journal); }

		/// <summary>The request fields that define what is uploaded; a saved session only resumes the same ones.</summary>
		static string Fingerprint(YouTubeUploadRequest r) {
			// The publish time counts only for scheduled uploads: PublishNow serializes an empty
			// string instead, so a changed PublishAtUtc does not block a publish-now resume. Null
			// tags serialize like an empty list. OperationId and SourcePath are left out, so the
			// fingerprint compares what is uploaded, not where the file sits.
			var text = Json().Serialize(new object[] { r.WorkspaceId, r.ChannelId, r.SourceHash, r.SourceLength, r.Title, r.Description, r.CategoryId, r.PublishNow, r.PublishNow ? "" : Iso(r.PublishAtUtc), r.MadeForKids, r.AiGenerated, r.NotifySubscribers, r.Tags ?? new List<string>() });
			return SafeFileName(text);
		}

		/// <summary>
		/// Rules YouTube itself applies to an upload's metadata, checked before any byte is sent: a
		/// title of 1 to 100 characters without angle brackets, a description within 5,000 bytes,
		/// a source with its SHA-256 and length, and a publish time in the future unless it goes
		/// public now.
		/// </summary>
		public static void ValidateScheduledUpload(YouTubeUploadRequest request) {
			if (request == null) throw new ArgumentNullException("request");
			// A channel id must be "UC" followed by 22 letters, digits, underscores or hyphens, 24
			// characters in all, and both ids must be non-blank.
			if (string.IsNullOrWhiteSpace(request.OperationId) || string.IsNullOrWhiteSpace(request.WorkspaceId) || !Regex.IsMatch(request.ChannelId ?? "", @"\AUC[A-Za-z0-9_-]{22}\z"))
				throw new InvalidOperationException("Choose the connected YouTube channel for this upload.");
			// Title length counts UTF-16 characters, while the description check below counts
			// UTF-8 bytes.
			if (string.IsNullOrWhiteSpace(request.Title) || request.Title.Length > 100 || request.Title.IndexOfAny(new[] { '<', '>' }) >= 0)
				throw new InvalidOperationException("The YouTube title needs 1 to 100 characters without < or >.");
			// A null description counts as empty. For example, 2,000 characters that each take 3
			// bytes in UTF-8 come to 6,000 bytes and fail here, although that is fewer than 5,000
			// characters.
			if (Encoding.UTF8.GetByteCount(request.Description ?? "") > 5000 || (request.Description ?? "").IndexOfAny(new[] { '<', '>' }) >= 0)
				throw new InvalidOperationException("The YouTube description must stay within 5,000 bytes without < or >.");
			// The hash must be exactly 64 hex digits in either case, and an empty file (length 0)
			// is rejected.
			if (string.IsNullOrEmpty(request.SourcePath) || !Regex.IsMatch(request.SourceHash ?? "", @"\A[0-9a-fA-F]{64}\z") || request.SourceLength <= 0)
				throw new InvalidOperationException("The source video must be checked before uploading.");
			// The future check uses the clock at validation time and is skipped entirely for
			// publish-now uploads.
			if (!request.PublishNow && request.PublishAtUtc <= DateTime.UtcNow)
				throw new InvalidOperationException("Choose a YouTube publish time in the future.");
		}

		/// <summary>An earlier finished upload of the same file that the user reviewed as the original of this repost.</summary>
		public static bool IsReviewedRepostOriginalGuard(YouTubeUploadRequest request, YouTubeUploadResult prior) {
			// Every part must hold. The prior upload comes from another operation and has
			// finished. It is the exact remote video the user named as the original. It also
			// carries the same file hash and channel, so a review of one video cannot cover an
			// upload of another file.
			return request != null && prior != null && request.RepostReviewed && !string.IsNullOrEmpty(request.RepostOfRemoteId) && prior.OperationId != request.OperationId
				&& prior.UploadComplete && prior.RemoteId == request.RepostOfRemoteId && prior.SourceHash == request.SourceHash && prior.ChannelId == request.ChannelId;
		}
		/// <summary>An earlier finished upload the user acknowledged before sending another copy of the file.</summary>
		public static bool IsAcknowledgedCopyGuard(YouTubeUploadRequest request, YouTubeUploadResult prior) {
			// This works like the repost check, but the match is on the acknowledged operation id
			// instead of a remote video id. A prior upload that is still unfinished never passes.
			return request != null && prior != null && request.AnotherCopyAcknowledged && !string.IsNullOrEmpty(request.AcknowledgedUploadOperationId) && prior.OperationId != request.OperationId
				&& prior.UploadComplete && prior.OperationId == request.AcknowledgedUploadOperationId && prior.SourceHash == request.SourceHash && prior.ChannelId == request.ChannelId;
		}

		/// <summary>The latest upload of this source file to the channel, finished or not; null when none was started.</summary>
		public YouTubeUploadResult GetPendingUpload(string workspace, string channel, string hash) {
			// A null channel or hash becomes an empty string so a path can still be built; a
			// missing guard file yields null.
			var guard = ReadJson<YouTubeUploadSourceGuard>(GuardPath(workspace, channel ?? "", hash ?? ""));
			// The guard only names an operation. The result comes from that operation's journal,
			// which may be finished or still ReadyToResume.
			var journal = guard == null ? null : ReadJournal(workspace, guard.OperationId);
			return journal == null ? null : journal.Result;
		}
		/// <summary>
		/// Returns the saved request, so a caller can resume with exactly the fields that produced
		/// the stored fingerprint.
		/// </summary>
		public YouTubeUploadRequest GetYouTubeUploadRequest(string workspace, string operation) { var journal = ReadJournal(workspace, operation); return journal == null ? null : journal.Request; }
		/// <summary>True when nothing was ever sent under this operation id.</summary>
		public bool NoSyncUpload(string workspace, string channel, string hash, string operation) {
			var journal = ReadJournal(workspace, operation);
			return journal == null || journal.Request.ChannelId != channel || journal.Request.SourceHash != hash;
		}
		/// <summary>The request is still the one its source guard points at, with the same saved details.</summary>
		public bool CurrentSyncUpload(YouTubeUploadRequest request) {
			if (request == null) return false;
			var guard = ReadJson<YouTubeUploadSourceGuard>(GuardPath(request.WorkspaceId, request.ChannelId, request.SourceHash));
			var journal = ReadJournal(request.WorkspaceId, request.OperationId);
			return guard != null && guard.OperationId == request.OperationId && journal != null && journal.Fingerprint == Fingerprint(request);
		}

		/// <summary>
		/// Rebuilds the result from the journal each time and stores it back in journal.Result. The
		/// caller still has to save the journal.
		/// </summary>
		static YouTubeUploadResult ResultOf(YouTubeUploadJournal journal, string status, string message) {
			var r = journal.Request;
			journal.Result = new YouTubeUploadResult {
				OperationId = r.OperationId, WorkspaceId = r.WorkspaceId, ChannelId = r.ChannelId, SourceHash = r.SourceHash, SourceLength = r.SourceLength,
				RemoteId = journal.RemoteId, Status = status, UploadComplete = !string.IsNullOrEmpty(journal.RemoteId), BytesConfirmed = journal.BytesConfirmed, Message = message,
				ObservedUtc = journal.Result == null ? null : journal.Result.ObservedUtc, VerifiedUtc = journal.Result == null ? default(DateTime) : journal.Result.VerifiedUtc
			};
			return journal.Result;
		}

		/// <summary>The file still has the length and SHA-256 the upload was prepared with.</summary>
		static void CheckSource(YouTubeUploadRequest request, YouTubeUploadJournal journal) {
			var info = new FileInfo(request.SourcePath);
			// The cheap existence and length check runs before any hashing.
			if (!info.Exists || info.Length != request.SourceLength) throw new InvalidOperationException("The source file changed or moved since this upload was prepared. Review the video again before uploading.");
			// An unchanged last-write time skips rehashing on resume, so a large file is hashed
			// only once. With no journal, as on a first upload, the file is always hashed.
			if (journal != null && journal.SourceLastWriteUtc == info.LastWriteTimeUtc) return;
			string hash;
			// Hex digits are written lowercase without separators; the comparison below ignores
			// case because validation accepts uppercase hashes.
			using (var sha = SHA256.Create()) using (var stream = File.OpenRead(request.SourcePath)) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
			if (!string.Equals(hash, request.SourceHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The source file changed since this upload was prepared. Review the video again before uploading.");
			// Records the hashed file's write time, so the next resume can skip the hash.
			if (journal != null) journal.SourceLastWriteUtc = info.LastWriteTimeUtc;
		}

		/// <summary>
		/// Uploads the file through a resumable session, resuming the saved one after an
		/// interruption, then reads the video back to confirm its privacy and publish time.
		/// </summary>
		public async Task<YouTubeUploadResult> UploadYouTubeVideoAsync(YouTubeUploadRequest request, CancellationToken cancellation, IProgress<YouTubeUploadProgress> progress = null) {
			// Validation runs before the gate or any disk read, so a bad request never waits
			// behind another upload.
			ValidateScheduledUpload(request);
			string workspace = request.WorkspaceId;
			var identity = GetIdentity(workspace, "YouTube");
			if (identity == null || identity.ChannelId != request.ChannelId) throw new InvalidOperationException("Connect the selected YouTube channel in Accounts.");
			if (!CanScheduleYouTube(workspace)) throw new YouTubeAuthorizationException("Enable YouTube publishing access in Accounts before uploading.");
			// The gate is keyed by workspace plus "|upload". Cancelling while waiting throws
			// before any journal is read, and the finally releases the gate on every exit after
			// the wait.
			var gate = Gate(workspace + "|upload");
			await gate.WaitAsync(cancellation).ConfigureAwait(false);
			try {
				var journal = ReadJournal(workspace, request.OperationId);
				// The same operation id with different content is refused rather than resumed, so
				// one session never carries two different requests.
				if (journal != null && journal.Fingerprint != Fingerprint(request)) throw new InvalidOperationException("This upload's saved details differ from the request. Start a new upload.");
				// A Complete journal returns its saved result without contacting YouTube again.
				if (journal != null && journal.Stage == "Complete") return journal.Result;
				var guardPath = GuardPath(workspace, request.ChannelId, request.SourceHash);
				var guard = ReadJson<YouTubeUploadSourceGuard>(guardPath);
				if (guard != null && guard.OperationId != request.OperationId) {
					var owner = ReadJournal(workspace, guard.OperationId);
					var prior = owner == null ? null : owner.Result;
					// A guard held by another operation blocks this one unless a reviewed repost
					// or an acknowledged copy applies. Both of those need a finished prior upload,
					// so an unfinished upload of the same file by another operation always blocks.
					// A guard whose journal is missing lets this upload take over.
					if (prior != null && !IsReviewedRepostOriginalGuard(request, prior) && !IsAcknowledgedCopyGuard(request, prior))
						throw new InvalidOperationException("This file already has a YouTube upload. Verify it before sending another copy.");
				}
				// A resumed journal passes its stored write time here; a new upload has none, so
				// its file is hashed.
				CheckSource(request, journal);
				// A new journal starts at Created with no session, so TransferAsync opens a
				// session on its first pass.
				if (journal == null) journal = new YouTubeUploadJournal { Request = request, Fingerprint = Fingerprint(request), Stage = "Created", SourceLastWriteUtc = new FileInfo(request.SourcePath).LastWriteTimeUtc };
				ResultOf(journal, "ReadyToResume", "The upload has not finished.");
				// The journal is saved before the guard is written, so a guard never names an
				// operation that has no journal.
				SaveJournal(journal);
				WriteJson(guardPath, new YouTubeUploadSourceGuard { WorkspaceId = workspace, ChannelId = request.ChannelId, SourceHash = request.SourceHash, OperationId = request.OperationId });
				// A known RemoteId means YouTube already accepted every byte, so the transfer is
				// skipped and only the read-back runs.
				if (string.IsNullOrEmpty(journal.RemoteId)) await TransferAsync(journal, cancellation, progress).ConfigureAwait(false);
				if (progress != null) progress.Report(new YouTubeUploadProgress { OperationId = request.OperationId, Stage = "Verifying on YouTube", BytesConfirmed = request.SourceLength, TotalBytes = request.SourceLength });
				var result = await ConfirmAsync(journal, cancellation).ConfigureAwait(false);
				if (progress != null) progress.Report(new YouTubeUploadProgress { OperationId = request.OperationId, Stage = result.Status, BytesConfirmed = request.SourceLength, TotalBytes = request.SourceLength });
				return result;
			}
			finally { gate.Release(); }
		}

		Dictionary<string, string> Bearer(string token) { return new Dictionary<string, string> { { "Authorization", "Bearer " + token } }; }

		/// <summary>Starts a resumable session carrying the metadata: private with publishAt, or public now.</summary>
		async Task<Uri> StartSessionAsync(YouTubeUploadRequest r, CancellationToken cancellation) {
			// A scheduled upload goes up private with publishAt, and a publish-now upload goes up
			// public with no publishAt.
			var status = new Dictionary<string, object> { { "privacyStatus", r.PublishNow ? "public" : "private" } };
			if (!r.PublishNow) status["publishAt"] = Iso(r.PublishAtUtc);
			// The kids and synthetic-media flags are sent only when the request sets them; when
			// null the keys are left out.
			if (r.MadeForKids.HasValue) status["selfDeclaredMadeForKids"] = r.MadeForKids.Value;
			if (r.AiGenerated.HasValue) status["containsSyntheticMedia"] = r.AiGenerated.Value;
			// A null category falls back to "22" and null tags to an empty list, matching how
			// Fingerprint serializes tags.
			var metadata = new Dictionary<string, object> {
				{ "snippet", new Dictionary<string, object> { { "title", r.Title }, { "description", r.Description ?? "" }, { "tags", r.Tags ?? new List<string>() }, { "categoryId", r.CategoryId ?? "22" } } },
				{ "status", status }
			};
			// notifySubscribers travels in the query string; the metadata goes in the POST body.
			var uri = new Uri(UploadApi + "videos?uploadType=resumable&part=snippet,status&notifySubscribers=" + (r.NotifySubscribers ? "true" : "false"));
			for (int attempt = 0; ; attempt++) {
				// The first attempt uses the current token; after a 401 the retry passes true to
				// get a renewed one.
				var headers = Bearer(await AccessTokenAsync(r.WorkspaceId, attempt > 0, cancellation).ConfigureAwait(false));
				// The announced length must equal the file's bytes, because TransferAsync sends
				// exactly SourceLength bytes.
				headers["X-Upload-Content-Length"] = r.SourceLength.ToString(CultureInfo.InvariantCulture);
				headers["X-Upload-Content-Type"] = "video/*";
				var reply = await uploads.SendAsync("POST", uri, headers, Encoding.UTF8.GetBytes(Json().Serialize(metadata)), "application/json; charset=UTF-8", cancellation).ConfigureAwait(false);
				// Only the first 401 retries. A second marks the workspace for reconnection and
				// then falls through to the error below, since 401 is not 200.
				if (reply.StatusCode == 401 && attempt == 0) continue;
				if (reply.StatusCode == 401) MarkReconnect(r.WorkspaceId, "YouTube no longer accepts this sign-in.");
				if (reply.StatusCode != 200) throw ApiError(reply.StatusCode, reply.Body, "start the upload");
				string location; Uri session;
				// The Location header must be an absolute URI that passes SafeYouTubeUploadUri
				// with true and fails it with false; anything else is treated as no session.
				if (!reply.Headers.TryGetValue("Location", out location) || !Uri.TryCreate(location, UriKind.Absolute, out session) || !SafeYouTubeUploadUri(session, true) || SafeYouTubeUploadUri(session, false))
					throw new InvalidOperationException("YouTube did not return an upload session.");
				return session;
			}
		}

		/// <summary>Bytes confirmed by a 308 reply's Range header ("bytes=0-N"); none confirmed without it.</summary>
		static long Confirmed(YouTubeUploadReply reply) {
			string range; long last;
			// A missing Range header means nothing is confirmed, so the upload restarts from byte
			// 0 of this session.
			if (!reply.Headers.TryGetValue("Range", out range)) return 0;
			var match = Regex.Match(range ?? "", @"\Abytes=0-([0-9]+)\z");
			// Range names the last byte held, so one is added. For example, "bytes=0-8388607"
			// gives 8,388,608 confirmed bytes. A malformed header also gives 0.
			return match.Success && long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out last) ? last + 1 : 0;
		}

		/// <summary>
		/// Sends the file in chunks from the last confirmed byte. A failed or cancelled send keeps the
		/// journal as ReadyToResume; an expired session starts a new one, which is safe because
		/// YouTube creates the video only when the last byte arrives.
		/// </summary>
		async Task TransferAsync(YouTubeUploadJournal journal, CancellationToken cancellation, IProgress<YouTubeUploadProgress> progress) {
			var r = journal.Request; long total = r.SourceLength;
			// When a saved session is resumed, the first request asks for its status instead of
			// sending bytes, since the journal's confirmed count may lag behind the server's.
			bool query = journal.Stage == "Session" && !string.IsNullOrEmpty(journal.SessionUri);
			bool renewed = false;
			// One stream serves the whole transfer; its position is reset to the confirmed byte
			// for every chunk.
			using (var stream = File.OpenRead(r.SourcePath)) {
				while (true) {
					if (journal.Stage != "Session" || string.IsNullOrEmpty(journal.SessionUri)) {
						journal.SessionUri = (await StartSessionAsync(r, cancellation).ConfigureAwait(false)).AbsoluteUri;
						// A new session holds no bytes, so the confirmed count resets to 0. The
						// journal is saved before any byte is sent, so a crash resumes this
						// session.
						journal.Stage = "Session"; journal.BytesConfirmed = 0; query = false;
						SaveJournal(journal);
					}
					byte[] chunk; string range;
					if (query) { chunk = new byte[0]; range = "bytes */" + total; }
					else {
						// The chunk is whichever is smaller, ChunkSize or the remaining bytes. For
						// example, with 5,000 bytes in total and 4,000 confirmed, a larger
						// ChunkSize gives a last chunk of 1,000 bytes.
						int size = (int)Math.Min(ChunkSize, total - journal.BytesConfirmed);
						chunk = new byte[size]; stream.Position = journal.BytesConfirmed;
						// Read may return fewer bytes than asked, so the loop continues until the
						// chunk is full. A read of zero means the file is shorter than its
						// recorded length.
						for (int read = 0, n; read < size; read += n) { n = stream.Read(chunk, read, size - read); if (n == 0) throw new InvalidOperationException("The source file changed since this upload was prepared. Review the video again before uploading."); }
						// With 0 bytes confirmed, a chunk of 1,000 and a total of 5,000, the
						// header is "bytes 0-999/5000".
						range = "bytes " + journal.BytesConfirmed + "-" + (journal.BytesConfirmed + size - 1) + "/" + total;
					}
					YouTubeUploadReply reply;
					try {
						// After a 401, renewed asks AccessTokenAsync for a new token before the
						// same chunk is resent.
						var headers = Bearer(await AccessTokenAsync(r.WorkspaceId, renewed, cancellation).ConfigureAwait(false));
						headers["Content-Range"] = range;
						reply = await uploads.SendAsync("PUT", new Uri(journal.SessionUri), headers, chunk, "video/*", cancellation).ConfigureAwait(false);
					}
					catch (YouTubeAuthorizationException) { throw; }
					catch (Exception error) {
						// The confirmed byte count is saved, so the next call resumes from there.
						ResultOf(journal, "ReadyToResume", "The upload stopped after " + journal.BytesConfirmed + " of " + total + " bytes and resumes from there.");
						SaveJournal(journal);
						// Cancellation is rethrown unchanged only when this call's own token asked
						// for it; other cancellations are wrapped like any other failure.
						if (error is OperationCanceledException && cancellation.IsCancellationRequested) throw;
						throw new InvalidOperationException("The YouTube upload was interrupted. It resumes from the saved session next time.", error);
					}
					// Each 401 gets one retry with a renewed token. The loop rebuilds the same
					// chunk because BytesConfirmed has not moved.
					if (reply.StatusCode == 401 && !renewed) { renewed = true; continue; }
					// The flag resets after any reply other than 401, so a later expiry can renew
					// again.
					renewed = false;
					if (reply.StatusCode == 308) {
						// The next chunk starts from the server's count, not from what was sent,
						// so bytes the server did not keep are sent again.
						journal.BytesConfirmed = Confirmed(reply); query = false;
						ResultOf(journal, "ReadyToResume", "The upload has not finished.");
						SaveJournal(journal);
						if (progress != null) progress.Report(new YouTubeUploadProgress { OperationId = r.OperationId, Stage = "Uploading", BytesConfirmed = journal.BytesConfirmed, TotalBytes = total });
						continue;
					}
					// A 200 or 201 ends the upload. Its id must look like an 11-character video id
					// before the journal records it as Uploaded.
					if (reply.StatusCode == 200 || reply.StatusCode == 201) {
						var id = Text(Body(reply.Body), "id");
						if (!Regex.IsMatch(id ?? "", @"\A[A-Za-z0-9_-]{11}\z")) throw new InvalidOperationException("YouTube finished the upload without a video id. Verify the channel before uploading again.");
						journal.RemoteId = id; journal.BytesConfirmed = total; journal.Stage = "Uploaded";
						ResultOf(journal, "Processing", "YouTube received the video.");
						SaveJournal(journal);
						return;
					}
					// A session that no longer exists (404 or 410) resets to Created. The loop
					// then starts a new session and sends the file again from byte 0.
					if (reply.StatusCode == 404 || reply.StatusCode == 410) { journal.Stage = "Created"; journal.SessionUri = null; journal.BytesConfirmed = 0; SaveJournal(journal); continue; }
					// Server errors keep the session and the confirmed count, so a later call
					// resumes instead of restarting.
					if (reply.StatusCode >= 500) {
						ResultOf(journal, "ReadyToResume", "YouTube was unavailable; the upload resumes from the saved session.");
						SaveJournal(journal);
						throw new InvalidOperationException("YouTube was unavailable during the upload (" + reply.StatusCode + "). It resumes from the saved session next time.");
					}
					// Any other status is saved as NeedsVerification and thrown, so the upload is
					// not resumed automatically.
					var failure = ApiError(reply.StatusCode, reply.Body, "upload the video");
					ResultOf(journal, "NeedsVerification", failure.Message);
					SaveJournal(journal);
					throw failure;
				}
			}
		}

		/// <summary>
		/// Reads the uploaded video back: a scheduled upload is confirmed only private at the exact
		/// publishAt, one published now once public; a public video YouTube still processes stays
		/// Processing.
		/// </summary>
		async Task<YouTubeUploadResult> ConfirmAsync(YouTubeUploadJournal journal, CancellationToken cancellation) {
			var r = journal.Request;
			var list = await ApiAsync(r.WorkspaceId, "GET", "videos?part=snippet,status&id=" + journal.RemoteId, null, "read the uploaded video", cancellation).ConfigureAwait(false);
			var item = Items(list).FirstOrDefault();
			var now = DateTime.UtcNow;
			// No listed item leaves video null, which is handled like a video on another channel.
			var video = item == null ? null : ReadVideo(item, now);
			string status, message; bool verified = false;
			// A missing video, or one on another channel, is never confirmed.
			if (video == null || video.ChannelId != r.ChannelId) { status = "NeedsVerification"; message = "YouTube does not list the uploaded video on this channel yet."; }
			else if (video.UploadStatus == "rejected" || video.UploadStatus == "failed") { status = "NeedsVerification"; message = "YouTube did not accept the uploaded video (" + video.UploadStatus + ")."; }
			else if (r.PublishNow) {
				// For publish now, only public counts, and it becomes verified Published only once
				// processing has finished.
				if (video.PrivacyStatus != "public") { status = "NeedsVerification"; message = "YouTube shows the video as " + video.PrivacyStatus + "."; }
				else if (video.UploadStatus == "processed") { status = "Published"; verified = true; message = "YouTube published the video."; }
				else { status = "Processing"; message = "YouTube is processing the public video."; }
			}
			else if (video.PrivacyStatus == "private" && video.PublishAtUtc == DateTime.SpecifyKind(r.PublishAtUtc, DateTimeKind.Utc)) { status = "Scheduled"; verified = true; message = "YouTube confirmed the publish time."; }
			else if (video.PrivacyStatus == "public") { status = "Published"; message = "YouTube already shows the video as public."; }
			else { status = "NeedsVerification"; message = "YouTube shows another publish time for the video."; }
			var result = ResultOf(journal, status, message);
			// The observed time prefers publishAt and falls back to the published time.
			result.Verified = verified; result.ObservedUtc = video == null ? null : video.PublishAtUtc ?? video.PublishedAtUtc;
			if (verified) result.VerifiedUtc = now;
			// Only verified results reach Complete. Any other result leaves the journal at
			// Uploaded, so the next call skips the transfer and confirms again.
			if (verified && status != "Processing") journal.Stage = "Complete";
			SaveJournal(journal);
			if (video != null) {
				var vault = LoadVault(r.WorkspaceId);
				if (vault != null && vault.Identity != null && vault.Identity.ChannelId == video.ChannelId) {
					// The cached copy of this video is replaced, so the vault keeps one entry per
					// video id; this happens only when the vault's identity owns the video.
					vault.Videos = (vault.Videos ?? new List<RemoteVideo>()).Where(v => v.Id != video.Id).Concat(new[] { video }).ToList();
					SaveVault(r.WorkspaceId, vault);
				}
			}
			return result;
		}

		/// <summary>
		/// Reports where an upload stands without sending video bytes: asks Google for a saved
		/// session's confirmed bytes (ReadyToResume), or reads back a finished upload's video.
		/// </summary>
		public async Task<YouTubeUploadResult> VerifyYouTubeUploadAsync(YouTubeUploadRequest request, CancellationToken cancellation) {
			if (request == null) throw new ArgumentNullException("request");
			var journal = ReadJournal(request.WorkspaceId, request.OperationId);
			// Without a journal this returns NotStarted and writes nothing.
			if (journal == null) return new YouTubeUploadResult { OperationId = request.OperationId, WorkspaceId = request.WorkspaceId, ChannelId = request.ChannelId, SourceHash = request.SourceHash, SourceLength = request.SourceLength, Status = "NotStarted", Message = "No upload was started for this request." };
			if (journal.Fingerprint != Fingerprint(request)) throw new InvalidOperationException("This upload's saved details differ from the request.");
			// A known RemoteId goes straight to the read-back, the same as after a finished
			// transfer.
			if (!string.IsNullOrEmpty(journal.RemoteId)) return await ConfirmAsync(journal, cancellation).ConfigureAwait(false);
			if (journal.Stage == "Session" && !string.IsNullOrEmpty(journal.SessionUri)) {
				var headers = Bearer(await AccessTokenAsync(request.WorkspaceId, false, cancellation).ConfigureAwait(false));
				headers["Content-Range"] = "bytes */" + request.SourceLength;
				var reply = await uploads.SendAsync("PUT", new Uri(journal.SessionUri), headers, new byte[0], "video/*", cancellation).ConfigureAwait(false);
				// A 308 replaces the saved count with the server's count.
				if (reply.StatusCode == 308) journal.BytesConfirmed = Confirmed(reply);
				else if (reply.StatusCode == 200 || reply.StatusCode == 201) {
					var id = Text(Body(reply.Body), "id");
					// An id that does not match the pattern falls through and is reported as
					// ReadyToResume.
					if (Regex.IsMatch(id ?? "", @"\A[A-Za-z0-9_-]{11}\z")) { journal.RemoteId = id; journal.BytesConfirmed = request.SourceLength; journal.Stage = "Uploaded"; SaveJournal(journal); return await ConfirmAsync(journal, cancellation).ConfigureAwait(false); }
				}
				else if (reply.StatusCode == 404 || reply.StatusCode == 410) { journal.Stage = "Created"; journal.SessionUri = null; journal.BytesConfirmed = 0; }
				else throw ApiError(reply.StatusCode, reply.Body, "check the upload");
			}
			// Every path that reaches here saves the journal as ReadyToResume with the byte count
			// it now holds.
			var result = ResultOf(journal, "ReadyToResume", "The upload has " + journal.BytesConfirmed + " of " + request.SourceLength + " bytes on YouTube and can resume.");
			SaveJournal(journal);
			return result;
		}

		// ---- Schedule moves ----
		static readonly string[] PreservedFields = { "privacyStatus", "publishAt", "selfDeclaredMadeForKids", "embeddable", "license", "publicStatsViewable", "containsSyntheticMedia" };

		async Task<Dictionary<string, object>> ReadStatusAsync(YouTubeScheduleChange change, CancellationToken cancellation) {
			var list = await ApiAsync(change.WorkspaceId, "GET", "videos?part=snippet,status&id=" + change.VideoId, null, "read the video", cancellation).ConfigureAwait(false);
			var item = Items(list).FirstOrDefault();
			// Returns null when the video is not listed or belongs to another channel.
			if (item == null || Text(Map(item, "snippet"), "channelId") != change.ChannelId) return null;
			return Map(item, "status");
		}
		static YouTubeScheduleChangeResult ChangeResult(YouTubeScheduleChange c, string status, string message) {
			// BeforeUtc is the time the caller expected and RequestedUtc the new time; LastReadUtc
			// is stamped when the result is built.
			return new YouTubeScheduleChangeResult { OperationId = c.OperationId, WorkspaceId = c.WorkspaceId, ChannelId = c.ChannelId, VideoId = c.VideoId, Status = status, Message = message, BeforeUtc = c.ExpectedPublishAtUtc, RequestedUtc = c.NewPublishAtUtc, LastReadUtc = DateTime.UtcNow };
		}

		/// <summary>
		/// Moves one private scheduled video to a new publishAt (or public now). The video must still
		/// sit at the expected time; the rest of its status is sent back unchanged and read again
		/// afterwards. A change once sent is only ever read back, never sent twice.
		/// </summary>
		public async Task<YouTubeScheduleChangeResult> ApplyYouTubeScheduleChangeAsync(YouTubeScheduleChange change, CancellationToken cancellation) {
			// The operation id keys the journal, so a change without one cannot be tracked and is
			// rejected.
			if (change == null || string.IsNullOrEmpty(change.OperationId) || !Regex.IsMatch(change.VideoId ?? "", @"\A[A-Za-z0-9_-]{11}\z")) throw new ArgumentException("The YouTube schedule change is incomplete.");
			var identity = GetIdentity(change.WorkspaceId, "YouTube");
			if (identity == null || identity.ChannelId != change.ChannelId) throw new InvalidOperationException("Connect the selected YouTube channel in Accounts.");
			if (!CanScheduleYouTube(change.WorkspaceId)) throw new YouTubeAuthorizationException("Enable YouTube publishing access in Accounts before moving videos.");
			// The future check is skipped when the move publishes now.
			if (!change.PublishNow && change.NewPublishAtUtc <= DateTime.UtcNow) throw new InvalidOperationException("Choose a YouTube publish time in the future.");
			var path = SchedulePath(change.WorkspaceId, change.OperationId);
			var journal = ReadJson<YouTubeScheduleJournal>(path);
			// A journal past Prepared means the PUT may already have gone out, so it is only read
			// back. A Prepared journal starts again from a fresh status read.
			if (journal != null && journal.Stage != "Prepared") return await VerifyYouTubeScheduleChangeAsync(change, cancellation).ConfigureAwait(false);
			var status = await ReadStatusAsync(change, cancellation).ConfigureAwait(false);
			if (status == null) throw new InvalidOperationException("YouTube no longer lists this video on the channel. Sync before moving it.");
			var current = Time(status, "publishAt");
			// The video must still be private at exactly the expected time; otherwise the caller
			// has to sync first.
			if (Text(status, "privacyStatus") != "private" || current != DateTime.SpecifyKind(change.ExpectedPublishAtUtc, DateTimeKind.Utc))
				throw new InvalidOperationException("The video's schedule changed on YouTube. Sync before moving it.");
			// Only the preserved keys present in the current status are kept, and they are sent
			// back unchanged with the update.
			var preserved = PreservedFields.Where(status.ContainsKey).ToDictionary(k => k, k => status[k]);
			journal = new YouTubeScheduleJournal { Change = change, Stage = "Prepared", PreservedStatus = preserved, Result = ChangeResult(change, "Prepared", "") };
			// The Prepared journal holds the preserved status before anything is sent, so the
			// read-back can compare against it.
			journal.UpdatedUtc = DateTime.UtcNow; WriteJson(path, journal);
			var update = new Dictionary<string, object>(preserved);
			// Publishing now sets public and drops publishAt. Otherwise only publishAt changes,
			// and the copied privacy status stays private.
			if (change.PublishNow) { update["privacyStatus"] = "public"; update.Remove("publishAt"); } else update["publishAt"] = Iso(change.NewPublishAtUtc);
			// Recorded as sent before the request leaves, so a crash in between is read back, not resent.
			journal.Stage = "Sent"; journal.Result.WriteAttempted = true; journal.UpdatedUtc = DateTime.UtcNow; WriteJson(path, journal);
			// The PUT reply is ignored; the result always comes from reading the video again.
			await ApiAsync(change.WorkspaceId, "PUT", "videos?part=status", new Dictionary<string, object> { { "id", change.VideoId }, { "status", update } }, "move the video", cancellation).ConfigureAwait(false);
			return await VerifyYouTubeScheduleChangeAsync(change, cancellation).ConfigureAwait(false);
		}

		/// <summary>Reads the video again and confirms this operation's time and the preserved status fields.</summary>
		public async Task<YouTubeScheduleChangeResult> VerifyYouTubeScheduleChangeAsync(YouTubeScheduleChange change, CancellationToken cancellation) {
			var path = SchedulePath(change.WorkspaceId, change.OperationId);
			var journal = ReadJson<YouTubeScheduleJournal>(path);
			// Without a journal this returns NotSent and saves nothing.
			if (journal == null) return ChangeResult(change, "NotSent", "This schedule change was never sent.");
			// An operation id reused for a different video or time is refused, so one journal
			// never confirms another change.
			if (journal.Change.VideoId != change.VideoId || journal.Change.NewPublishAtUtc != change.NewPublishAtUtc || journal.Change.PublishNow != change.PublishNow) throw new InvalidOperationException("This schedule operation was saved for another change.");
			var result = ChangeResult(change, journal.Stage, "");
			// Any stage after Prepared means a write may have reached YouTube.
			result.WriteAttempted = journal.Stage != "Prepared";
			var status = await ReadStatusAsync(change, cancellation).ConfigureAwait(false);
			var now = DateTime.UtcNow; result.LastReadUtc = now;
			if (status == null) { result.Status = "NeedsVerification"; result.Message = "YouTube no longer lists this video on the channel."; }
			else {
				result.ObservedUtc = Time(status, "publishAt");
				// Publish now needs only public. A scheduled move needs private at exactly the new
				// time, marked UTC for the comparison.
				bool timeMatches = change.PublishNow ? Text(status, "privacyStatus") == "public" : Text(status, "privacyStatus") == "private" && result.ObservedUtc == DateTime.SpecifyKind(change.NewPublishAtUtc, DateTimeKind.Utc);
				// Each preserved field except time and privacy must read back with the same
				// invariant string form it was saved with.
				result.PreservedStatusVerified = (journal.PreservedStatus ?? new Dictionary<string, object>()).Where(p => p.Key != "publishAt" && p.Key != "privacyStatus").All(p => Equals(Text(status, p.Key), Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
				// A Prepared journal is never verified, even when the time already matches,
				// because this operation sent nothing.
				result.Verified = timeMatches && journal.Stage != "Prepared";
				result.Status = result.Verified ? (result.PreservedStatusVerified ? "Verified" : "NeedsVerification") : journal.Stage == "Prepared" ? "NotSent" : "NeedsVerification";
				result.Message = result.Verified ? (result.PreservedStatusVerified ? "YouTube confirmed the new publish time." : "YouTube moved the video but changed other settings.") : "YouTube does not show the requested publish time.";
				if (result.Verified) result.VerifiedUtc = now;
			}
			// Prepared stays Prepared, so ApplyYouTubeScheduleChangeAsync still sends next time. A
			// sent change becomes Verified or stays Sent for another read-back.
			if (journal.Stage != "Prepared") { journal.Stage = result.Verified ? "Verified" : "Sent"; }
			journal.Result = result; journal.UpdatedUtc = now; WriteJson(path, journal);
			return result;
		}

		/// <summary>The unified correction view of one video: its current publish time, title and tags as YouTube reports them.</summary>
		public async Task<UnifiedCorrectionObservation> ReadUnifiedYouTubeAsync(string workspace, string channel, string remoteId, CancellationToken cancellation) {
			var identity = GetIdentity(workspace, "YouTube");
			if (identity == null || identity.ChannelId != channel) throw new InvalidOperationException("Connect the selected YouTube channel in Accounts.");
			// The channel is checked above; a video that is no longer listed throws instead of
			// returning an empty observation.
			var video = await VerifyYouTubeVideoAsync(workspace, remoteId, cancellation).ConfigureAwait(false);
			if (video == null) throw new InvalidOperationException("YouTube no longer lists this video on the channel.");
			// Public maps to Published, a pending publishAt to Scheduled, and anything else to
			// YouTube's raw privacy status. ScheduledUtc falls back to the published time.
			return new UnifiedCorrectionObservation {
				WorkspaceId = workspace, Platform = "YouTube", AccountId = channel, RemoteId = remoteId, ApiVerified = true, Status = video.PrivacyStatus == "public" ? "Published" : video.PublishAtUtc.HasValue ? "Scheduled" : video.PrivacyStatus,
				ScheduledUtc = video.PublishAtUtc ?? video.PublishedAtUtc, ObservedUtc = video.VerifiedUtc, Title = video.Title, Caption = video.Description, Tags = video.Tags ?? new List<string>(),
				VerifiedFields = new List<string> { "ScheduledUtc", "Title", "Caption", "Tags" }
			};
		}
	}
}
