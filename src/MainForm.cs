using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Dreamland.Shared;

namespace Dreamland.Launcher;

/// <summary>
/// The installed launcher's main screen: brings the launcher and the game files up to date from
/// the update server, shows the news and starts the game client.
/// </summary>
public sealed class MainForm : SkinnedForm
{
   static readonly string[] ForbiddenPrograms = ["EasyUO", "Injection"];
   static readonly TimeSpan NewsTimeout = TimeSpan.FromSeconds(30);

   readonly LauncherConfig _config;
   readonly string _installDir;
   readonly Preferences _preferences;
   readonly Updater _updater;
   readonly SkinButton _primary;
   readonly SkinButton _settings;
   readonly TextBox _news = new();
   readonly CancellationTokenSource _closing = new();
   Func<ProgressView> _view = () => new ProgressView(L.Connecting, Gold);
   Func<string> _newsText = () => L.LoadingNews;
   Stopwatch _downloadWatch = new();
   bool _busy;

   public MainForm(LauncherConfig config, string installDir) : base(config)
   {
      _config = config;
      _installDir = installDir;
      _preferences = Preferences.Load(installDir);
      _updater = new Updater(config, installDir);

      _news.Multiline = true;
      _news.ReadOnly = true;
      _news.ScrollBars = ScrollBars.Vertical;
      _news.BorderStyle = BorderStyle.None;
      _news.BackColor = PanelBack;
      _news.ForeColor = Cream;
      _news.TabStop = false;
      Controls.Add(_news);

      _primary = AddButton(new SkinButton(PrimarySlot, OnPrimary) { Icon = "\uE768", Style = SkinButtonStyle.Primary, Enabled = false });
      _settings = AddButton(new SkinButton(GearSlot, () => { }) { Icon = "\uE713", OnClickAt = ShowSettings });

      Shown += async (_, _) =>
      {
         ActiveControl = null;
         _ = LoadNewsAsync();
         await RunUpdateAsync(fullVerify: false);
      };
      FormClosing += (_, _) => _closing.Cancel();

      InitializeSkin();
   }

   /// <summary>True once the game is up to date: the primary button is Play.</summary>
   internal bool Ready { get; private set; }

   /// <summary>True after a failed update: the primary button is Try again.</summary>
   internal bool Failed { get; private set; }

   internal ProgressView View => _view();

   internal string NewsText => _news.Text;

   protected override void ApplyTexts()
   {
      base.ApplyTexts();
      (_primary.Label, _primary.Tooltip) = Ready ? (L.Play, L.PlayTip) : Failed ? (L.TryAgain, L.TryAgainTip) : (L.Update, null);
      _settings.Tooltip = L.Settings;
      _news.Text = _newsText();
   }

   protected override void LayoutControls()
   {
      _news.Font = ArtFont(21);
      _news.Bounds = R(NewsBox.Left + 10, NewsBox.Top + 6, NewsBox.Width - 20, NewsBox.Height - 12);
   }

   protected override void PaintBackground(Graphics g) => PaintPanelTitle(g, L.NewsTitle);

   protected override void PaintDynamic(Graphics g)
   {
      PaintProgress(g, _view());
      PaintVersion(g, "Launcher v" + SelfUpdater.CurrentVersion.ToString(3));
   }

   protected override void OnLanguageChosen(Language language)
   {
      _preferences.Language = L.Code(language);
      _preferences.Save(_installDir);
   }

   void Show(Func<ProgressView> view)
   {
      _view = view;
      InvalidateArt(ProgressArea);
   }

   void SetState(bool ready, bool failed)
   {
      (Ready, Failed) = (ready, failed);
      SetEnabled(_primary, ready || failed);
      ApplyTexts();
   }

   void OnPrimary()
   {
      if (Ready) Play();
      else if (Failed) _ = RunUpdateAsync(fullVerify: false);
   }

