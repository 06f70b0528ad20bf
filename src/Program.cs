using System.Diagnostics;
using Dreamland.Shared;

namespace Dreamland.Launcher;

internal static class Program
{
   /// <summary>
   /// Base-name mutex shared by every copy of the launcher, so two of them cannot
   /// work on the same install at the same time.
   /// The "Local\" prefix keeps it per-session; an abandoned mutex (crash) is accepted.
   /// </summary>
   private const string InstanceMutexName = "Local\\DreamlandLauncher";

   [STAThread]
   private static void Main(string[] args)
   {
      ApplicationConfiguration.Initialize();

      if (Installation.IsRunningInstalled)
      {
         L.Current = L.FromCode(Preferences.Load(Installation.RunningDir).Language);
      }

      using var mutex = new Mutex(false, InstanceMutexName);
      if (!Acquire(mutex))
      {
         MessageBox.Show(L.AlreadyOpen, "Dreamland", MessageBoxButtons.OK, MessageBoxIcon.Information);
         return;
      }

      try
      {
         Run(args);
      }
      finally
      {
         mutex.ReleaseMutex();
      }
   }

   /// <summary>
   /// Takes the instance mutex. The wait is bounded on purpose: a second launch
   /// queues briefly behind the one already doing the work instead of giving up at once.
   /// </summary>
   private static bool Acquire(Mutex mutex)
   {
      try
      {
         return mutex.WaitOne(TimeSpan.FromSeconds(5));
      }
      catch (AbandonedMutexException)
      {
         // A previous launcher died while holding it; treat the wait as successful.
         return true;
      }
   }

   private static void Run(string[] args)
   {
      if (Installation.IsRunningInstalled)
      {
         Log.Open(Installation.RunningDir);
      }
      Log.Info($"Launcher v{SelfUpdater.CurrentVersion} iniciado: {Environment.ProcessPath} {string.Join(' ', args)} " +
               $"({Environment.OSVersion}, {Environment.ProcessorCount} CPUs)");
      Application.ThreadException += (_, e) => Log.Error("Erro não tratado na interface", e.Exception);
      AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("Erro não tratado", e.ExceptionObject as Exception);
      TaskScheduler.UnobservedTaskException += (_, e) => Log.Error("Tarefa com erro não observado", e.Exception);

      SelfUpdater.CleanupPrevious();

      LauncherConfig config;
      try
      {
         config = LauncherConfig.Load();
      }
      catch (Exception ex)
      {
         MessageBox.Show(ex.Message, L.InvalidConfiguration, MessageBoxButtons.OK, MessageBoxIcon.Error);
         return;
      }

      var silent = args.Contains("--silent", StringComparer.OrdinalIgnoreCase);

      if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
      {
         // "Uninstall" only makes sense against a running installed copy; from anywhere
         // else there is nothing of ours to remove.
         if (Installation.IsRunningInstalled)
         {
            if (silent)
            {
               Installation.Uninstall(config);
            }
            else
            {
               ConfirmAndUninstall(null, config);
            }
         }
         return;
      }

      if (Installation.IsRunningInstalled)
      {
         Installation.RefreshRegistration(config);
         Application.Run(new MainForm(config, Installation.RunningDir));
         return;
      }

      // Started from the download: use the existing copy if there is one.
      var existing = Installation.FindExisting(config);
      if (existing is not null)
      {
         OpenExisting(existing);
         return;
      }

      if (silent)
      {
         var index = Array.FindIndex(args, a => a.Equals("--install-dir", StringComparison.OrdinalIgnoreCase));
         var installDir = index >= 0 && index + 1 < args.Length ? args[index + 1] : config.DefaultInstallDir;
         var target = Installation.NormalizeTarget(config, installDir);
         var exe = Installation.Install(config, target, new InstallOptions
         {
            DesktopShortcut = !args.Contains("--no-shortcuts", StringComparer.OrdinalIgnoreCase),
            StartMenuShortcut = !args.Contains("--no-shortcuts", StringComparer.OrdinalIgnoreCase),
         });
         Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = target });
         return;
      }

      Application.Run(new SetupForm(config));
   }

   private static void OpenExisting(string dir)
   {
      var installedExe = Path.Combine(dir, "DreamlandLauncher.exe");

      // An older installed copy is replaced by this newer one before it is started.
      try
      {
         var installed = FileVersionInfo.GetVersionInfo(installedExe);
         var installedVersion = new Version(installed.FileMajorPart, installed.FileMinorPart, installed.FileBuildPart, installed.FilePrivatePart);
         if (SelfUpdater.CurrentVersion > installedVersion)
         {
            File.Copy(Installation.RunningExe, installedExe, overwrite: true);
         }
      }
      catch (Exception ex)
      {
         Log.Error($"Não foi possível atualizar a cópia instalada em {dir}", ex);
      }

      Process.Start(new ProcessStartInfo(installedExe) { UseShellExecute = false, WorkingDirectory = dir });
   }

   public static bool ConfirmAndUninstall(IWin32Window? owner, LauncherConfig config)
   {
      if (MessageBox.Show(owner, L.UninstallConfirm(config.ShardName, Installation.RunningDir),
                          L.Uninstall, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
      {
         return false;
      }
      try
      {
         Installation.Uninstall(config);
         MessageBox.Show(owner, L.Uninstalled(config.ShardName), L.Uninstall, MessageBoxButtons.OK, MessageBoxIcon.Information);
         return true;
      }
      catch (Exception ex)
      {
         MessageBox.Show(owner, ex.Message, L.UninstallFailed, MessageBoxButtons.OK, MessageBoxIcon.Error);
         return false;
      }
   }
}
