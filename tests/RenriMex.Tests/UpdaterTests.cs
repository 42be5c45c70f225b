/*
 * Tests UpdaterOptions and RenriMexUpdater running on Velopack. They cover how the feed URL is
 * formed, how an app without a Velopack install stops every operation early, and how a check reads
 * a release index from a local folder. VelopackApp.Build().Run() installs a locator for the whole
 * process, so tests that swap it first set or later restore the platform default.
 */
using RenriMex.Updater;
using Velopack;
using Velopack.Locators;
using Xunit;

namespace RenriMex.Tests;

public class UpdaterTests
{
    [Fact]
    public void FeedUrlJoinsBaseAndAppIdWithOneSlash()
    {
        // Slashes are trimmed on both sides of the join, so a trailing slash on the base and
        // slashes around the id still give one separator.
        var o = new UpdaterOptions { FeedBaseUrl = "http://127.0.0.1:1/feed/", AppId = "/hub/" };
        Assert.Equal("http://127.0.0.1:1/feed/hub", o.FeedUrl);
        // An AppId of only whitespace makes FeedUrl throw.
        Assert.Throws<InvalidOperationException>(() => new UpdaterOptions { AppId = "  " }.FeedUrl);
    }

    [Fact]
    public async Task UninstalledAppReportsNotInstalledWithoutTouchingTheFeed()
    {
        // Under the test runner the platform default locator finds no Velopack install, so the
        // updater reports itself as not installed.
        VelopackApp.Build().SetLocator(VelopackLocator.CreateDefaultForPlatform()).Run();
        var lines = new List<string>();
        // Port 1 on loopback: any attempt to reach the feed would fail, not answer.
        var u = new RenriMexUpdater(new UpdaterOptions { FeedBaseUrl = "http://127.0.0.1:1", AppId = "hub" }, lines.Add);
        Assert.False(u.IsInstalled);
        Assert.Equal(UpdateOutcome.NotInstalled, (await u.CheckAsync()).Outcome);
        Assert.Equal(UpdateOutcome.NotInstalled, (await u.DownloadAsync()).Outcome);
        // Even with a restart requested, UpdateAsync returns early and reports no update.
        var r = await u.UpdateAsync(restartIfUpdated: true);
        Assert.Equal(UpdateOutcome.NotInstalled, r.Outcome);
        Assert.False(r.HasUpdate);
        Assert.Throws<InvalidOperationException>(() => u.ApplyAndRestart());
        Assert.Contains(lines, l => l.Contains("Not a Velopack install"));
    }

    [Fact]
    public async Task CheckReadsALocalFeedFolder()
    {
        var feed = Directory.CreateTempSubdirectory("rmx-feed").FullName;
        var app = Path.Combine(feed, "hub");
        Directory.CreateDirectory(app);
        // Release rewrites the stable channel index with one full package of the given version.
        // Only CheckAsync runs here, so the version is the field that matters.
        void Release(string v) => File.WriteAllText(Path.Combine(app, "releases.stable.json"),
            "{\"Assets\":[{\"PackageId\":\"hub\",\"Version\":\"" + v + "\",\"Type\":\"Full\",\"FileName\":\"hub-" + v + "-full.nupkg\",\"SHA1\":\"00\",\"SHA256\":\"00\",\"Size\":1}]}");
        // The test locator reports "hub" as installed at 1.0.0, with a packages folder inside the
        // feed directory.
        var locator = new TestVelopackLocator("hub", "1.0.0", Path.Combine(feed, "packages"), null);
        VelopackApp.Build().SetLocator(locator).Run();
        try
        {
            // FeedBaseUrl can be a local folder; joined with the id, it points at the hub folder
            // that holds releases.stable.json.
            var u = new RenriMexUpdater(new UpdaterOptions { FeedBaseUrl = feed, AppId = "hub" });
            Release("1.0.0");
            // Matching the installed version gives UpToDate. Rewriting the index then changes the
            // same updater's answer, so each check rereads the feed.
            Assert.Equal(UpdateOutcome.UpToDate, (await u.CheckAsync()).Outcome);
            Release("1.2.0");
            var r = await u.CheckAsync();
            Assert.Equal(UpdateOutcome.UpdateAvailable, r.Outcome);
            Assert.Equal("1.2.0", r.Version);
            Assert.True(r.HasUpdate);
        }
        finally
        {
            // Puts back the default locator so later tests in the process do not see the test
            // install.
            VelopackApp.Build().SetLocator(VelopackLocator.CreateDefaultForPlatform()).Run();
            Directory.Delete(feed, true);
        }
    }
}
