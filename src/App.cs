/*
 * Sets up the Avalonia application with a dark Fluent theme tinted with gold accent colours, then
 * runs the launcher's main flow once the framework is ready. Program.RunAsync is posted to the UI
 * thread. Whether it completes or throws, the desktop lifetime is then shut down, with any
 * exception logged first.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace Dreamland.Launcher;

public sealed class App : Application
{
   public override void Initialize()
   {
      RequestedThemeVariant = ThemeVariant.Dark;
      Styles.Add(new FluentTheme());
      // Overriding the Fluent accent keys recolours every control the theme draws with its accent.
      Resources["SystemAccentColor"] = Color.FromRgb(0xD6, 0xA8, 0x54);
      Resources["SystemAccentColorLight1"] = SkinWindow.GoldColor;
      Resources["SystemAccentColorDark1"] = SkinWindow.DarkGold;
   }

   public override void OnFrameworkInitializationCompleted()
   {
      if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
      {
         // Posting instead of awaiting lets this method return, so the desktop lifetime starts
         // before the async flow opens any window.
         Dispatcher.UIThread.Post(async () =>
         {
            try
            {
               await Program.RunAsync();
            }
            catch (Exception e)
            {
               Log.Error("Erro fatal", e);
            }
            finally
            {
               desktop.Shutdown();
            }
         });
      }

      base.OnFrameworkInitializationCompleted();
   }
}
