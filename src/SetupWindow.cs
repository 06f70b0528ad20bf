/*
 * Drives the first-run install screen laid out on the shared skin window: a folder box with a
 * browse button, two shortcut check boxes, and install and settings buttons. UpdateTarget turns
 * the typed folder into the normalized target path and enables Install only when that path is
 * valid and no install is running. DoInstallAsync runs Installation.Install on a worker thread,
 * saves the current language into the installed preferences, starts the returned launcher from the
 * target folder and closes the window. On failure it restores the controls and shows the error.
 * ApplyTexts re-applies every localized string and redraws the status line.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Dreamland.Launcher;

/// <summary>Installs the game into a chosen folder, with optional shortcuts.</summary>
public sealed class SetupWindow : SkinWindow
{
   private readonly LauncherConfig _config;
   private readonly TextBlock _intro = Text(16, SkinWindow.Gold);
   private readonly TextBlock _folderLabel = Text(18, new SolidColorBrush(SkinWindow.DarkGold));
   private readonly TextBox _folder;
   private readonly Button _browse;
   private readonly TextBlock _target = Text(16, SkinWindow.Warning);
   private readonly CheckBox _desktop = Check();
   private readonly CheckBox _startMenu = Check();
   private readonly TextBlock _privacy = Text(14, SkinWindow.Muted);
   private readonly SkinButton _install;
   private readonly SkinButton _settings;
   private bool _installing;
   /// <summary>
   /// Kept as a function rather than a string, so Repaint re-reads the localized text after a
   /// language change.
   /// </summary>
   private Func<string> _status = () => L.ChooseFolderAndInstall;

   private static TextBlock Text(double size, IBrush color, FontWeight? weight = null)
      => new()
      {
         FontFamily = SkinWindow.SansFont,
         FontSize = size,
         FontWeight = weight ?? FontWeight.Normal,
         Foreground = color,
         TextWrapping = TextWrapping.Wrap,
         Background = SkinWindow.PanelBack,
      };

   /// <summary>
   /// Both shortcut options start checked.
   /// </summary>
   private static CheckBox Check() => new()
   {
      IsChecked = true,
      FontFamily = SkinWindow.SansFont,
      FontSize = 19,
      Foreground = SkinWindow.Cream,
      VerticalContentAlignment = VerticalAlignment.Center,
   };

   /// <summary>
   /// Positions the control at an absolute rectangle and adds it to the Art panel's children.
   /// </summary>
   private void PlaceIn(Control control, double x, double y, double w, double h)
   {
      Place(control, new Rect(x, y, w, h));
      Art.Children.Add(control);
   }

   protected override void ApplyTexts()
   {
      base.ApplyTexts();
      SetPanelTitle(L.InstallTitle);
      _intro.Text = L.Welcome;
      _folderLabel.Text = L.InstallFolder;
      _browse.Content = L.Change;
      _desktop.Content = L.DesktopShortcut;
      _startMenu.Content = L.StartMenuShortcut;
      _privacy.Text = L.PrivacyNote;
      _install.Label = L.Install;
      ToolTip.SetTip(_install, L.InstallTip);
      ToolTip.SetTip(_settings, L.Settings);
      UpdateTarget();
      Repaint();
   }

   /// <summary>
   /// Reuses the progress area as a static status panel: no fraction, fixed placeholder rate, ETA
   /// and count fields, and the NoAdminNeeded note as detail.
   /// </summary>
   private void Repaint()
      => ShowProgress(new ProgressView(
         Status: _status(),
         Indeterminate: false,
         Percent: "",
         Detail: L.NoAdminNeeded,
         Fraction: null,
         ByCount: false,
         Rate: "--",
         Eta: "--",
         Files: "0 / 0"));

   private void SetStatus(Func<string> text)
   {
      _status = text;
      Repaint();
   }

   private void ShowSettings()
   {
      ContextMenu menu = SkinWindow.CreateMenu();
      MenuItem changeFolder = new() { Header = L.ChangeInstallFolder };
      changeFolder.Click += (_, _) => BrowseAsync();
      menu.Items.Add(changeFolder);
      menu.Items.Add(CreateLanguageMenuItem());
      SkinWindow.AddLinkItems(menu, _config);
      menu.Placement = PlacementMode.TopEdgeAlignedRight;
      menu.Open(_settings);
   }

   private void UpdateTarget()
   {
      try
      {
         // NormalizeTarget throws for a folder it rejects. The catch turns that into the
         // invalid-folder message and keeps Install disabled.
         string target = Installation.NormalizeTarget(_config, _folder.Text ?? "");
         _target.Text = L.WillInstallAt(target);
         // While an install runs, the button stays disabled even when the path is valid.
         _install.Enabled = !_installing;
      }
      catch (Exception)
      {
         _target.Text = L.InvalidFolder + ".";
         _install.Enabled = false;
      }
   }

   private async Task BrowseAsync()
   {
      // Opens the picker at the typed folder when it exists, otherwise at the user profile.
      string start = Directory.Exists(_folder.Text) ? _folder.Text! : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      FolderPickerOpenOptions options = new()
      {
         Title = L.BrowseDescription(_config.ShardName),
         AllowMultiple = false,
         SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(start),
      };
      IReadOnlyList<IStorageFolder> picked = await StorageProvider.OpenFolderPickerAsync(options);
      // A cancelled picker, or a folder with no local path, leaves the text box unchanged.
      string? folder = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
      if (folder is not null)
         _folder.Text = folder;
   }

   private async Task DoInstallAsync()
   {
      // Stops a second click or menu action from starting a parallel install.
      if (_installing)
         return;
      string target;
      try
      {
         target = Installation.NormalizeTarget(_config, _folder.Text ?? "");
      }
      catch (Exception e)
      {
         await MessageDialog.Show(this, L.InvalidFolder, e.Message, DialogKind.Warning);
         return;
      }

      // A non-empty folder that holds no existing installation needs confirmation. Only Yes (index
      // 0) continues; No (1), or closing the dialog or pressing Escape (-1), cancels.
      if (Directory.Exists(target)
         && Directory.EnumerateFileSystemEntries(target).Any()
         && !Installation.IsInstalledAt(target))
      {
         int choice = await MessageDialog.Show(this, L.FolderInUse, L.FolderNotEmpty(target), DialogKind.Warning, L.Yes, L.No);
         if (choice != 0)
            return;
      }

      try
      {
         _installing = true;
         _install.Enabled = false;
         SetStatus(() => L.Installing);
         Cursor = new Cursor(StandardCursorType.Wait);

         InstallOptions options = new()
         {
            DesktopShortcut = _desktop.IsChecked == true,
            StartMenuShortcut = _startMenu.IsChecked == true,
         };
         // Install runs on a thread-pool thread so the window keeps repainting, and it returns the
         // path of the launcher to start.
         string launcher = await Task.Run(() => Installation.Install(_config, target, options));

         // The language chosen during setup is written into the preferences stored in the new
         // installation folder.
         Preferences prefs = Preferences.Load(target);
         prefs.Language = L.Code(L.Current);
         prefs.Save(target);

         Log.Info($"Instalado em {target}.");
         // The launcher starts with the install folder as its working directory, and this window
         // closes right after.
         ProcessStartInfo info = new(launcher) { UseShellExecute = false, WorkingDirectory = target };
         Process.Start(info)?.Dispose();
         Close();
      }
      catch (Exception e)
      {
         Log.Error("Falha na instalação", e);
         // Resetting the busy state lets the user change the folder and try again.
         Cursor = Cursor.Default;
         _installing = false;
         _install.Enabled = true;
         SetStatus(() => L.InstallFailed + ".");
         await MessageDialog.Show(this, L.InstallFailed, e.Message, DialogKind.Error);
      }
   }
}
