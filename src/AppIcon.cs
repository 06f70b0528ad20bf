/*
 * Loads the window icon from the embedded icon.png on first access and caches it for every later
 * window.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace Dreamland.Launcher;

/// <summary>The window/task-bar icon, loaded from the embedded icon.png.</summary>
public static class AppIcon
{
   private static WindowIcon? _window;

   public static WindowIcon? Window
   {
      get
      {
         // A missing resource leaves _window null, so windows get no icon and each later access
         // tries again.
         if (_window is null)
         {
            using Stream? stream = typeof(AppIcon).Assembly.GetManifestResourceStream("icon.png");
            if (stream is not null)
               _window = new WindowIcon(new Bitmap(stream));
         }

         return _window;
      }
   }
}
