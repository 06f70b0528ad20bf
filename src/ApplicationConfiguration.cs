namespace Dreamland.Launcher;

/// <summary>The start-up settings that newer SDKs generate; net48 has no generator for it.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
