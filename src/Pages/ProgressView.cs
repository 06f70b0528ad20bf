namespace Dreamland.Launcher.Pages;
