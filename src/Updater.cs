/*
 * Brings an install folder in line with a JSON manifest. It fetches the manifest with retries,
 * then checks every manageable file by size and SHA-256. To avoid rehashing, it reuses hashes
 * cached in .launcher/state.json, keyed by normalised path, size and last-write time. Next it
 * deletes the files the manifest lists for removal. Pending files are downloaded in parallel into
 * resumable .part files, hashed, and then moved into place, with each installed file recorded in
 * the state. All requests share one static HttpClient that has no timeout of its own: each attempt
 * gets a linked CancellationTokenSource that enforces the header and idle limits.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Dreamland.Shared;

namespace Dreamland.Launcher;

public sealed class Updater
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The per-attempt limit that is armed when a request starts. In FetchManifestAsync it also
    /// covers reading the body, while DownloadToPartAsync re-arms the source with IdleTimeout
    /// before each read.
    /// </summary>
    private static readonly TimeSpan HeadersTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The longest wait allowed for a single body read while downloading, re-armed before every
    /// read.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How often DownloadAllAsync logs total progress and the files in flight.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The most files Parallel.ForEachAsync downloads at once in DownloadAllAsync.
    /// </summary>
    private const int MaxParallelDownloads = 4;

    private readonly LauncherConfig _config;
    private readonly string _installDir;
    /// <summary>
    /// The cache of sizes, write times and hashes, kept inside the install folder under .launcher.
    /// </summary>
    private readonly string _statePath;

    public Updater(LauncherConfig config, string installDir)
    {
        _config = config;
        _installDir = installDir;
        _statePath = Path.Combine(_installDir, ".launcher", "state.json");
    }

    public string InstallDir => _installDir;

    /// <summary>
    /// A new Uri is built on each access from the configured string, which must be absolute for
    /// this constructor.
    /// </summary>
    public Uri ManifestUri => new(_config.ManifestUrl);

    private static HttpClient CreateHttp()
    {
        // With no automatic decompression, the bytes read from a body are the bytes the server
        // sent, which is what Range offsets and expected sizes count.
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.None
        };
        // An infinite client timeout leaves every limit to the per-attempt token sources; the
        // default 100-second HttpClient timeout would otherwise cap whole large downloads.
        var http = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"DreamlandLauncher/{SelfUpdater.CurrentVersion}");
        return http;
    }

    /// <summary>
    /// One client is shared by every Updater and by the static download helpers.
    /// </summary>
    public static readonly HttpClient Http = CreateHttp();

    public async Task<Manifest> FetchManifestAsync(CancellationToken ct)
    {
        // The loop ends only by returning the manifest or by an exception that the catch filter
        // lets through.
        for (int attempt = 1; ; attempt++)
        {
            // Linked to the caller's token, so either the caller or the attempt's own timeout
            // cancels the request.
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(HeadersTimeout);
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUri);
                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, attemptCts.Token)
                    .ConfigureAwait(false);
                EnsureSuccess(resp);
                using var stream = await resp.Content.ReadAsStreamAsync(attemptCts.Token).ConfigureAwait(false);
                return await JsonSerializer.DeserializeAsync<Manifest>(stream, Manifest.JsonOptions, attemptCts.Token)
                    .ConfigureAwait(false)
                    ?? throw new InvalidDataException(L.ManifestEmpty);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && attempt < MaxAttempts && IsRetryable(ex))
            {
                Log.Warn($"Manifesto: tentativa {attempt}/{MaxAttempts} falhou ({Describe(ex, attemptCts)}).");
            }
            // This is reached only after a caught failure, since success returns; the caller's
            // token can cut the wait short by throwing.
            await Task.Delay(Backoff(attempt), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Standard URI resolution: an absolute string is kept, while a relative one is resolved
    /// against the manifest's own address.
    /// </summary>
    public Uri ResolveUrl(string relativeOrAbsolute) => new(ManifestUri, relativeOrAbsolute);

    private const int MaxAttempts = 6;
    /// <summary>
    /// Rounds apply only to hash mismatches; transport failures are retried inside
    /// DownloadToPartAsync by attempts.
    /// </summary>
    private const int MaxRounds = 2;

    public async Task<int> UpdateAsync(Manifest manifest, bool fullVerify,
        IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(_installDir);
        // A full verify starts from an empty cache, so every present non-DAT file of the right
        // size is hashed again, and the fresh results replace the saved state.
        var state = fullVerify ? new LocalState() : LocalState.Load(_statePath);
        Log.Info($"Atualização: pasta {_installDir}, verificação completa: {fullVerify}.");

        int updated = 0;
        try
        {
            // The count returned is the number of files found pending, taken before any download
            // happens.
            var pending = await CheckAsync(manifest, state, progress, ct).ConfigureAwait(false);
            updated = pending.Count;
            ApplyDeletes(manifest, state, progress);
            if (pending.Count == 0)
                Log.Info("Nada para baixar.");
            else
                await DownloadAndInstallAsync(manifest, pending, state, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            // Saving in finally keeps the hashes computed during the check and the files already
            // installed, even when downloads fail or the run is cancelled.
            state.Save(_statePath);
        }

        // Reached only when no exception was thrown above.
        progress.Report(new UpdateProgress(UpdateStage.Done, L.AllUpToDate, 1, 1, false, null, null, 0, 0));
        Log.Info("Atualização concluída.");
        return updated;
    }

    /// <summary>Checks the files and returns the ones that need downloading.</summary>
    private async Task<List<PendingFile>> CheckAsync(Manifest manifest, LocalState state,
        IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Only entries whose first path segment Installation.IsManageable accepts are checked; all
        // others in the manifest are ignored here.
        var manageable = manifest.Files
            .Where(f => Installation.IsManageable(f.Path.Split('/')[0]))
            .ToList();

        var pending = new List<PendingFile>();
        progress.Report(new UpdateProgress(UpdateStage.Checking, L.CheckingInstallation, 0, manageable.Count, false, null, null, 0, 0));

        for (int i = 0; i < manageable.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = manageable[i];
            string target = FileHash.ResolveInside(_installDir, file.Path);

            if (!await IsUpToDateAsync(file, target, state, ct).ConfigureAwait(false))
                pending.Add(new PendingFile(file, target, target + ".part"));

            // Progress is reported every 25 files and at the last one. For example, with 60 files
            // it is reported at 25, 50 and 60.
            if ((i + 1) % 25 == 0 || i + 1 == manageable.Count)
                progress.Report(new UpdateProgress(UpdateStage.Checking, L.CheckingInstallation,
                    i + 1, manageable.Count, false, null, null, 0, 0));
        }

        Log.Info($"Conferência: {manageable.Count} arquivos em {watch.Elapsed.TotalSeconds:0.0}s, {pending.Count} para baixar ({Log.FormatBytes(pending.Sum(p => p.File.Size))}).");
        return pending;
    }

    private static bool IsRetryable(Exception ex)
    {
        // 5xx and transport failures mean "try again"; other 4xx mean the request
        // itself is wrong and re-sending it would fail the same way.
        if (ex is HttpRequestException httpEx && httpEx.Data["StatusCode"] is HttpStatusCode status)
            return (int)status >= 500 || status == HttpStatusCode.RequestTimeout
                || (int)status == 429;
        // Any other exception counts as retryable, including the OperationCanceledException raised
        // when an attempt's own timeout fires and IO errors.
        return true;
    }

    // net48's HttpRequestException has no StatusCode: the status travels in Data for IsRetryable.
    private static void EnsureSuccess(HttpResponseMessage resp)
    {
        // Any non-2xx status throws, with the status stored in Data under "StatusCode".
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)resp.StatusCode} ({resp.ReasonPhrase})") { Data = { ["StatusCode"] = resp.StatusCode } };
    }

    private static string Describe(Exception ex, CancellationTokenSource attemptCts)
    {
        // The attempt's own source being cancelled while the caller's is not marks this as a
        // timeout rather than a user cancel.
        if (ex is OperationCanceledException && attemptCts.IsCancellationRequested)
            return $"sem resposta do servidor por mais de {IdleTimeout.TotalSeconds:0}s";
        return ex.GetType().Name + ": " + ex.Message;
    }

    /// <summary>
    /// With attempts 1 to 5 the delays are 2, 4, 8, 16 and then 32 capped to 30 seconds.
    /// </summary>
    private static TimeSpan Backoff(int attempt)
        => TimeSpan.FromSeconds(Math.Min(30, 2 << (attempt - 1)));

    private void ApplyDeletes(Manifest manifest, LocalState state, IProgress<UpdateProgress> progress)
    {
        // Entries that are not manageable or no longer exist are skipped silently. A delete error
        // propagates to UpdateAsync, whose finally still saves the state.
        foreach (var rel in manifest.Delete)
        {
            string top = rel.Split('/')[0];
            if (!Installation.IsManageable(top)) continue;

            string target = FileHash.ResolveInside(_installDir, rel);
            if (!File.Exists(target)) continue;

            File.Delete(target);
            // Dropping the cache entry means a file later placed at the same path is hashed rather
            // than trusted.
            state.Files.Remove(Normalize(rel));
            Log.Info("Removido: " + rel);
            progress.Report(new UpdateProgress(UpdateStage.Checking, L.RemovingOldFiles,
                1, 1, false, "Removido: " + rel, null, 0, 0));
        }
    }

    /// <summary>
    /// Downloads into .part files (in parallel), checks each one's SHA-256, then moves
    /// everything verified into its final place together: the installed files stay
    /// untouched until that move.
    /// </summary>
    private async Task DownloadAndInstallAsync(Manifest manifest, List<PendingFile> pending, LocalState state,
        IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        Uri baseUri = ResolveUrl(manifest.BaseUrl.EndsWith('/') ? manifest.BaseUrl : manifest.BaseUrl + "/");

        var failed = new List<(PendingFile Item, string Reason)>();
        var verified = new List<PendingFile>();
        var remaining = pending;

        // Round 1 downloads every pending file; round 2 handles only files whose hash did not
        // match. Their .part was deleted, so they start from zero. Files whose download failed go
        // straight to failed and are not part of a further round.
        for (int round = 1; round <= MaxRounds && remaining.Count > 0; round++)
        {
            var (downloaded, downloadFailures) = await DownloadAllAsync(baseUri, remaining, round, progress, ct)
                .ConfigureAwait(false);
            failed.AddRange(downloadFailures);

            var (good, bad) = await VerifyAllAsync(downloaded, progress, ct).ConfigureAwait(false);
            verified.AddRange(good);
            remaining = bad;
            // After the last round, any file still mismatching is recorded as failed with the hash
            // reason.
            if (round == MaxRounds)
                failed.AddRange(bad.Select(b => (b, "SHA-256 não confere")));
        }

        // Verified files are installed even when others failed, so the exception below comes after
        // they are in place and recorded.
        Install(verified, state, progress);

        if (failed.Count > 0)
        {
            // Name each file that wasn't installed in the log: that is the first thing
            // wanted when the client crashes on load.
            foreach (var (item, reason) in failed)
                Log.Error($"Não instalado: {item.File.Path} ({reason})");
            throw new IOException(L.DownloadsFailed(failed.Count, Log.CurrentFile));
        }
    }

    private async Task<(List<PendingFile> Downloaded, List<(PendingFile Item, string Reason)> Failed)> DownloadAllAsync(
        Uri baseUri, List<PendingFile> items, int round, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // The byte total is the sum of the manifest sizes and is the scale for every Downloading
        // report in this round.
        var totalBytes = items.Sum(p => p.File.Size);
        long doneBytes = 0;
        int filesDone = 0;
        var status = L.Downloading(items.Count);
        var downloaded = new List<PendingFile>();
        var failed = new List<(PendingFile, string)>();
        // Shared between download tasks and the heartbeat, so every access holds its lock.
        var active = new Dictionary<string, long>();   // file -> bytes, for the next heartbeat
        var watch = System.Diagnostics.Stopwatch.StartNew();

        Log.Info($"Download (rodada {round}): {items.Count} arquivo(s), {Log.FormatBytes(totalBytes)}.");
        progress.Report(new UpdateProgress(UpdateStage.Downloading, status, 0, totalBytes, true, null, null, 0, items.Count));

        using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Started with CancellationToken.None so it always runs; it stops only when heartbeatCts
        // is cancelled, either in the finally block below or through the caller's token.
        var heartbeat = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(HeartbeatInterval, heartbeatCts.Token).ConfigureAwait(false);
                string inFlight;
                lock (active) inFlight = string.Join(", ", active.Select(a => a.Key + " " + Log.FormatBytes(a.Value)));
                long done = Interlocked.Read(ref doneBytes);
                Log.Info($"Progresso: {Log.FormatBytes(done)} / {Log.FormatBytes(totalBytes)}, " +
                         $"{Log.FormatBytes((long)(done / Math.Max(1.0, watch.Elapsed.TotalSeconds)))}/s. Em andamento: {inFlight}");
            }
        }, CancellationToken.None);

        try
        {
            await Parallel.ForEachAsync(items,
                new ParallelOptions { MaxDegreeOfParallelism = MaxParallelDownloads, CancellationToken = ct },
                async (item, token) =>
                {
                    // Each path segment is escaped separately so the slashes stay separators.
                    Uri url = new(baseUri, EscapePath(item.File.Path));

                    long fileBytes = 0;
                    // Receives the absolute byte count of this file and adds only the difference
                    // to the shared total. For example, calls with 0, 131072 and 262144 add 0,
                    // 131072 and 131072. If the server ignores a Range and the file restarts at 0,
                    // the difference is negative and the total goes back.
                    void OnBytes(long value)
                    {
                        long delta = value - fileBytes;
                        fileBytes = value;
                        lock (active) active[item.File.Path] = value;
                        // filesDone is read with Volatile because other tasks increment it with
                        // Interlocked.
                        progress.Report(new UpdateProgress(UpdateStage.Downloading, status,
                            Interlocked.Add(ref doneBytes, delta), totalBytes, true,
                            null, item.File.Path, Volatile.Read(ref filesDone), items.Count));
                    }

                    try
                    {
                        await DownloadToPartAsync(url, item.Part, item.File.Size, item.File.Path, OnBytes, token)
                            .ConfigureAwait(false);
                        lock (downloaded) downloaded.Add(item);
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        // Count the file as done so the overall progress keeps moving;
                        // what went wrong is logged in full and reported at the end.
                        OnBytes(item.File.Size);
                        lock (failed) failed.Add((item, ex.Message));
                        Log.Error("Download falhou: " + item.File.Path, ex);
                        progress.Report(new UpdateProgress(UpdateStage.Downloading, status,
                            Interlocked.Read(ref doneBytes), totalBytes, true,
                            $"FALHOU: {item.File.Path} ({ex.Message})", null, 0, 0));
                    }
                    finally
                    {
                        lock (active) active.Remove(item.File.Path);
                        // Runs for success and failure alike, so filesDone counts every finished
                        // item.
                        Interlocked.Increment(ref filesDone);
                    }
                }).ConfigureAwait(false);
        }
        finally
        {
            // The heartbeat is stopped however the loop ended; awaiting it then swallows the
            // cancellation it raises.
            await heartbeatCts.CancelAsync().ConfigureAwait(false);
            try { await heartbeat.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }

        // The final report shows the round as full, failures included, since failed files already
        // added their whole size.
        progress.Report(new UpdateProgress(UpdateStage.Downloading, status, totalBytes, totalBytes, true,
            null, null, items.Count, items.Count));
        Log.Info($"Download (rodada {round}) terminou em {watch.Elapsed.TotalSeconds:0.0}s: {downloaded.Count} ok, {failed.Count} com falha.");
        return (downloaded, failed);
    }

    private static async Task<(List<PendingFile> Good, List<PendingFile> Bad)> VerifyAllAsync(
        List<PendingFile> items, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var totalBytes = items.Sum(p => p.File.Size);
        long doneBytes = 0;
        var good = new List<PendingFile>();
        var bad = new List<PendingFile>();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var status = L.CheckingDownloads;

        progress.Report(new UpdateProgress(UpdateStage.Verifying, status, 0, totalBytes, true, null, null, 0, 0));

        foreach (var item in items)
        {
            // A missing .part gives a text instead of a hash, which is then compared and logged
            // like any other value. The callback adds each chunk's byte count; the foreach is
            // sequential, so doneBytes needs no interlocking.
            string actual = File.Exists(item.Part)
                ? await FileHash.Sha256Async(item.Part, read =>
                    progress.Report(new UpdateProgress(UpdateStage.Verifying, status, doneBytes += read, totalBytes, true, null, null, 0, 0)), ct)
                    .ConfigureAwait(false)
                : "arquivo ausente";

            if (FileHash.Matches(actual, item.File.Sha256))
            {
                good.Add(item);
            }
            else
            {
                // Don't trust a file that doesn't match; it is deleted and downloaded
                // again in the next round.
                Log.Warn($"SHA-256 não confere: {item.File.Path} (esperado {item.File.Sha256}, recebido {actual}). Será baixado de novo.");
                // Deleting the .part matters because DownloadToPartAsync resumes from any existing
                // length: otherwise the next round would append to the same corrupt bytes.
                TryDelete(item.Part);
                bad.Add(item);
                progress.Report(new UpdateProgress(UpdateStage.Verifying, status, doneBytes, totalBytes, true,
                    "Corrompido, baixando de novo: " + item.File.Path, null, 0, 0));
            }
        }

        progress.Report(new UpdateProgress(UpdateStage.Verifying, status, totalBytes, totalBytes, true, null, null, 0, 0));
        Log.Info($"Verificação: {good.Count} ok, {bad.Count} corrompido(s), {watch.Elapsed.TotalSeconds:0.0}s.");
        return (good, bad);
    }

    private static void Install(List<PendingFile> items, LocalState state, IProgress<UpdateProgress> progress)
    {
        var status = L.InstallingFiles;
        progress.Report(new UpdateProgress(UpdateStage.Installing, status, 0, items.Count, false, null, null, 0, 0));
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // With overwrite, the installed file is replaced in one move.
            File.Move(item.Part, item.Target, overwrite: true);   // .part sits beside the target: same drive
            // The FileInfo is read after the move, so the cached size and write time are what
            // IsUpToDateAsync sees on the next run; the manifest hash is stored because the file
            // was just verified against it.
            state.Record(item.File.Path, item.Target, item.File.Sha256);
            progress.Report(new UpdateProgress(UpdateStage.Installing, status, i + 1, items.Count, false,
                "Atualizado: " + item.File.Path, null, 0, 0));
        }
        Log.Info($"Instalação: {items.Count} arquivo(s) no lugar.");
    }

    private sealed record PendingFile(ManifestFile File, string Target, string Part);

    /// <summary>
    /// A present file in DAT mode is accepted without hashing; other files must match
    /// size and SHA-256 (taken from the saved state while the file is unchanged).
    /// </summary>
    private static async Task<bool> IsUpToDateAsync(ManifestFile file, string target, LocalState state, CancellationToken ct)
    {
        var info = new FileInfo(target);
        // A missing file is always pending, whatever its mode.
        if (!info.Exists) return false;
        if (file.Mode == UpdateMode.Dat) return true;
        // A size mismatch marks the file pending without hashing it.
        if (info.Length != file.Size) return false;

        string key = Normalize(file.Path);
        // The cached hash is reused only while both the size and the last-write ticks match what
        // was recorded.
        if (state.Files.TryGetValue(key, out var last) &&
            last.Size == info.Length &&
            last.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks)
        {
            return FileHash.Matches(last.Sha256, file.Sha256);
        }

        // A fresh hash is cached even when it does not match. An unchanged wrong file then skips
        // hashing on the next run but is still reported as pending.
        string actual = await FileHash.Sha256Async(target, ct).ConfigureAwait(false);
        state.Files[key] = new LocalFileState(info.Length, info.LastWriteTimeUtc.Ticks, actual);
        return FileHash.Matches(actual, file.Sha256);
    }

    /// <summary>
    /// Downloads to <paramref name="part"/>, continuing from where a previous download
    /// stopped (partial file).
    /// </summary>
    public static async Task DownloadToPartAsync(Uri url, string part, long expectedSize, string label,
        Action<long>? setFileBytes, CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++)
        {
            // Where the part file already reached (persisted although the last attempt
            // failed): the request continues from there.
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (offset > expectedSize) { File.Delete(part); offset = 0; }   // larger than expected: start over
            // A part already at the expected size, left by an earlier attempt or run, is reported
            // complete without a request.
            if (offset >= expectedSize) { setFileBytes?.Invoke(expectedSize); return; }

            // The attempt gets its own limit: the shared client has no timeout, so a
            // stalled server is noticed here.
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(HeadersTimeout);
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // An open-ended range, bytes=offset-, asks for the rest of the file.
                if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);

                using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, attemptCts.Token)
                    .ConfigureAwait(false);

                if (resp.StatusCode == HttpStatusCode.OK && offset > 0)
                {
                    // The server doesn't honour the range request; it sent the whole content.
                    offset = 0;
                    File.Delete(part);
                }
                else if (resp.StatusCode != HttpStatusCode.PartialContent && resp.StatusCode != HttpStatusCode.OK)
                {
                    EnsureSuccess(resp);
                }

                // Reports the starting point, which is the resumed length or 0 after a restart.
                setFileBytes?.Invoke(offset);

                using var http = await resp.Content.ReadAsStreamAsync(attemptCts.Token).ConfigureAwait(false);
                Directory.CreateDirectory(Path.GetDirectoryName(part)!);   // a file in a folder the installation lacks yet
                // Append keeps resumed bytes, while Create truncates any stale content when
                // starting from 0.
                using (var file = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[128 * 1024];
                    while (true)
                    {
                        // Each read waits no more than the idle limit: a stalled part
                        // becomes an error instead of holding the pool slot forever.
                        attemptCts.CancelAfter(IdleTimeout);
                        int read = await http.ReadAsync(buffer, attemptCts.Token).ConfigureAwait(false);
                        // The end of the stream completes the attempt; whether the content is
                        // right is decided by the caller's hash check.
                        if (read == 0) break;
                        await file.WriteAsync(buffer.AsMemory(0, read), attemptCts.Token).ConfigureAwait(false);
                        offset += read;
                        setFileBytes?.Invoke(offset);
                    }
                }
                return;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && attempt < MaxAttempts && IsRetryable(ex))
            {
                Log.Warn($"{label}: tentativa {attempt}/{MaxAttempts} falhou ({Describe(ex, attemptCts)}), parte {offset}/{expectedSize}.");
            }
            await Task.Delay(Backoff(attempt), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Downloads one file outside the manifest flow: resumable download, hash check, then a move
    /// over the target. On a mismatch it deletes the part and tries again, throwing after MaxRounds
    /// rounds.
    /// </summary>
    public static async Task DownloadVerifiedAsync(Uri url, string target, long expectedSize, string expectedSha256, CancellationToken ct)
    {
        string part = target + ".part";
        string label = Path.GetFileName(target);
        for (int round = 1; ; round++)
        {
            await DownloadToPartAsync(url, part, expectedSize, label, null, ct).ConfigureAwait(false);
            if (FileHash.Matches(await FileHash.Sha256Async(part, ct).ConfigureAwait(false), expectedSha256))
                { File.Move(part, target, overwrite: true); return; }
            TryDelete(part);
            Log.Warn($"{label}: SHA-256 não confere (rodada {round}).");
            if (round >= MaxRounds) throw new InvalidDataException(label + ": SHA-256 não confere.");
        }
    }

    /// <summary>
    /// For example, "data/my file.pak" becomes "data/my%20file.pak".
    /// </summary>
    private static string EscapePath(string path)
        => string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// The cache key form: for example, "Data\Foo.PAK" becomes "data/foo.pak", so separator and
    /// case differences map to one entry.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').ToLowerInvariant();

    private static void TryDelete(string path)
    {
        // Failures are ignored; a part that cannot be deleted is resumed or replaced by a later
        // download.
        try { File.Delete(path); } catch { /* ignore */ }
    }

    private sealed record LocalFileState(long Size, long LastWriteUtcTicks, string Sha256);

    private sealed class LocalState
    {
        public Dictionary<string, LocalFileState> Files { get; set; } = new();

        /// <summary>
        /// A missing or unparsable file yields an empty state, which only costs rehashing. Read
        /// errors other than JsonException still propagate.
        /// </summary>
        public static LocalState Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return new LocalState();
                return JsonSerializer.Deserialize<LocalState>(File.ReadAllText(path), Manifest.JsonOptions)
                       ?? new LocalState();
            }
            catch (JsonException) { return new LocalState(); }
        }

        public void Record(string relative, string target, string sha256)
        {
            var info = new FileInfo(target);
            Files[Normalize(relative)] = new LocalFileState(info.Length, info.LastWriteTimeUtc.Ticks, sha256);
        }

        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a .tmp file and then moving it over the real one means an interrupted
            // write never replaces the previous state.json with a partial one.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Manifest.JsonOptions));
            File.Move(tmp, path, overwrite: true);
        }
    }
}
