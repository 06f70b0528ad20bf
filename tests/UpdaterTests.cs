/*
 * Tests Updater against a TestServer inside a temp folder. They cover a first install, an
 * unchanged rerun, repairs that spare Dat-mode files, manifest deletions, downloads whose hash
 * never matches and the retry rule for manifest fetches. Further tests check containment of
 * relative paths, launcher version comparison and validation of the manifest URL in launcher.json.
 */
using System.Net.Http;

namespace Dreamland.Tests;

public class UpdaterTests
{
    /// <summary>
    /// A Progress with no handler, so reports are discarded.
    /// </summary>
    static readonly IProgress<UpdateProgress> NoProgress = new Progress<UpdateProgress>();

    [Fact]
    public async Task FreshInstallDownloadsEveryFileThenNothing()
    {
        using var server = new TestServer();
        using var dir = new TempDir();
        var manifest = server.Publish(new() { ["readme.txt"] = "hello", ["Data/art.mul"] = "art", ["ClassicUO/ClassicUO.exe"] = "client" });
        var updater = new Updater(server.Config(), dir.Path);

        // UpdateAsync returns the number of files it downloaded: all 3 on a fresh install.
        Assert.Equal(3, await updater.UpdateAsync(await updater.FetchManifestAsync(default), false, NoProgress, default));
        Assert.Equal("art", File.ReadAllText(dir["Data/art.mul"]));
        Assert.Equal("client", File.ReadAllText(dir["ClassicUO/ClassicUO.exe"]));
        // No leftover .part files may remain after a successful run.
        Assert.Empty(Directory.GetFiles(dir.Path, "*.part", SearchOption.AllDirectories));

        // Files that already match are not fetched again: readme.txt was requested once, during
        // the first run.
        Assert.Equal(0, await updater.UpdateAsync(manifest, false, NoProgress, default));
        Assert.Equal(1, server.Hits["files/readme.txt"]);
    }

    [Fact]
    public async Task SecondRunRepairsChangedFilesKeepsDatFilesAndDeletes()
    {
        using var server = new TestServer();
        using var dir = new TempDir();
        var manifest = server.Publish(new() { ["readme.txt"] = "hello", ["settings.dat"] = "defaults", ["old.txt"] = "old" }, "2.0", "settings.dat");
        var updater = new Updater(server.Config(), dir.Path);
        await updater.UpdateAsync(manifest, false, NoProgress, default);

        File.WriteAllText(dir["readme.txt"], "changed by hand");
        File.WriteAllText(dir["settings.dat"], "the user's own settings");
        // The republished manifest leaves out old.txt, so only the Delete list below removes it.
        manifest = server.Publish(new() { ["readme.txt"] = "hello", ["settings.dat"] = "new defaults" }, "2.1", "settings.dat");
        manifest.Delete.Add("old.txt");
        manifest.Delete.Add(".launcher/state.json");

        // Only readme.txt is fetched again: an existing Dat-mode file keeps its content even
        // though the manifest's hash changed.
        Assert.Equal(1, await updater.UpdateAsync(manifest, false, NoProgress, default));
        Assert.Equal("hello", File.ReadAllText(dir["readme.txt"]));
        Assert.Equal("the user's own settings", File.ReadAllText(dir["settings.dat"]));
        Assert.False(File.Exists(dir["old.txt"]));
        // Deleting is limited to the updater's files, so the .launcher entry stays.
        Assert.True(File.Exists(dir[".launcher/state.json"]), "the launcher's own files are not the updater's to delete");
    }

    [Fact]
    public async Task FileWhoseHashNeverMatchesFailsTheUpdate()
    {
        using var server = new TestServer();
        using var dir = new TempDir();
        var manifest = server.Publish(new() { ["good.txt"] = "good", ["bad.txt"] = "bad" });
        // Gives bad.txt a hash its served bytes do not match.
        manifest.Files.Single(f => f.Path == "bad.txt").Sha256 = new string('0', 64);

        var error = await Assert.ThrowsAsync<IOException>(() => new Updater(server.Config(), dir.Path).UpdateAsync(manifest, false, NoProgress, default));

        // The error message gives the number of failed files and the current log file.
        Assert.Equal(L.DownloadsFailed(1, Log.CurrentFile), error.Message);
        // Two requests: the first download plus one retry.
        Assert.Equal(2, server.Hits["files/bad.txt"]);
        // One failed file does not undo the others, and nothing is installed under the failing
        // name.
        Assert.True(File.Exists(dir["good.txt"]));
        Assert.False(File.Exists(dir["bad.txt"]));
    }

    [Fact]
    public async Task ManifestServerErrorIsRetriedNotFoundIsNot()
    {
        using var server = new TestServer();
        using var dir = new TempDir();
        var updater = new Updater(server.Config(), dir.Path);

        // A 404 is not retried: a single hit, then HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => updater.FetchManifestAsync(default));
        Assert.Equal(1, server.Hits["manifest.json"]);

        server.Publish(new() { ["readme.txt"] = "hello" }, "4.0");
        server.FailFirst["manifest.json"] = 2;   // the next request (hit 2) answers 500
        Assert.Equal("4.0", (await updater.FetchManifestAsync(default)).Version);
        // Three hits in all: the earlier 404, the 500 and the successful retry.
        Assert.Equal(3, server.Hits["manifest.json"]);
    }

    [Fact]
    public void PathsOutsideTheInstallationAreRefused()
    {
        using var dir = new TempDir();
        Assert.Equal(dir["Data/art.mul"], FileHash.ResolveInside(dir.Path, "Data/art.mul"));
        Assert.Throws<InvalidDataException>(() => FileHash.ResolveInside(dir.Path, "../evil.exe"));
        // A path that climbs out through ".." is refused even when it starts inside.
        Assert.Throws<InvalidDataException>(() => FileHash.ResolveInside(dir.Path, "Data/../../evil.exe"));
    }

    [Fact]
    public void LauncherUpdateIsOfferedOnlyForANewerVersion()
    {
        var current = SelfUpdater.CurrentVersion;
        Manifest With(string version) => new() { Launcher = new LauncherInfo { Version = version } };

        // Build is -1 when the version has no build part, so Math.Max makes the next build 1.
        Assert.True(SelfUpdater.IsUpdateAvailable(With($"{current.Major}.{current.Minor}.{Math.Max(current.Build, 0) + 1}")));
        Assert.False(SelfUpdater.IsUpdateAvailable(With(current.ToString())));
        // An unparsable version and a missing launcher entry both offer no update.
        Assert.False(SelfUpdater.IsUpdateAvailable(With("not a version")));
        Assert.False(SelfUpdater.IsUpdateAvailable(new Manifest()));
    }

    [Fact]
    public void ConfigNeedsAnHttpManifestUrl()
    {
        // Before this test writes launcher.json, Load yields a manifest URL on localhost:8080.
        Assert.StartsWith("http://localhost:8080/", LauncherConfig.Load().ManifestUrl);

        var path = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        // A non-HTTP scheme such as ftp is rejected with InvalidDataException.
        File.WriteAllText(path, "{ \"manifestUrl\": \"ftp://example.invalid/manifest.json\" }");
        try
        {
            Assert.Throws<InvalidDataException>(() => LauncherConfig.Load());
        }
        finally
        {
            // Removed so that later calls to Load see no launcher.json again.
            File.Delete(path);
        }
    }
}
