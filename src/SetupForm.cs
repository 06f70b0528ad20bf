/*
 * Runs when the launcher starts from a download and no existing install is found, to let the user
 * pick a folder and install. As the user types, the folder is checked through
 * Installation.NormalizeTarget, which enables or disables the install button. ApplyTexts sets the
 * visible texts and LayoutControls positions the controls, both for SkinnedForm to call. DoInstall
 * installs with the chosen shortcut options, writes the current language into the new install's
 * preferences, starts the installed executable and closes the form. Closing the form ends the
 * Application.Run call in Program.
 */
using System.Diagnostics;

namespace Dreamland.Launcher;

public sealed class SetupForm : SkinnedForm
{
   private readonly LauncherConfig _config;
   private readonly CheckBox _desktop;
   private readonly CheckBox _startMenu;
   private readonly SkinButton _install;
   private readonly SkinButton _settings;

   private readonly Label _intro = new();
   private readonly Label _folderLabel = new();
   private readonly TextBox _folder = new();
   private readonly Button _browse = new();
   private readonly Label _target = new();
   private readonly Label _privacy = new();
   /// <summary>
   /// Kept as a function and called on every paint, so the status is read from L when it is drawn,
   /// not fixed when it is set.
   /// </summary>
   private Func<string> _status = () => L.ChooseFolderAndInstall;

