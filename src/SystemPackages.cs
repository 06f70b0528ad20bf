/*
 * Asks dpkg-query whether each required package is installed, and installs the missing ones
 * through one pkexec call that runs apt-get in a shell. After installing, InstallAsync runs
 * Missing again, and that re-check alone decides success; the process result only changes the log
 * message.
 */
namespace Dreamland.Launcher;

/// <summary>
/// Runtime packages the game needs on the machine: Mono, GDI+ and
/// compression. Checked with dpkg and installed through the package
/// manager via pkexec.
/// </summary>
public static class SystemPackages
{
    public static readonly string[] Required = ["mono-complete", "libgdiplus", "zlib1g"];

    /// <summary>
    /// Missing packages (empty if everything is present or there's no dpkg).
    /// </summary>
    public static List<string> Missing()
    {
        var missing = new List<string>();
        // Off Linux or without dpkg-query, the list is empty, the same answer as when nothing is
        // missing.
        if (!Platform.IsLinux || !Platform.HasCommand("dpkg-query"))
            return missing;

        foreach (var package in Required)
        {
            // The format prints only the status field; any output other than "install ok
            // installed", including a null result, counts the package as missing.
            var status = Platform.RunCapture("dpkg-query", "-W", "-f=${Status}", package);
            if (status == null || !status.Contains("install ok installed", StringComparison.Ordinal))
                missing.Add(package);
        }
        return missing;
    }

    /// <summary>
    /// Installs packages via apt-get as root, through pkexec (a single
    /// password prompt).
    /// </summary>
    /// <example>
    /// InstallAsync(["mono-complete", "libgdiplus"])
    /// </example>
    public static async Task<bool> InstallAsync(IReadOnlyList<string> packages)
    {
        // Without both tools, nothing is attempted and the result is false.
        if (!Platform.HasCommand("pkexec") || !Platform.HasCommand("apt-get"))
        {
            Log.Warn("pkexec ou apt-get não encontrado: pacotes precisam ser instalados à mão.");
            return false;
        }

        var list = string.Join(' ', packages);
        Log.Info("Instalando pacotes do sistema: " + list);
        // Both steps run in one script, so pkexec asks for the password once. The ";" lets install
        // run even if update fails, and the noninteractive frontend keeps apt from prompting.
        var script = "apt-get update; DEBIAN_FRONTEND=noninteractive apt-get install -y "
            + string.Join(' ', packages.Select(ShellQuote));
        // The timeout is 30 × 60 × 1000 = 1,800,000 ms, or 30 minutes. Task.Run keeps the blocking
        // call off the caller's thread, and after ConfigureAwait(false) the rest may continue on a
        // pool thread.
        var ok = await Task.Run(() => Platform.TryRun(30 * 60 * 1000, "pkexec",
            "/bin/sh", "-c", script)).ConfigureAwait(false);

        var stillMissing = Missing();
        Log.Info(ok && stillMissing.Count == 0
            ? "Pacotes instalados."
            : "Pacotes ainda faltando: " + string.Join(' ', stillMissing));
        return stillMissing.Count == 0;
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each ' into '\''; a'b becomes 'a'\''b' and null
    /// becomes ''.
    /// </summary>
    static string ShellQuote(string value) => "'" + (value ?? "").Replace("'", "'\\''") + "'";
}
