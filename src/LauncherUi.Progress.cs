using System.Windows.Forms;

using Dreamland.Launcher.Pages;

namespace Dreamland.Launcher;
