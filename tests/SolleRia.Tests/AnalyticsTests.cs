using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// Analytics: observation history, studio period reports and best posting times.
    /// </summary>
    public class AnalyticsTests
    {
        static readonly DateTime Now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        static string TempDirectory()
        {
            string dir = Path.Combine(Path.GetTempPath(), "solleria-analytics-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Three posts at 16:30 with 1000 views and three at 9:00 with the given views, all in the
        // same week age (8 to 13 days old).
        static List<PostingTimeSample> Samples(long morningViews)
        {
            var samples = new List<PostingTimeSample>();
            for (int i = 0; i < 3; i++)
            {
                samples.Add(new PostingTimeSample { Id = "evening" + i, Utc = Now.Date.AddDays(-8 - i).AddHours(16.5), Value = 1000 });
                samples.Add(new PostingTimeSample { Id = "morning" + i, Utc = Now.Date.AddDays(-11 - i).AddHours(9), Value = morningViews });
            }
            return samples;
        }

        [Fact]
        public void BestPostingTimeIsRefusedWithoutTheLicensedFeature()
        {
            // The licence stand-in never accepts a licence, so the feature check stops the read
            // before any account data is opened.
            var error = Assert.Throws<InvalidOperationException>(() =>
                PostingTimeInsights.Read("w1", "YouTube", TimeZoneInfo.Utc, Now, new List<SupporterComment>()));
            Assert.False(string.IsNullOrWhiteSpace(error.Message));
        }

        [Fact]
        public void BestPostingTimeComesFromRecordedSamples()
        {
            PostingTimeWindow window = PostingTimeInsights.Rank("YouTube", Samples(100), "views", new List<SupporterComment>(), "w1", "UC1", TimeZoneInfo.Utc, Now);
            Assert.NotNull(window);
            Assert.Equal(16, window.Hour);
            Assert.Equal(30, window.PreferredMinute);
            Assert.True(window.FromPosts);
            Assert.StartsWith("3 posts", window.Evidence);
            // The preferred 16:30 is taken, so the nearest free five-minute slot, the earlier
            // one on a tie, is offered.
            DateTime day = Now.Date.AddDays(1);
            var occupied = new HashSet<DateTime> { day.AddHours(16.5) };
            Assert.Equal(day.AddHours(16).AddMinutes(25), PostingTimeInsights.AvailableTime(window, day, TimeZoneInfo.Utc, Now, occupied));
        }

        [Fact]
        public void BestPostingTimeNeedsAClearLiftOrClusteredComments()
        {
            // 1000 against 900 views is no lift above 20%, and without comments there is no window.
            Assert.Null(PostingTimeInsights.Rank("YouTube", Samples(900), "views", new List<SupporterComment>(), "w1", "UC1", TimeZoneInfo.Utc, Now));
            // Ten comments from this account, six of them between 20:00 and 24:00 on three days
            // and two posts, give a comment-based window.
            var comments = new List<SupporterComment>();
            for (int i = 0; i < 6; i++) comments.Add(new SupporterComment { Workspace = "w1", Platform = "YouTube", Account = "UC1", Id = "c" + i, PostId = "p" + (i % 2), CreatedUtc = Now.Date.AddDays(-1 - i % 3).AddHours(21) });
            for (int i = 6; i < 10; i++) comments.Add(new SupporterComment { Workspace = "w1", Platform = "YouTube", Account = "UC1", Id = "c" + i, PostId = "p0", CreatedUtc = Now.Date.AddDays(-2).AddHours(i - 6) });
            PostingTimeWindow window = PostingTimeInsights.Rank("YouTube", Samples(900), "views", comments, "w1", "UC1", TimeZoneInfo.Utc, Now);
            Assert.NotNull(window);
            Assert.Equal(20, window.Hour);
            Assert.False(window.FromPosts);
        }

        [Fact]
        public void HistoryRecordsEachObservationOnce()
        {
            var store = new AnalyticsHistoryStore(TempDirectory());
            var observed = new AnalyticsSourceData { Platform = "YouTube", AccountId = "UC1", ObservedUtc = Now, Views = 50, Likes = 4, Comments = 1, Connected = true };
            var unobserved = new AnalyticsSourceData { Platform = "TikTok", Status = "Not connected" };
            List<AnalyticsObservation> first = store.Record("w1", new List<AnalyticsSourceData> { observed, unobserved });
            // Loading the same cached snapshot again adds no point; a newer observation does.
            store.Record("w1", new List<AnalyticsSourceData> { observed });
            List<AnalyticsObservation> history = store.Record("w1", new List<AnalyticsSourceData> { new AnalyticsSourceData { Platform = "YouTube", AccountId = "UC1", ObservedUtc = Now.AddHours(1), Views = 60 } });
            Assert.Single(first);
            Assert.Equal(new long?[] { 50, 60 }, history.Select(p => p.Views).ToArray());
            Assert.True(history[0].Tracked);
            Assert.False(history[1].Tracked);
            Assert.All(store.Read("w1"), p => Assert.Equal("w1", p.WorkspaceId));
            Assert.Empty(store.Read("w2"));
        }
    }
}
