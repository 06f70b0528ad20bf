/*
 * Wraps the OS calls the launcher needs: finding the desktop folder, setting Unix execute
 * permissions, opening files or web links with the default handler, and running helper commands.
 * Open, Start, TryRun and RunCapture each build a ProcessStartInfo and pass arguments one by one
 * through ArgumentList, so no shell joins or splits them. Failures are logged or turned into false
 * or null rather than thrown, except in Start, which lets Process.Start errors reach its caller.
 */
using System.Diagnostics;

namespace Dreamland.Launcher;

/// <summary>Thin helpers over the OS: opening files/URLs, desktop folder, executable bit.</summary>
public static class Platform
{
   public static bool IsLinux => OperatingSystem.IsLinux();

   /// <summary>Returns the real Desktop folder (honours XDG user dirs on Linux).</summary>
   public static string DesktopDirectory()
   {
      if (IsLinux)
      {
         // Trim strips the trailing newline from the command's output. A missing command, timeout
         // or non-zero exit gives null, and so does a path that does not exist, and both fall back
         // to the Desktop folder under the home directory.
         string? xdg = RunCapture("xdg-user-dir", "DESKTOP")?.Trim();
         if (!string.IsNullOrEmpty(xdg) && Directory.Exists(xdg))
            return xdg;
         return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
      }
      return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
   }

   /// <summary>Marks a file executable (no-op on Windows or when the file is missing).</summary>
   public static void MakeExecutable(string path)
   {
      if (OperatingSystem.IsWindows() || !File.Exists(path))
         return;
      try
      {
         // Sets rwxr-xr-x: the owner can read, write and run; group and others can read and run.
         File.SetUnixFileMode(path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
            UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
      }
      catch (Exception e)
      {
         Log.Warn($"chmod +x {path}: {e.Message}");
      }
   }

   /// <summary>Opens a file, folder or URL with the OS default application.</summary>
   public static void Open(string target)
   {
      try
      {
         // On Linux, xdg-open is started directly without shell execute. Elsewhere,
         // UseShellExecute hands the target to the OS default handler.
         if (IsLinux)
            Start("xdg-open", target);
         else
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
      }
      catch (Exception e)
      {
         Log.Warn($"Não foi possível abrir {target}: {e.Message}");
      }
   }

   /// <summary>Opens an http/https URL only — a config-provided string must never turn into an arbitrary command.</summary>
   public static void OpenUrl(string url)
   {
      // Relative strings and every scheme other than http and https are dropped silently.
      // AbsoluteUri passes the parsed, normalized form to Open.
      if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
         && uri.Scheme is "http" or "https")
         Open(uri.AbsoluteUri);
   }

   /// <summary>Starts a process and forgets it (no stdio redirection).</summary>
   public static void Start(string file, params string[] args)
   {
      ProcessStartInfo info = new(file) { UseShellExecute = false, RedirectStandardOutput = false, RedirectStandardError = false };
      foreach (string a in args) info.ArgumentList.Add(a);
      // The Process handle is disposed at once, and the child keeps running on its own.
      Process.Start(info)?.Dispose();
   }

   /// <summary>Runs a process to completion with a timeout; returns false off Linux, on any error or non-zero exit.</summary>
   public static bool TryRun(string file, params string[] args) => TryRun(5000, file, args);

   public static bool TryRun(int timeoutMs, string file, params string[] args)
   {
      // Off Linux the command is never started, so callers always get false there.
      if (!IsLinux)
         return false;
      try
      {
         ProcessStartInfo info = new(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
         foreach (string a in args) info.ArgumentList.Add(a);
         using Process? p = Process.Start(info);
         if (p is null)
            return false;
         // Both pipes are drained asynchronously before the wait, so a child that writes a lot of
         // output cannot block on a full pipe until the timeout runs out.
         Task<string> stdout = p.StandardOutput.ReadToEndAsync();
         Task<string> stderr = p.StandardError.ReadToEndAsync();
         if (!p.WaitForExit(timeoutMs))
         {
            p.Kill(entireProcessTree: true);
            return false;
         }
         return p.ExitCode == 0;
      }
      catch (Exception e)
      {
         Log.Warn($"{file} {string.Join(' ', args)}: {e.Message}");
         return false;
      }
   }

   /// <summary>Runs a process and returns its stdout, or null on error.</summary>
   public static string? RunCapture(string file, params string[] args)
   {
      try
      {
         ProcessStartInfo info = new(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
         foreach (string a in args) info.ArgumentList.Add(a);
         using Process? p = Process.Start(info);
         if (p is null)
            return null;
         Task<string> stdout = p.StandardOutput.ReadToEndAsync();
         Task<string> stderr = p.StandardError.ReadToEndAsync();
         if (!p.WaitForExit(10000))
         {
            p.Kill(entireProcessTree: true);
            return null;
         }
         // Stdout is returned only on exit code 0. A run longer than 10 seconds or any exception
         // yields null, and nothing is logged.
         return p.ExitCode == 0 ? stdout.Result : null;
      }
      catch (Exception)
      {
         return null;
      }
   }

   /// <summary>Whether a command is reachable through PATH.</summary>
   public static bool HasCommand(string name)
      => (Environment.GetEnvironmentVariable("PATH") ?? "")
         .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
         .Any(dir => File.Exists(Path.Combine(dir, name)));
}
