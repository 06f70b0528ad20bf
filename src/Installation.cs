using System.Diagnostics;
using Microsoft.Win32;

namespace Dreamland.Launcher;

/// <summary>
/// The installed launcher: a folder holding DreamlandLauncher.exe and its .launcher folder (logs,
/// state and preferences), its shortcuts and its per-user uninstall entry.
/// </summary>
public static class Installation
{
    public const string ExeName = "DreamlandLauncher.exe";
    const string MarkerDir = ".launcher";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    static bool OnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>The launcher's own exe (not the runtime's, which Environment.ProcessPath names under Mono).</summary>
    public static string RunningExe => Application.ExecutablePath;

    public static string RunningDir => Path.GetDirectoryName(RunningExe)!;

    public static bool IsRunningInstalled =>
        Path.GetFileName(RunningExe).Equals(ExeName, StringComparison.OrdinalIgnoreCase) && IsInstalledAt(RunningDir);

    public static bool IsInstalledAt(string dir) =>
        File.Exists(Path.Combine(dir, ExeName)) && Directory.Exists(Path.Combine(dir, MarkerDir));

    /// <summary>The full path of {dir}/{ShardName} (dir itself when it already ends in ShardName); throws for an empty, relative or invalid folder.</summary>
    public static string NormalizeTarget(LauncherConfig config, string dir)
    {
        dir = dir.Trim();
        if (dir.Length == 0 || !IsFullyQualified(dir))
            throw new ArgumentException(L.InvalidFolder + ": " + dir);
        var full = Path.GetFullPath(dir);
        var trimmed = full.Length > Path.GetPathRoot(full)!.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        return Path.GetFileName(trimmed).Equals(config.ShardName, StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : Path.Combine(trimmed, config.ShardName);
    }

    // "C:folder" and "\folder" are relative on Windows although rooted.
    static bool IsFullyQualified(string dir) => OnWindows
        ? dir.StartsWith(@"\\") || dir.Length >= 3 && dir[1] == ':' && dir[2] is '\\' or '/'
        : Path.IsPathRooted(dir);

    /// <summary>Installs the running launcher into <paramref name="target"/> and returns the installed exe's path.</summary>
    public static string Install(LauncherConfig config, string target, InstallOptions options)
    {
        Log.Info($"Instalando em {target}.");
        Directory.CreateDirectory(Path.Combine(target, MarkerDir));
        var exe = Path.Combine(target, ExeName);
        if (!string.Equals(Path.GetFullPath(RunningExe), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(RunningExe, exe, overwrite: true);
            var json = Path.Combine(RunningDir, "launcher.json");
            if (File.Exists(json))
                File.Copy(json, Path.Combine(target, "launcher.json"), overwrite: true);
        }
        if (options.DesktopShortcut)
            WriteShortcut(DesktopShortcut(config), exe);
        if (options.StartMenuShortcut)
            WriteShortcut(StartMenuShortcut(config), exe);
        Register(config, target);
        return exe;
    }

    public static void RefreshRegistration(LauncherConfig config) => Register(config, RunningDir);

    static void Register(LauncherConfig config, string dir)
    {
        var exe = Path.Combine(dir, ExeName);
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey + config.ShardName);
        key.SetValue("DisplayName", config.ShardName);
        key.SetValue("DisplayVersion", SelfUpdater.CurrentVersion.ToString(3));
        key.SetValue("InstallLocation", dir);
        key.SetValue("DisplayIcon", exe);
        key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --silent");
    }

    /// <summary>The registered installation, else the one in the default folder, else null.</summary>
    public static string? FindExisting(LauncherConfig config)
    {
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey + config.ShardName))
        {
            if (key?.GetValue("InstallLocation") is string registered && IsInstalledAt(registered))
                return registered;
        }
        try
        {
            var fallback = NormalizeTarget(config, config.DefaultInstallDir);
            return IsInstalledAt(fallback) ? fallback : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Removes the running installation: shortcuts, registration and the whole folder.</summary>
    public static void Uninstall(LauncherConfig config) => Uninstall(config, RunningDir);

    internal static void Uninstall(LauncherConfig config, string dir)
    {
        Log.Info($"Desinstalando {dir}.");
        File.Delete(DesktopShortcut(config));
        File.Delete(StartMenuShortcut(config));
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + config.ShardName, throwOnMissingSubKey: false);
        try
        {
            Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) when (OnWindows && ex is IOException or UnauthorizedAccessException)
        {
            // The running exe can't delete itself on Windows: what is left goes once this process exits.
            var script = $"Wait-Process -Id {Process.GetCurrentProcess().Id} -ErrorAction SilentlyContinue; " +
                         $"Remove-Item -LiteralPath '{dir.Replace("'", "''")}' -Recurse -Force";
            Process.Start(new ProcessStartInfo("powershell.exe", $"-NoProfile -WindowStyle Hidden -Command \"{script}\"")
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });
        }
    }

    /// <summary>Whether the updater may touch a top-level entry: not the launcher's own (.launcher, the exe and its .old/.new, launcher.json).</summary>
    public static bool IsManageable(string topLevelName) =>
        !topLevelName.Equals(MarkerDir, StringComparison.OrdinalIgnoreCase)
        && !topLevelName.StartsWith(ExeName, StringComparison.OrdinalIgnoreCase)
        && !topLevelName.Equals("launcher.json", StringComparison.OrdinalIgnoreCase);

    static string DesktopShortcut(LauncherConfig config) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), config.ShardName + ".url");

    static string StartMenuShortcut(LauncherConfig config) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "Microsoft", "Windows", "Start Menu", "Programs", config.ShardName + ".url");

    /// <summary>An Internet Shortcut file to the exe: plain text, so no COM is needed to write it.</summary>
    static void WriteShortcut(string path, string exe)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path,
            $"[InternetShortcut]\r\nURL={new Uri(exe).AbsoluteUri}\r\nWorkingDirectory={Path.GetDirectoryName(exe)}\r\n" +
            $"IconFile={exe}\r\nIconIndex=0\r\n");
    }
}
