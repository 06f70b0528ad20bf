using System.Security.Cryptography;

namespace Dreamland.Shared;

public static class FileHash
{
    /// <summary>The full path of <paramref name="relative"/> inside <paramref name="root"/>; a path that leaves it is refused.</summary>
    public static string ResolveInside(string root, string relative)
    {
        var sep = Path.DirectorySeparatorChar;
        var fullRoot = Path.GetFullPath(root).TrimEnd(sep) + sep;
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', sep)));
        var comparison = sep == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        if (!full.StartsWith(fullRoot, comparison))
            throw new InvalidDataException($"Caminho fora da instalação: {relative}");
        return full;
    }

    public static Task<string> Sha256Async(string path, CancellationToken ct) => Sha256Async(path, null, ct);

    /// <summary>SHA-256 of a file in lower-case hex; <paramref name="onRead"/> gets the bytes read since its last call.</summary>
    public static async Task<string> Sha256Async(string path, Action<long>? onRead, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var buffer = new byte[128 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            sha.TransformBlock(buffer, 0, read, null, 0);
            onRead?.Invoke(read);
        }
        sha.TransformFinalBlock(buffer, 0, 0);
        return string.Concat(sha.Hash!.Select(b => b.ToString("x2")));
    }

    /// <summary>Whether two hex hashes are the same, whatever their case.</summary>
    public static bool Matches(string actual, string expected) =>
        string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
}
