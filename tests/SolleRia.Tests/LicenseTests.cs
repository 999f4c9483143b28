/*
 * Checks that a refused licence start leaves every licensed call throwing, that a refused seat
 * blocks adding a workspace, and that hosted editor drafts spend credits. The credit test sets a
 * balance through LicenseService and puts it back to zero in a finally block, so later tests start
 * from an empty balance again.
 */
using System;
using SolleRia.Licensing;
using Xunit;

namespace SolleRia.Tests
{
    /// <summary>DesktopLicense against the licence service's stand-in, which refuses the licence.</summary>
    public class LicenseTests
    {
        [Fact]
        public void StartIsRefusedAndLicensedAsksThrow()
        {
            Assert.False(DesktopLicense.Start(false));
            // Once the start has been refused, each licensed call throws InvalidOperationException
            // instead of returning a failure value.
            Assert.Throws<InvalidOperationException>(() => DesktopLicense.Select("a"));
            Assert.Throws<InvalidOperationException>(() => DesktopLicense.Feature("a", "studio"));
            Assert.Throws<InvalidOperationException>(() => DesktopLicense.Post("a", "TikTok", "open-id", "op", "reserve"));
            Assert.Throws<InvalidOperationException>(() => DesktopLicense.Bind("a", new[] { "TikTok", "open-id" }));
        }

        [Fact]
        public void RefusedSeatAddsNoWorkspace()
        {
            Assert.False(DesktopLicense.Start(false));
            var state = new AppState();
            state.Workspaces.Add(new Workspace { Id = "a", Name = "Alpha" });
            // The refusal leaves the list untouched, so the one workspace added directly is all
            // that remains.
            Assert.Throws<InvalidOperationException>(() => state.AddWorkspace("Beta"));
            Assert.Single(state.Workspaces);
        }

        [Fact]
        public void DraftsNeedCredits()
        {
            var owner = new DesktopLicense.OwnerSecret(null);
            DesktopLicense.Reply unpaid = DesktopLicense.ReadCreditBalance(owner).Result;
            // With no owner secret, included and purchased credits both read as zero.
            Assert.Equal(0, unpaid.included + unpaid.purchased);
            Assert.Throws<InvalidOperationException>(() => DesktopLicense.GenerateWorkspaceEditorDraft("a", "v", "hash", "A walk by the sea", "Alpha"));
            LicenseService.SetBalance(1, 0, 30, "creator");
            try
            {
                // With one credit, the brief's first line becomes the title, and the text is that
                // title, a blank line, then the whole brief.
                DesktopLicense.HostedDraft draft = DesktopLicense.GenerateWorkspaceEditorDraft("a", "v", "hash", "A walk by the sea\nWaves at dusk.", "Alpha");
                Assert.Equal("A walk by the sea", draft.title);
                Assert.Equal("A walk by the sea" + Environment.NewLine + Environment.NewLine + "A walk by the sea\nWaves at dusk.", draft.text);
                // That single draft used the one included credit, so the next brief is refused.
                Assert.Equal(0, DesktopLicense.ScopedDraftBalance(s => { }).included);
                Assert.Throws<InvalidOperationException>(() => DesktopLicense.GenerateWorkspaceEditorDraft("a", "v", "hash", "Another brief", "Alpha"));
            }
            finally { LicenseService.SetBalance(0, 0, null, null); }
        }
    }
}
