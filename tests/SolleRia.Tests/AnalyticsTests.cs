using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// Analytics: report refresh, the dashboard's period figures, observation history and best
    /// posting times.
    /// </summary>
    public class AnalyticsTests
    {
        static readonly DateTime Now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// FakeGoogle with YouTube Analytics' reports added: one row a day of the asked period
        /// (100 views on the first day, one more each day), one country and one audience group.
        /// </summary>
        sealed class ReportingGoogle : IAccountTransport
        {
            public readonly FakeGoogle Google = new FakeGoogle();
            public Task<AccountHttpReply> SendAsync(string method, Uri uri, Dictionary<string, string> headers, string body, CancellationToken cancellation)
            {
                if (uri.Host != "youtubeanalytics.googleapis.com") return Google.SendAsync(method, uri, headers, body, cancellation);
                string bearer;
                if (!headers.TryGetValue("Authorization", out bearer) || bearer != "Bearer " + Google.Access) return Task.FromResult(new AccountHttpReply { StatusCode = 401, Body = "{}" });
                var query = Forms.Parse(uri.Query);
                DateTime start = DateTime.ParseExact(query["startDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture), end = DateTime.ParseExact(query["endDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                object[] rows = query["dimensions"] == "day" ? Enumerable.Range(0, (end - start).Days + 1).Select(i => (object)new object[] { start.AddDays(i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 100 + i, 5, 2, 1 }).ToArray()
                    : query["dimensions"] == "country" ? new object[] { new object[] { "DE", 400 } }
                    : new object[] { new object[] { "age25-34", "female", 60.5 } };
                return Task.FromResult(new AccountHttpReply { StatusCode = 200, Body = new JavaScriptSerializer().Serialize(new { rows = rows }) });
            }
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
        public async Task RefreshStoresThePeriodReportAndRecordsTheChannelTotals()
        {
            // AnalyticsData.RefreshAsync reads through the process-wide AccountConnections service,
            // whose transport is the real HTTP one, and its Load step reads the Studio caches behind
            // MainWindow, so the steps it takes are run here one by one: the account service with
            // Google answered by ReportingGoogle, then the report and history stores.
            string workspace = "w1", root = TempFolder.Create("solleria-analytics-");
            var google = new ReportingGoogle();
            google.Google.Scope = AccountConnectionService.ReadScope + " " + AccountConnectionService.AnalyticsScope;
            google.Google.AddVideo("aaaaaaaaaaa", "public", null, DateTime.UtcNow.AddDays(-3));
            var service = new AccountConnectionService(Path.Combine(root, "accounts"), google, (w, url) => google.Google.SignIn(url, false));
            await service.ConnectYouTubeAsync(workspace, new GoogleOAuthConfig { ClientId = "123-abc.apps.googleusercontent.com", ClientSecret = "GOCSPX-secret" }, CancellationToken.None);
            AccountIdentity channel = (await service.SyncYouTubeAsync(workspace, CancellationToken.None)).Identity;
            // The 7-day period RefreshAsync asks for ends the YouTube reporting day before today;
            // with no earlier report the answer is saved as it came.
            DateTime end = AnalyticsData.ReportingToday("YouTube", DateTime.UtcNow).AddDays(-1);
            AnalyticsReportData report = await service.ReadAnalyticsReportsAsync(workspace, end.AddDays(-6), end, CancellationToken.None);
            var reports = new AnalyticsReportStore(Path.Combine(root, "analytics-reports"));
            reports.Write(workspace, channel.ChannelId, null, 7, end, AnalyticsData.MergeYouTubeRefresh(null, report));
            // Load records the cached channel's lifetime totals as one observation.
            var history = new AnalyticsHistoryStore(Path.Combine(root, "analytics-observations"));
            history.Record(workspace, new List<AnalyticsSourceData> { new AnalyticsSourceData { Platform = "YouTube", Connected = true, AccountId = channel.ChannelId, AccountName = channel.DisplayName, ObservedUtc = channel.LastSyncUtc, Views = channel.Views, Followers = channel.Subscribers } });

            AnalyticsReportData saved = reports.Read<AnalyticsReportData>(workspace, FakeGoogle.Channel, null, 7, end);
            Assert.Equal(Enumerable.Range(100, 7).Select(v => (long)v), saved.Daily.Select(p => p.Views));
            Assert.Equal(end, saved.Daily.Last().Date);
            Assert.Equal(400, saved.Regions.Single(r => r.Label == "DE").Value);
            Assert.Equal(60.5, saved.Audience.Single(a => a.Label == "age25-34 female").Value);
            Assert.Equal("YouTube analytics are current.", saved.Status);
            AnalyticsObservation point = history.Read(workspace).Single();
            Assert.Equal(FakeGoogle.Channel, point.AccountId);
            Assert.Equal(new long?[] { 1200, 34 }, new[] { point.Views, point.Followers });
        }

        [Fact]
        public void DashboardShowsTheSavedReportOfTheChosenPeriodForTheConnectedChannel()
        {
            var store = new AnalyticsReportStore(TempFolder.Create("solleria-analytics-"));
            string workspace = "w-period-" + Guid.NewGuid().ToString("N");
            DateTime end = AnalyticsData.ReportingToday("YouTube", DateTime.UtcNow).AddDays(-1);
            var report = new AnalyticsReportData { AccountId = "UC1", StartDate = end.AddDays(-6), EndDate = end, ReceivedUtc = DateTime.UtcNow, Status = "YouTube analytics are current.", DailyReadSucceeded = true };
            report.Daily.Add(new AnalyticsDailyPoint { Platform = "YouTube", AccountId = "UC1", Date = end, Views = 40 });
            store.Write(workspace, "UC1", null, 7, end, report);
            var data = new AnalyticsDashboardData { WorkspaceId = workspace };
            foreach (string platform in new[] { "YouTube", "Instagram", "TikTok", "Facebook" }) data.Sources.Add(new AnalyticsSourceData { Platform = platform, WorkspaceId = workspace });
            data.Sources[0].Connected = true; data.Sources[0].AccountId = "UC1";
            // A fresh launch restores the saved 7-day report and shows its figures for that period;
            // the 28-day period has no report yet and shows none.
            AnalyticsData.RestoreSavedReports(data, 7, store);
            AnalyticsDashboardData shown = AnalyticsData.ApplyReports(data, 7);
            Assert.Equal(40, shown.Daily.Single().Views);
            Assert.Equal("YouTube analytics are current.", shown.ReportStatus);
            AnalyticsData.RestoreSavedReports(data, 28, store);
            Assert.Empty(AnalyticsData.ApplyReports(data, 28).Daily);
            // Another connected channel never shows this channel's figures.
            data.Sources[0].AccountId = "UC2";
            Assert.Empty(AnalyticsData.ApplyReports(data, 7).Daily);
        }

        [Fact]
        public void HistoryRecordsEachObservationOnce()
        {
            var store = new AnalyticsHistoryStore(TempFolder.Create("solleria-analytics-"));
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
