/*
 * Builds and shows a borderless, themed modal dialog with a title, selectable body text and a row
 * of buttons, and reports which button closed it. The private constructor lays out the controls
 * and wires each button to store its own index in _result before closing. Show creates the dialog
 * and waits for it to close, either modally over a visible owner or as a free window awaited
 * through its Closed event, then reads _result. Closing with Escape or the window frame leaves
 * _result at -1.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dreamland.Launcher;

public sealed class MessageDialog : Window
{
   /// <summary>
   /// Stays -1 until a button is clicked, so Escape or any other close makes Show return -1.
   /// </summary>
   private int _result = -1;

   private MessageDialog(string title, string text, DialogKind kind, string[] buttons)
   {
      Title = title;
      Icon = AppIcon.Window;
      SystemDecorations = SystemDecorations.BorderOnly;
      CanResize = false;
      SizeToContent = SizeToContent.WidthAndHeight;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Background = new SolidColorBrush(Color.FromRgb(0x14, 0x12, 0x10));
      MaxWidth = 620;

      // Info dialogs get a gold title; warnings and errors get the warning brush.
      IBrush titleColor = kind == DialogKind.Info ? SkinWindow.Gold : SkinWindow.Warning;

      StackPanel buttonRow = new() { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
      for (int i = 0; i < buttons.Length; i++)
      {
         // The loop variable is copied so each click handler captures its own index, not the
         // shared counter, which would read buttons.Length after the loop.
         int index = i;
         // The first button is the accent-filled default that answers Enter. The last button
         // becomes Cancel only when there are two or more, so a lone OK button is never also the
         // cancel button.
         Button button = new()
         {
            Content = buttons[i],
            MinWidth = 96,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            FontFamily = SkinWindow.SansFont,
            Foreground = i == 0 ? new SolidColorBrush(Color.FromRgb(0x18, 0x14, 0x0E)) : SkinWindow.Cream,
            Background = i == 0 ? SkinWindow.Accent : new SolidColorBrush(Color.FromRgb(0x28, 0x22, 0x1A)),
            BorderBrush = new SolidColorBrush(SkinWindow.DarkGold),
            BorderThickness = new Thickness(1),
            IsDefault = i == 0,
            IsCancel = i == buttons.Length - 1 && buttons.Length > 1,
         };
         button.Click += (_, _) => { _result = index; Close(); };
         buttonRow.Children.Add(button);
      }

      Content = new Border
      {
         BorderBrush = new SolidColorBrush(SkinWindow.DarkGold),
         BorderThickness = new Thickness(2),
         Padding = new Thickness(24, 18),
         Child = new StackPanel
         {
            Spacing = 14,
            Children =
            {
               new TextBlock { Text = title, FontFamily = SkinWindow.SerifFont, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = titleColor, TextWrapping = TextWrapping.Wrap },
               new SelectableTextBlock { Text = text, FontFamily = SkinWindow.SansFont, FontSize = 14, Foreground = SkinWindow.Cream, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 },
               buttonRow,
            },
         },
      };

      PointerPressed += (_, e) =>
      {
         // A left-drag anywhere except on a button moves the window, because BorderOnly
         // decorations leave it with no title bar to drag.
         if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && e.Source is not Button)
            BeginMoveDrag(e);
      };
      KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
   }

   /// <summary>Shows a modal dialog over <paramref name="owner"/> (or centered on screen) and returns the chosen button index.</summary>
   public static async Task<int> Show(Window? owner, string title, string text, DialogKind kind, params string[] buttons)
   {
      // With no buttons given, a single localized OK button is used, so the dialog can always be
      // answered with index 0.
      MessageDialog dialog = new(title, text, kind, buttons.Length == 0 ? new[] { L.Ok } : buttons);
      // ShowDialog needs a visible owner. Without one, the dialog is shown free-standing and
      // centred on screen, and a TaskCompletionSource completed on Closed takes the place of
      // awaiting the modal result.
      if (owner is not null && owner.IsVisible)
      {
         await dialog.ShowDialog(owner);
      }
      else
      {
         dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
         TaskCompletionSource closed = new();
         dialog.Closed += (_, _) => closed.TrySetResult();
         dialog.Show();
         await closed.Task;
      }

      return dialog._result;
   }
}