   /// <summary>Updates the launcher itself, then the game files; the game can be played only after this succeeds.</summary>
   internal async Task RunUpdateAsync(bool fullVerify)
   {
      if (_busy) return;
      _busy = true;
      SetState(ready: false, failed: false);
      Show(() => new ProgressView(L.Connecting, Gold));
      try
      {
         Manifest manifest;
         try
         {
            manifest = await _updater.FetchManifestAsync(_closing.Token);
         }
         catch (Exception ex) when (!_closing.IsCancellationRequested)
         {
            Log.Error("Servidor de atualizações indisponível", ex);
            Fail(() => L.UpdateFailedServer);
            return;
         }

         Show(() => new ProgressView(L.CheckingForUpdates, Gold));
         if (SelfUpdater.IsUpdateAvailable(manifest))
         {
            Show(() => new ProgressView(L.UpdatingLauncher(manifest.Launcher!.Version), Gold));
            if (await SelfUpdater.UpdateAsync(_updater, manifest, _closing.Token))
            {
               Close();
               return;
            }
         }

         var progress = new Progress<UpdateProgress>(p => { var view = ViewOf(p); Show(() => view); });
         var files = await Task.Run(() => _updater.UpdateAsync(manifest, fullVerify, progress, _closing.Token));
         Show(() => new ProgressView(files > 0 ? L.UpdateInstalled(files, manifest.Version) : L.ReadyToPlay, Gold, Fraction: 1));
         SetState(ready: true, failed: false);
         if (_preferences.AutoLaunch) Play();
      }
      catch (Exception ex) when (!_closing.IsCancellationRequested)
      {
         Log.Error("Falha na atualização", ex);
         Fail(() => L.UpdateFailed(ex.Message));
      }
      catch (Exception) when (_closing.IsCancellationRequested)
      {
         // The window is closing: nothing is left to show.
      }
      finally
      {
         _busy = false;
      }
   }

   void Fail(Func<string> reason)
   {
      Show(() => new ProgressView(reason(), Theme.Warning, L.DetailsInLog));
      SetState(ready: false, failed: true);
   }

   ProgressView ViewOf(UpdateProgress p)
   {
      var status = p.Stage == UpdateStage.Done ? p.Status : $"{L.Step((int)p.Stage + 1)} · {p.Status}";
      var left = p.CurrentFile is { } file ? $"{L.FileLabel}: {file}" : p.Log ?? "";
      var right = p.IsBytes ? L.BytesOf(Log.FormatBytes(p.Done), Log.FormatBytes(p.Total)) : L.FilesProgress(p.Done, p.Total);
      float? fraction = p.Total > 0 ? (float)p.Done / p.Total : null;
      if (p.Stage != UpdateStage.Downloading)
         return new ProgressView(status, Gold, left, right, fraction);

      if (p.Done == 0) _downloadWatch = Stopwatch.StartNew();
      var seconds = _downloadWatch.Elapsed.TotalSeconds;
      var speed = seconds > 0.5 ? p.Done / seconds : 0;
      return new ProgressView(status, Gold, left, right, fraction, ShowStats: true,
         Speed: speed > 0 ? Log.FormatBytes((long)speed) + "/s" : "--",
         TimeLeft: speed > 0 ? TimeSpan.FromSeconds(Math.Ceiling((p.Total - p.Done) / speed)).ToString(@"h\:mm\:ss") : "--",
         Files: $"{p.FilesDone} / {p.FilesTotal}");
   }

