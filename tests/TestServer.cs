/*
 * Serves in-memory byte arrays over HTTP on a free loopback port, keyed by request path. A
 * background loop accepts each request and handles it on its own task, counting hits and
 * optionally failing the first ones. Publish fills the store with game files and a matching
 * manifest, and Config points a LauncherConfig at it. The assembly-level attribute runs tests one
 * at a time, which also protects shared statics such as L.Current and the UI thread.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dreamland.Tests;

/// <summary>A small HTTP server on 127.0.0.1 serving an update-server folder from memory, counting the requests.</summary>
public sealed class TestServer : IDisposable
{
    readonly HttpListener _listener = new();

    public TestServer()
    {
        // Port 0 lets the OS choose a free port. The probe is stopped so HttpListener can bind
        // that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                // When Dispose closes the listener, GetContextAsync throws, and that ends the
                // loop.
                try { var context = await _listener.GetContextAsync(); _ = Task.Run(() => Handle(context)); }
                catch (Exception) { return; }
            }
        });
    }

    public string Url { get; }
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public ConcurrentDictionary<string, int> Hits { get; } = new();

    /// <summary>How many requests of a path answer 500 before it is served.</summary>
    public ConcurrentDictionary<string, int> FailFirst { get; } = new();

    /// <summary>Game files served under files/ and a manifest listing them with their real size and SHA-256.</summary>
    public Manifest Publish(Dictionary<string, string> files, string version = "2.0", params string[] dat)
    {
        // BaseUrl matches the "files/" prefix used for the keys below.
        var manifest = new Manifest { Version = version, BaseUrl = "files/" };
        foreach (var path in files.Keys)
        {
            var bytes = Encoding.UTF8.GetBytes(files[path]);
            Files["files/" + path] = bytes;
            using var sha = SHA256.Create();
            manifest.Files.Add(new ManifestFile
            {
                Path = path, Size = bytes.Length, Mode = dat.Contains(path) ? UpdateMode.Dat : UpdateMode.Full,
                Sha256 = string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2"))),
            });
        }
        // Replaces the previous manifest. Files from an earlier Publish stay servable under
        // files/.
        Files["manifest.json"] = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, Manifest.JsonOptions));
        return manifest;
    }

    public LauncherConfig Config(string shard = "Dreamland") =>
        new() { ShardName = shard, ManifestUrl = Url + "manifest.json", NewsUrl = "news.txt" };

    void Handle(HttpListenerContext context)
    {
        // Drops the leading slash and decodes percent escapes, so /files/Data%2Fart.mul becomes
        // the key files/Data/art.mul.
        var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
        // Every request counts, including those answered 500 or 404.
        var hit = Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
        // A FailFirst value of n makes hits 1 to n answer 500, and hit n+1 is served.
        if (FailFirst.TryGetValue(path, out var failures) && hit <= failures)
        {
            context.Response.StatusCode = 500;
        }
        else if (Files.TryGetValue(path, out var body))
        {
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
        else
        {
            context.Response.StatusCode = 404;
        }
        // Closing sends the response, including error responses with no body.
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A fresh folder under the system's temp folder, deleted afterwards.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// A new GUID gives each instance its own folder.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dl-test-" + Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Path);

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public void Dispose()
    {
        if (Directory.Exists(Path)) Directory.Delete(Path, true);
    }
}
