using System.Diagnostics;
using System.Reflection;
using Dreamland.Shared;

namespace Dreamland.Launcher;

public static class SelfUpdater
{
   public static Version CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);

   private static string ExePath => Installation.RunningExe;
   private static string OldPath => ExePath + ".old";

   public static void CleanupPrevious()
   {
      // The copy left by the previous update may still be held by the exiting process,
      // hence the retries.
      for (var attempt = 0; attempt < 10 && File.Exists(OldPath); attempt++)
      {
         try
         {
            File.Delete(OldPath);
         }
         catch (IOException)
         {
            Thread.Sleep(300);
         }
         catch (UnauthorizedAccessException)
         {
            Thread.Sleep(300);
         }
      }
   }

   public static bool IsUpdateAvailable(Manifest manifest)
   {
      var info = manifest.Launcher;
      return info is not null && Version.TryParse(info.Version, out var remote) && Normalize(remote) > Normalize(CurrentVersion);
   }

   /// <summary>
   /// Downloads the new launcher, swaps it in for this process and starts it. The
   /// download is rejected if it does not match the expected size and SHA-256.
   /// </summary>
   public static async Task<bool> UpdateAsync(Updater updater, Manifest manifest, CancellationToken ct)
   {
      var info = manifest.Launcher!;
      var exe = ExePath;
      var newPath = exe + ".new";

      Log.Info($"Auto-atualização: v{CurrentVersion} -> v{info.Version}.");
      await Updater.DownloadVerifiedAsync(updater.ResolveUrl(info.Url), newPath, info.Size, info.Sha256, ct).ConfigureAwait(false);

      File.Delete(OldPath);
      File.Move(exe, OldPath);
      try
      {
         File.Move(newPath, exe);
      }
      catch
      {
         File.Move(OldPath, exe); // put the old one back
         throw;
      }
      Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory });
      return true;
   }

   private static Version Normalize(Version v) => new(Math.Max(v.Major, 0), Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