   public SetupForm(LauncherConfig config) : base(config)
   {
      _config = config;

      _intro.ForeColor = Cream;
      _folderLabel.ForeColor = Gold;
      _folder.Text = config.DefaultInstallDir;
      _folder.BorderStyle = BorderStyle.FixedSingle;
      _folder.BackColor = Color.FromArgb(28, 26, 24);
      _folder.ForeColor = Cream;
      Theme.StyleButton(_browse, "", false);
      _browse.BackColor = Color.FromArgb(40, 34, 26);
      _browse.FlatAppearance.BorderColor = DarkGold;
      _browse.Click += (_, _) => Browse();
      _target.ForeColor = DimText;

      _desktop = Theme.Check("", true, Point.Empty);
      _startMenu = Theme.Check("", true, Point.Empty);
      _privacy.ForeColor = DimText;

      foreach (var control in new Control[] { _intro, _folderLabel, _target, _desktop, _startMenu, _privacy }) control.BackColor = PanelBack;

      Controls.AddRange(new Control[] { _intro, _folderLabel, _folder, _browse, _target, _desktop, _startMenu, _privacy });

      _install = AddButton(new SkinButton(PrimarySlot, DoInstall) { Icon = "\uE896", Style = SkinButtonStyle.Primary });
      // The click action is empty because OnClickAt receives the button bounds, which ShowSettings
      // needs to anchor the menu.
      _settings = AddButton(new SkinButton(GearSlot, () => { }) { Icon = "\uE713", OnClickAt = ShowSettings });

      // Tied to the button's enabled state, so Enter cannot install while UpdateTarget considers
      // the folder invalid or while an install is already running.
      KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && _install.Enabled) DoInstall(); };
      _folder.TextChanged += (_, _) => UpdateTarget();
      Shown += (_, _) => ActiveControl = null;

      InitializeSkin();
   }

   protected override void ApplyTexts()
   {
      base.ApplyTexts();
      _intro.Text = L.Welcome;
      _folderLabel.Text = L.InstallFolder;
      _browse.Text = L.Change;
      _desktop.Text = L.DesktopShortcut;
      _startMenu.Text = L.StartMenuShortcut;
      _privacy.Text = L.PrivacyNote;
      // Rebuilds the target line as well, so the resolved path and the invalid-folder text follow
      // a language change.
      UpdateTarget();

      _install.Label = L.Install;
      _install.Tooltip = L.InstallTip;
      _settings.Tooltip = L.Settings;
   }

   protected override void LayoutControls()
   {
      var sans = ArtFont(24, FontStyle.Regular);
      var sansBold = ArtFont(25, FontStyle.Bold);
      var sansSmall = ArtFont(20);
      var left = SkinnedForm.NewsBox.Left + 10;
      var w = SkinnedForm.NewsBox.Width - 20;
      var top = SkinnedForm.NewsBox.Top + 6;

      _intro.Font = sansSmall;       _intro.Bounds = R(left, top, w, 86);
      _folderLabel.Font = sansBold;   _folderLabel.Bounds = R(left, top + 96, w, 34);
      _folder.Font = sans;            _folder.Bounds = R(left, top + 134, w - 136, 36);
      _browse.Font = sansSmall;       _browse.Bounds = R(left + w - 126, top + 131, 126, 42);
      _target.Font = sansSmall;       _target.Bounds = R(left, top + 180, w, 56);
      _desktop.Font = sansSmall;      _desktop.AutoSize = false; _desktop.Bounds = R(left, top + 242, w, 34);
      _startMenu.Font = sansSmall;    _startMenu.AutoSize = false; _startMenu.Bounds = R(left, top + 278, w, 34);
      _privacy.Font = sansSmall;      _privacy.Bounds = R(left, top + 318, w, 64);
   }

   protected override void PaintBackground(Graphics g)
   {
      PaintPanelTitle(g, L.InstallTitle);
   }

   protected override void PaintDynamic(Graphics g)
   {
      PaintProgress(g, new ProgressView(_status(), Gold, "", L.NoAdminNeeded));
      PaintVersion(g, "Launcher v" + SelfUpdater.CurrentVersion.ToString(3));
   }

   private void SetStatus(Func<string> text)
   {
      _status = text;
      // Only the progress area is invalidated, since the status is painted by PaintDynamic and
      // nothing else changes.
      InvalidateArt(SkinnedForm.ProgressArea);
   }

   private void ShowSettings(Form owner, Rectangle buttonBounds)
   {
      var menu = CreateMenu();
      menu.Items.Add(L.ChangeInstallFolder, null, (_, _) => Browse());
      menu.Items.Add(CreateLanguageMenuItem());
      AddLinkItems(menu, _config);
      // Disposal is deferred with BeginInvoke, so the menu is not disposed from inside its own
      // Closed event.
      menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
      menu.Show(new Point(buttonBounds.Right, buttonBounds.Top - 4), ToolStripDropDownDirection.AboveLeft);
   }

   /// <summary>
   /// Any exception from NormalizeTarget counts as an invalid folder. The message is then shown in
   /// place of the path, and install stays disabled until the text becomes valid again.
   /// </summary>
   private void UpdateTarget()
   {
      try
      {
         _target.Text = L.WillInstallAt(Installation.NormalizeTarget(_config, _folder.Text));
         SetEnabled(_install, true);
      }
      catch (Exception)
      {
         _target.Text = L.InvalidFolder + ".";
         SetEnabled(_install, false);
      }
   }

   private void Browse()
   {
      using var dialog = new FolderBrowserDialog
      {
         Description = L.BrowseDescription(_config.ShardName),
         SelectedPath = Directory.Exists(_folder.Text) ? _folder.Text : "",
      };
      if (dialog.ShowDialog(this) == DialogResult.OK)
      {
         _folder.Text = dialog.SelectedPath;
      }
   }

   private void DoInstall()
   {
      string target;
      try
      {
         target = Installation.NormalizeTarget(_config, _folder.Text);
      }
      catch (Exception ex)
      {
         MessageBox.Show(this, ex.Message, L.InvalidFolder, MessageBoxButtons.OK, MessageBoxIcon.Warning);
         return;
      }

      // The prompt appears only for a folder that exists, is not empty and does not already hold
      // an install. An existing install folder is used without asking, and answering No aborts the
      // install.
      if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()
          && !Installation.IsInstalledAt(target)
          && MessageBox.Show(this, L.FolderNotEmpty(target), L.FolderInUse,
                             MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
      {
         return;
      }

      // Install runs synchronously on the UI thread. Disabling the button first blocks a second
      // click or Enter from starting another install.
      try
      {
         SetEnabled(_install, false);
         SetStatus(() => L.Installing);
         UseWaitCursor = true;

         var exe = Installation.Install(_config, target, new InstallOptions
         {
            DesktopShortcut = _desktop.Checked,
            StartMenuShortcut = _startMenu.Checked,
         });

         // Written into the target folder, because Main reads the language from the installed
         // directory's preferences when the installed copy starts.
         var preferences = Preferences.Load(target);
         preferences.Language = L.Code(L.Current);
         preferences.Save(target);

         Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = target });
         // Ends Application.Run in Program, so this process exits and releases the instance mutex
         // after starting the installed copy.
         Close();
      }
      catch (Exception ex)
      {
         // Restores the cursor, the button and the status, so the user can correct the folder and
         // try again.
         UseWaitCursor = false;
         SetEnabled(_install, true);
         SetStatus(() => L.InstallFailed + ".");
         MessageBox.Show(this, ex.Message, L.InstallFailed, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
   }
}
