namespace Dreamland.Launcher;

/// <summary>
/// Log diagnóstico do launcher. Escreve em
/// {pastaDeInstalacao}/.launcher/logs/launcher-AAAA-MM-DD.log; antes de Open ser chamado,
/// usa %TEMP%/DreamlandLauncher/logs.
/// </summary>
public static class Log
{
    const int KeepDays = 14;
    static readonly Lock Sync = new();
    static string? _dir;

    /// <summary>Pasta dos logs. Antes de o launcher saber onde está instalado, usa %TEMP%.</summary>
    public static string Directory => _dir
        ?? Path.Combine(Path.GetTempPath(), "DreamlandLauncher", "logs");

    /// <summary>Arquivo de log do dia atual.</summary>
    public static string CurrentFile => Path.Combine(Directory, $"launcher-{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>Aponta o log para a pasta do launcher da instalação e apaga o que passou do prazo.</summary>
    public static void Open(string installDir)
    {
        _dir = Path.Combine(installDir, ".launcher", "logs");
        Prune();
    }

    public static void Info(string message) => Write("INFO ", message);

    public static void Warn(string message) => Write("WARN ", message);

    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : $"{message}{Environment.NewLine}{ex}");

    static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{Environment.CurrentManagedThreadId,3}] {message}{Environment.NewLine}";
        lock (Sync)
        {
            // log é diagnóstico: jamais pode derrubar o launcher nem o jogo
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(CurrentFile, line, System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }
    }

    static void Prune()
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-KeepDays);
            foreach (var f in new DirectoryInfo(Directory).EnumerateFiles("launcher-*.log"))
            {
                if (f.LastWriteTime < cutoff) f.Delete();
            }
        }
        catch
        {
        }
    }

    public static string FormatBytes(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024 / 1024:0.00} GB",
        >= 1024L * 1024 => $"{bytes / 1024.0 / 1024:0.0} MB",
        >= 1024 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes} B",
    };
}
