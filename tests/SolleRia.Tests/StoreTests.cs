/*
 * Exercises the store directly in a temporary folder. It round-trips two workspaces through SaveTo
 * and LoadFrom, refuses a save from a copy loaded before another save landed, and falls back to
 * the backup when state.json is damaged. Each test creates its own folder and deletes it in
 * finally, so no test sees another's files.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>
    /// The app's core checks and its store, run directly: DesktopLicense.Start refuses, so the app
    /// itself never gets this far here.
    /// </summary>
    public class StoreTests
    {
        [Fact]
        public void SelfTestPasses()
        {
            // The exact text is compared, so any change in the number of core checks breaks this
            // test.
            Assert.Equal("6 core checks passed.", Engine.SelfTest());
        }

        [Fact]
        public void SaveAndLoadKeepTwoWorkspacesApart()
        {
            string dir = TempFolder.Create("solleria-store-");
            try
            {
                var state = new AppState();
                state.Workspaces.Add(new Workspace { Id = "a", Name = "Alpha" });
                state.Workspaces.Add(new Workspace { Id = "b", Name = "Beta" });
                state.ActiveWorkspaceId = "a";
                // With a active, Settings edits a's settings, as the values loaded for a confirm
                // below.
                state.Settings.TimeZoneId = "UTC";
                state.Settings.MaxPerDay = 1;
                // Only b's time zone is set, so b keeps the daily limit SettingsFor gives a fresh
                // workspace.
                state.SettingsFor("b").TimeZoneId = "Eastern Standard Time";
                state.Videos.Add(new Video { Id = "va", WorkspaceId = "a", Name = "clip-a", Hash = "aa", Duration = TimeSpan.FromSeconds(7) });
                state.Videos.Add(new Video { Id = "vb", WorkspaceId = "b", Name = "clip-b", Hash = "bb" });
                state.Posts.Add(new ScheduledPost { Id = "pa", WorkspaceId = "a", VideoId = "va", Platform = "YouTube", LocalTime = "2099-01-01 07:00", TimeZoneId = "UTC", Status = "Prepared", Sha256 = "aa", State = "scheduled" });
                state.Posts.Add(new ScheduledPost { Id = "pb", WorkspaceId = "b", VideoId = "vb", Platform = "TikTok", LocalTime = "2099-01-02 19:00", TimeZoneId = "Eastern Standard Time", Status = "Prepared" });
                Store.SaveTo(state, dir);

                AppState loaded = Store.LoadFrom(dir);
                Assert.Equal(new[] { "a", "b" }, loaded.Workspaces.Select(w => w.Id));
                Assert.Equal("a", loaded.ActiveWorkspaceId);
                Assert.Equal(1, loaded.Settings.MaxPerDay);
                Assert.Equal("UTC", loaded.SettingsFor("a").TimeZoneId);
                Assert.Equal("Eastern Standard Time", loaded.SettingsFor("b").TimeZoneId);
                // b's limit was never set and reads back as 2, not a's 1, so one workspace's
                // settings do not leak into the other.
                Assert.Equal(2, loaded.SettingsFor("b").MaxPerDay);
                Video a = Assert.Single(loaded.Videos, v => v.WorkspaceId == "a");
                // DisplayName comes back as the saved Name.
                Assert.Equal("clip-a", a.DisplayName);
                Assert.Equal(TimeSpan.FromSeconds(7), a.Duration);
                // b's video had no duration, and the null survives the round trip instead of
                // becoming zero.
                Assert.Null(Assert.Single(loaded.Videos, v => v.WorkspaceId == "b").Duration);
                ScheduledPost pa = Assert.Single(loaded.Posts, p => p.WorkspaceId == "a");
                Assert.Equal(new[] { "va", "aa", "scheduled" }, new[] { pa.VideoId, pa.Sha256, pa.State });
                Assert.Equal("vb", Assert.Single(loaded.Posts, p => p.WorkspaceId == "b").VideoId);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void SaveFromAnOutdatedCopyIsRefused()
        {
            string dir = TempFolder.Create("solleria-store-");
            try
            {
                // The first load of an empty folder seeds the library.
                AppState first = Store.LoadFrom(dir);
                // Both copies are loaded from the same saved state before either of them saves.
                AppState second = Store.LoadFrom(dir);
                first.Settings.MaxPerDay = 1;
                Store.SaveTo(first, dir);
                second.Settings.MaxPerDay = 2;
                // first's save has already replaced the state second was loaded from, so second's
                // save is refused with InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => Store.SaveTo(second, dir));
                // The refused save wrote nothing, and the folder still holds first's value of 1.
                Assert.Equal(1, Store.LoadFrom(dir).Settings.MaxPerDay);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void BackupIsUsedWhenTheSavedFileIsDamaged()
        {
            string dir = TempFolder.Create("solleria-store-");
            try
            {
                AppState state = Store.LoadFrom(dir);
                string name = state.Workspaces.Single().Name;
                // The second save keeps the first as state.json.bak.
                Store.SaveTo(state, dir);
                // Only state.json is overwritten, with text that is not valid JSON, and the backup
                // is left intact.
                File.WriteAllText(Path.Combine(dir, "state.json"), "{ damaged");
                AppState recovered = Store.LoadFrom(dir);
                Assert.Equal(name, recovered.Workspaces.Single().Name);
                Assert.Contains(recovered.Activity, e => e.Message == "Recovered saved data from backup.");
                // The damaged file is set aside under exactly one state.json.corrupt- name.
                Assert.Single(Directory.GetFiles(dir, "state.json.corrupt-*"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