   void Play()
   {
      for (var forbidden = RunningForbidden(); forbidden.Count > 0; forbidden = RunningForbidden())
      {
         if (MessageBox.Show(this, L.ForbiddenFound(string.Join("\n", forbidden), _config.ShardName), L.ForbiddenTitle,
                             MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) != DialogResult.Retry)
         {
            Show(() => new ProgressView(L.CloseForbidden, Theme.Warning));
            return;
         }
      }
      try
      {
         if (!StartClient())
            MessageBox.Show(this, L.ClassicUoMissing, L.CannotStartGame, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      catch (Exception ex)
      {
         Log.Error("Falha ao abrir o jogo", ex);
         MessageBox.Show(this, ex.Message, L.CannotStartGame, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
   }

   static List<string> RunningForbidden()
   {
      var processes = Process.GetProcesses();
      try
      {
         return FindForbidden(processes.Select(p => p.ProcessName));
      }
      finally
      {
         foreach (var process in processes) process.Dispose();
      }
   }

   /// <summary>The forbidden programs (EasyUO, Injection) among the given process names.</summary>
   internal static List<string> FindForbidden(IEnumerable<string> processNames) =>
      processNames.Where(name => ForbiddenPrograms.Any(f => name.StartsWith(f, StringComparison.OrdinalIgnoreCase)))
                  .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

   /// <summary>Starts ClassicUO from its folder; false when the installation has no client.</summary>
   internal bool StartClient()
   {
      var exe = Path.Combine(_installDir, "ClassicUO", "ClassicUO.exe");
      if (!File.Exists(exe))
      {
         Log.Warn("ClassicUO não encontrado: " + exe);
         return false;
      }
      Log.Info("Abrindo o jogo: " + exe);
      Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! })?.Dispose();
      return true;
   }

   /// <summary>Loads the news; a text that changed since the last visit is marked as new.</summary>
   internal async Task LoadNewsAsync()
   {
      try
      {
         using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
         timeout.CancelAfter(NewsTimeout);
         using var response = await Updater.Http.GetAsync(_updater.ResolveUrl(_config.NewsUrl), timeout.Token);
         response.EnsureSuccessStatusCode();
         var text = (await response.Content.ReadAsStringAsync()).Trim().Replace("\r\n", "\n").Replace("\n", "\r\n");

         using var sha = SHA256.Create();
         var hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
         var isNew = text.Length > 0 && hash != _preferences.NewsSeen;
         if (isNew)
         {
            _preferences.NewsSeen = hash;
            _preferences.Save(_installDir);
         }
         SetNews(() => text.Length == 0 ? L.NoNews : isNew ? $"[{L.NewBadge}] {L.NewSinceLastVisit}\r\n\r\n{text}" : text);
      }
      catch (Exception ex) when (!_closing.IsCancellationRequested)
      {
         Log.Warn("Novidades indisponíveis: " + ex.Message);
         SetNews(() => L.NewsFailed);
      }
      catch (Exception) when (_closing.IsCancellationRequested)
      {
      }
   }

   void SetNews(Func<string> text)
   {
      _newsText = text;
      _news.Text = text();
   }

   void ShowSettings(Form owner, Rectangle buttonBounds)
   {
      var menu = CreateMenu();
      var verify = menu.Items.Add(L.VerifyFiles, null, (_, _) => _ = RunUpdateAsync(fullVerify: true));
      verify.ToolTipText = L.VerifyTip;
      verify.Enabled = !_busy;
      var autoLaunch = new ToolStripMenuItem(L.AutoLaunch) { Checked = _preferences.AutoLaunch, CheckOnClick = true };
      autoLaunch.CheckedChanged += (_, _) =>
      {
         _preferences.AutoLaunch = autoLaunch.Checked;
         _preferences.Save(_installDir);
      };
      menu.Items.Add(autoLaunch);
      menu.Items.Add(L.OpenGameFolder, null, (_, _) => Open(_installDir));
      menu.Items.Add(L.ViewLog, null, (_, _) => Open(Log.CurrentFile));
      menu.Items.Add(CreateLanguageMenuItem());
      AddLinkItems(menu, _config);
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add(L.Uninstall, null, (_, _) =>
      {
         if (Program.ConfirmAndUninstall(this, _config)) Close();
      });
      menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
      menu.Show(new Point(buttonBounds.Right, buttonBounds.Top - 4), ToolStripDropDownDirection.AboveLeft);
   }
}
