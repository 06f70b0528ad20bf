/*
 * Exercises Installation against real per-user locations: the HKCU uninstall key, the desktop and
 * the Start Menu folder. The shard name gets a random suffix so these entries cannot collide with
 * a real install. The finally block removes the shortcut and key even when an assertion fails.
 */
using Microsoft.Win32;

namespace Dreamland.Tests;

public class InstallationTests
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER. The shard name is appended to form each install's own key.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    [Fact]
    public void NormalizeTargetAddsTheShardFolderOnce()
    {
        var config = new LauncherConfig { ShardName = "Dreamland" };
        using var dir = new TempDir();

        // The shard folder is appended to a bare parent but not added again when it is already the
        // last segment.
        Assert.Equal(dir["Dreamland"], Installation.NormalizeTarget(config, dir.Path));
        // A trailing separator is dropped before comparing.
        Assert.Equal(dir["Dreamland"], Installation.NormalizeTarget(config, dir["Dreamland"] + Path.DirectorySeparatorChar));
        Assert.Equal(dir["Dreamland"], Installation.NormalizeTarget(config, "  " + dir.Path + "  "));
        // Empty and relative paths are rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => Installation.NormalizeTarget(config, ""));
        Assert.Throws<ArgumentException>(() => Installation.NormalizeTarget(config, "Games/Dreamland"));
    }

    [Fact]
    public void InstallFindAndUninstall()
    {
        using var root = new TempDir();
        // Eight hex characters from a GUID make the name unique per run.
        var config = new LauncherConfig { ShardName = "DreamlandTest" + Guid.NewGuid().ToString("N").Substring(0, 8), InstallDir = root.Path };
        var target = Installation.NormalizeTarget(config, root.Path);
        var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), config.ShardName + ".url");
        var startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                     "Microsoft", "Windows", "Start Menu", "Programs", config.ShardName + ".url");
        try
        {
            // Copies the running launcher into the target as DreamlandLauncher.exe. Only the
            // desktop shortcut is requested, so the Start Menu link must stay absent.
            var exe = Installation.Install(config, target, new InstallOptions { DesktopShortcut = true, StartMenuShortcut = false });

            Assert.Equal(Path.Combine(target, "DreamlandLauncher.exe"), exe);
            Assert.Equal(File.ReadAllBytes(Installation.RunningExe), File.ReadAllBytes(exe));
            Assert.EndsWith(".exe", Installation.RunningExe);   // the program's own exe, not the Mono runtime
            Assert.True(Installation.IsInstalledAt(target));
            // The desktop shortcut is a .url file that holds the exe's file URI.
            Assert.Contains(new Uri(exe).AbsoluteUri, File.ReadAllText(desktop));
            Assert.False(File.Exists(startMenu));
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey + config.ShardName)!)
            {
                Assert.Equal(target, key.GetValue("InstallLocation"));
                // The quiet uninstall command quotes the exe path and passes --uninstall --silent.
                Assert.Equal($"\"{exe}\" --uninstall --silent", key.GetValue("QuietUninstallString"));
            }
            Assert.Equal(target, Installation.FindExisting(config));

            // Without the registration, the default install folder is still found.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + config.ShardName);
            // Found through InstallDir plus the shard name, since the registry entry is gone.
            Assert.Equal(target, Installation.FindExisting(config));

            Installation.Uninstall(config, target);
            Assert.False(Directory.Exists(target));
            Assert.False(File.Exists(desktop));
            Assert.Null(Installation.FindExisting(config));
        }
        finally
        {
            // Neither call throws when the item is already gone: File.Delete ignores missing
            // files, and false turns off the missing-key error.
            File.Delete(desktop);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + config.ShardName, false);
        }
    }

    [Fact]
    public void TheUpdaterLeavesTheLaunchersOwnFilesAlone()
    {
        // The launcher's own folder, exe, its .old and .new copies and its config are excluded
        // from updates.
        foreach (var own in new[] { ".launcher", "DreamlandLauncher.exe", "DreamlandLauncher.exe.old", "DreamlandLauncher.exe.new", "launcher.json" })
            Assert.False(Installation.IsManageable(own), own);
        Assert.True(Installation.IsManageable("ClassicUO"));
    }
}
