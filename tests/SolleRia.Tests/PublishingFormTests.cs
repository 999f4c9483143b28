using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// The checks the Facebook publishing form runs before anything is prepared: whether the
    /// source file is still the imported one, and how the Page's known calendar facts weigh on
    /// the chosen time.
    /// </summary>
    public class PublishingFormTests : IDisposable
    {
        const string Workspace = "creator-1", Page = "1111", Zone = "Eastern Standard Time";
        readonly string root = Path.Combine(Path.GetTempPath(), "publishing-form-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        Video Source()
        {
            Directory.CreateDirectory(root);
            string path = Path.Combine(root, "clip.mp4");
            File.WriteAllBytes(path, Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray());
            return new Video { Id = "v1", WorkspaceId = Workspace, Path = path, Title = "Clip", Hash = UpdateClient.Sha256(path), Length = 4096, ModifiedUtc = File.GetLastWriteTimeUtc(path) };
        }

        [Fact]
        public void SourceCheck_RefusesAFileRewrittenAfterImportEvenWithTheSameSizeAndTime()
        {
            Video video = Source();
            Assert.True(LocalTitleReconciliation.Current(video));
            // Same length, and the write time put back: only the hash can tell.
            byte[] bytes = File.ReadAllBytes(video.Path); bytes[100] ^= 0xFF; File.WriteAllBytes(video.Path, bytes);
            File.SetLastWriteTimeUtc(video.Path, video.ModifiedUtc);
            Assert.False(LocalTitleReconciliation.Current(video));
        }

        [Fact]
        public void Review_WeighsThePagesKnownFactsAgainstTheChosenTime()
        {
            Video video = Source();
            DateTime now = DateTime.UtcNow;
            var zone = TimeZoneInfo.FindSystemTimeZoneById(Zone);
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(now, zone).Date.AddDays(3).AddHours(9);
            DateTime target = TimeZoneInfo.ConvertTimeToUtc(local, zone);
            Func<string, DateTime, UploadExistingFact> fact = (id, utc) => new UploadExistingFact { WorkspaceId = Workspace, Platform = "Facebook", AccountId = Page, RemoteId = id, Status = "Scheduled", ScheduledUtc = utc, ObservedUtc = now.AddMinutes(-5) };
            Func<List<UploadExistingFact>, bool, FacebookPublishReviewResult> review = (facts, selected) => FacebookPublishingFormRules.Review(new FacebookPublishReviewInput
            {
                UserSelectedRelease = selected, WorkspaceId = Workspace, PageId = Page, PublishingAuthorized = true, Source = video, SourceCurrent = true,
                LocalTarget = local.ToString("yyyy-MM-dd HH:mm"), TimeZoneId = Zone, NowUtc = now, Title = "Clip", Caption = "Caption",
                DisclosureReviewed = true, ManualQueueReviewed = true, KnownFacts = facts
            });

            // Another post at the exact time and a second one that day: advice for a release the
            // user chose, refusals otherwise.
            var crowded = new List<UploadExistingFact> { fact("1111_1", target), fact("1111_2", target.AddHours(4)) };
            FacebookPublishReviewResult chosen = review(crowded, true);
            Assert.True(chosen.Allowed);
            Assert.Equal(target, chosen.TargetUtc);
            Assert.Contains(chosen.Advisories, a => a.Contains("exact time"));
            Assert.Contains(chosen.Advisories, a => a.Contains("two Facebook posts"));
            FacebookPublishReviewResult automatic = review(crowded, false);
            Assert.False(automatic.Allowed);
            Assert.Equal(2, automatic.Reasons.Count);

            // A fact confirmed for this exact source blocks another copy.
            var confirmed = fact("1111_3", target.AddDays(-1)); confirmed.AssociationConfirmed = true; confirmed.SourceHash = video.Hash;
            FacebookPublishReviewResult copy = review(new List<UploadExistingFact> { confirmed }, true);
            Assert.False(copy.Allowed);
            Assert.Contains(copy.Reasons, r => r.Contains("exact source"));
        }
    }
}
