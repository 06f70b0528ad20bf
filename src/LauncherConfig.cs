using System.IO;
using System.Reflection;
using System.Text.Json;
using Dreamland.Shared;

namespace Dreamland.Launcher;

/// <summary>
/// Configuração do launcher (launcher.json embutido no executável, com possibilidade de
/// sobrescrita por um launcher.json ao lado do .exe).
/// </summary>
public sealed class LauncherConfig
{
    public string ShardName { get; set; } = "Dreamland";

    public string ManifestUrl { get; set; } = "";

    public string NewsUrl { get; set; } = "novidades.txt";

    public string WebsiteUrl { get; set; } = "";

    /// <summary>URL do fórum.</summary>
    public string ForumUrl { get; set; } = "";

    /// <summary>URL do Discord.</summary>
    public string DiscordUrl { get; set; } = "";

    /// <summary>Pasta de instalação padrão (aceita variáveis de ambiente). Vazia usa ShardName em LocalApplicationData.</summary>
    public string InstallDir { get; set; } = "";

    /// <summary>Caminho da pasta de instalação padrão (InstallDir expandida, ou {ShardName} em LocalApplicationData).</summary>
    public string DefaultInstallDir
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(InstallDir))
                return Environment.ExpandEnvironmentVariables(InstallDir);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ShardName);
        }
    }

    public static LauncherConfig Load()
    {
        var overridePath = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        string json;
        if (File.Exists(overridePath))
        {
            json = File.ReadAllText(overridePath);
        }
        else
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream("launcher.json")
                ?? throw new InvalidDataException("launcher.json não foi embutido no launcher.");
            using var reader = new StreamReader(stream);
            json = reader.ReadToEnd();
        }

        var config = JsonSerializer.Deserialize<LauncherConfig>(json, Manifest.JsonOptions)
            ?? throw new InvalidDataException("launcher.json vazio.");

        if (!Uri.TryCreate(config.ManifestUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidDataException("manifestUrl inválida em launcher.json.");
        }

        return config;
    }
}
