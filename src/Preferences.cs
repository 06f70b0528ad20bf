using System.Text.Json;
using Dreamland.Shared;

namespace Dreamland.Launcher;

/// <summary>The user's choices, kept in {installDir}/.launcher/preferences.json.</summary>
public sealed class Preferences
{
    /// <summary>Two-letter language code (see L.Code).</summary>
    public string? Language { get; set; }

    /// <summary>Start the game as soon as the update ends.</summary>
    public bool AutoLaunch { get; set; }

    /// <summary>SHA-256 of the news text the user saw last.</summary>
    public string? NewsSeen { get; set; }

    static string PathIn(string installDir) => Path.Combine(installDir, ".launcher", "preferences.json");

    public static Preferences Load(string installDir)
    {
        try
        {
            var path = PathIn(installDir);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path), Manifest.JsonOptions) ?? new Preferences();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warn("Preferências ilegíveis, usando o padrão: " + ex.Message);
        }
        return new Preferences();
    }

    public void Save(string installDir)
    {
        var path = PathIn(installDir);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Manifest.JsonOptions));
    }
}

public sealed class InstallOptions
{
    public bool DesktopShortcut { get; set; }
    public bool StartMenuShortcut { get; set; }
}
