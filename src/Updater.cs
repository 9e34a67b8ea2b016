/*
 * Brings an install folder in line with a channel's published manifest. RunAsync fetches the
 * version file, the manifest and an optional deletion list, then picks the entries to fetch and
 * downloads them. It then removes listed dead files and only then caches the manifest and version
 * text under the _updater folder. In Auto mode a matching cached manifest hash skips all work and
 * a differing one compares entries against the cache; otherwise every file on disk is hashed.
 * DownloadAllAsync runs DownloadOneAsync in parallel under a semaphore, sharing counters through
 * Interlocked and reporting through Progress. Every failure or cancellation ends up in the
 * returned UpdateResult rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlraTec
{
    /// <summary>
    /// Auto allows RunAsync to trust the cached manifest; FullVerify forces size and hash checks of
    /// every file on disk.
    /// </summary>
    internal enum UpdateMode { Auto, FullVerify }

    /// <summary>
    /// UpToDate is set only after downloads, deletions, cache writing and the final executable
    /// check all succeeded.
    /// </summary>
    internal enum UpdateOutcome { UpToDate, Cancelled, Failed }

    /// <summary>
    /// Counters are plain fields because parallel downloads update Downloaded and BytesDownloaded
    /// with Interlocked, which needs a field passed by ref.
    /// </summary>
    internal sealed class UpdateResult
    {
        public UpdateOutcome Outcome;
        public string Mode;            // FAST | UPDATE | FULL_VERIFY | INSTALL
        public string Version;
        public string Notes;
        public int Downloaded;
        /// <summary>
        /// Counts only files whose size and hash matched during a full verification or install
        /// pass.
        /// </summary>
        public int Verified;
        public int Deleted;
        /// <summary>
        /// Counts protected entries already present on disk, which are left as they are.
        /// </summary>
        public int Skipped;
        public long BytesDownloaded;
        public TimeSpan Elapsed;
        /// <summary>
        /// User-facing text from Friendly, or the cancellation message.
        /// </summary>
        public string Error;
    }

    internal sealed class Updater
    {
        private readonly LauncherConfig _cfg;
        private readonly Channel _channel;
        private readonly string _install;
        private readonly HttpClient _http;

        /// <summary>
        /// Raised from thread-pool continuations and from the ticker task, so handlers may run off
        /// the calling thread.
        /// </summary>
        public event Action<UpdateProgress> Progress;

        // ---- Local cache ------------------------------------------------
        // The manifest is cached ONLY after the whole operation succeeded.

        private string StateDir { get { return Path.Combine(_install, "_updater"); } }
        /// <summary>
        /// The cached manifest's Sha256 is compared with the remote one to choose the fast path.
        /// </summary>
        private string LocalManifestPath { get { return Path.Combine(StateDir, "altero_manifest.json"); } }
        private string LocalVersionPath { get { return Path.Combine(StateDir, "altero_version.json"); } }

        public Updater(LauncherConfig cfg, Channel channel, string installDir)
        {
            _cfg = cfg;
            _channel = channel;
            // Normalised to a full path because Dest compares resolved paths against this prefix.
            _install = Path.GetFullPath(installDir);
            // No Authorization header anywhere; no secrets logged.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.None,
                AllowAutoRedirect = true,
            };
            // A single client is shared by every parallel download.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("AlraTec/1.2.2");
        }

        /// <summary>True when the game files are present on disk.</summary>
        public bool ClientPresent { get { return File.Exists(Path.Combine(_install, "Dofus.exe")); } }

        /// <summary>
        /// True once some run has written the cached manifest.
        /// </summary>
        public bool HasLocalState { get { return File.Exists(LocalManifestPath); } }

        public string InstallDir { get { return _install; } }

        public VersionInfo LocalVersion
        {
            get
            {
                // A missing or unparsable version file yields null instead of an exception.
                try { return File.Exists(LocalVersionPath) ? VersionInfo.Parse(File.ReadAllText(LocalVersionPath)) : null; }
                catch { return null; }
            }
        }

        private void Report(UpdateProgress p)
        {
            // Copying the delegate first means a handler removed between the check and the call
            // cannot cause a null invocation.
            var h = Progress;
            if (h != null) h(p);
        }

        // ---- Network ----------------------------------------------------

        private async Task<string> GetTextAsync(string url, CancellationToken ct)
        {
            // Cache-busting query so a CDN never serves a stale manifest.
            string busted = url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
            // A non-success status becomes an HttpRequestException through
            // EnsureSuccessStatusCode.
            using (var resp = await _http.GetAsync(busted, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Only HttpRequestException turns into null, such as a missing optional file; cancellation
        /// and other errors still propagate.
        /// </summary>
        private async Task<string> TryGetTextAsync(string url, CancellationToken ct)
        {
            try { return await GetTextAsync(url, ct).ConfigureAwait(false); }
            catch (HttpRequestException) { return null; }
        }

        // ---- Main -------------------------------------------------------

        public async Task<UpdateResult> RunAsync(UpdateMode mode, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            var result = new UpdateResult();
            try
            {
                Report(new UpdateProgress { Phase = "Lecture du manifeste", Percent = 0 });
                // The version and manifest files are required, so a failure here ends in the
                // Failed outcome; only the deletion list is optional.
                string versionText = await GetTextAsync(_channel.ManifestUrl + "altero_version.json", ct).ConfigureAwait(false);
                string manifestText = await GetTextAsync(_channel.ManifestUrl + "altero_manifest.json", ct).ConfigureAwait(false);
                string deletedText = await TryGetTextAsync(_channel.ManifestUrl + "deleted_files.json", ct).ConfigureAwait(false);

                VersionInfo version = VersionInfo.Parse(versionText);
                Manifest remote = Manifest.Parse(manifestText);
                result.Version = version.Version;
                result.Notes = version.Notes;

                Log.Info("canal " + _channel.Id + " : version distante " + version.Version +
                         ", " + remote.Files.Count + " fichiers, " + remote.TotalBytes + " octets ; dossier " + _install);

                // Every path is validated before anything touches the disk, so one bad entry
                // rejects the whole manifest.
                foreach (var e in remote.Files)
                    if (!ProtectedPaths.IsSafeRelative(e.Path))
                        throw new InvalidOperationException("Manifeste refuse : chemin dangereux « " + e.Path + " »");

                // Deletions combine the manifest's own list with the separate deletion file.
                var deleted = new List<string>(remote.Deleted);
                deleted.AddRange(DeletedList.Parse(deletedText));

                Manifest local = null;
                // An unreadable cached manifest is logged and treated as absent, which sends the
                // run down the full verification branch.
                if (File.Exists(LocalManifestPath))
                {
                    try { local = Manifest.Parse(File.ReadAllText(LocalManifestPath)); }
                    catch (Exception ex) { Log.Warn("manifeste local illisible, verification complete : " + ex.Message); }
                }

                // Captured before downloading; the final check reads the property again.
                bool clientPresent = ClientPresent;

                List<ManifestEntry> toDownload = new List<ManifestEntry>();

                // Fast path: same whole-manifest hash and executable present, so nothing is
                // fetched and the cache is not rewritten.
                if (mode == UpdateMode.Auto && local != null && local.Sha256 == remote.Sha256 && clientPresent)
                {
                    // Even the fast path honours the deleted list (no-op normally).
                    result.Mode = "FAST";
                }
                else if (mode == UpdateMode.Auto && local != null && clientPresent)
                {
                    // Incremental mode hashes nothing on disk; a file counts as current when its
                    // cached entry has the same size and hash and the file exists.
                    result.Mode = "UPDATE";
                    var localByPath = local.ByPath();
                    foreach (var e in remote.Files)
                    {
                        // Protected entries are only restored when missing; their content is never
                        // compared.
                        if (ProtectedPaths.IsProtected(e.Path))
                        {
                            // Only restore missing user data; never judge its checksum.
                            if (!File.Exists(Dest(e.Path))) toDownload.Add(e); else result.Skipped++;
                            continue;
                        }
                        string p = Dest(e.Path);
                        ManifestEntry le;
                        // An entry new in the remote manifest has no cached entry, so TryGetValue
                        // fails and it is downloaded.
                        if (localByPath.TryGetValue(e.Path, out le) && le.Size == e.Size && le.Sha256 == e.Sha256 && File.Exists(p))
                            continue;
                        toDownload.Add(e);
                    }
                }
                else
                {
                    // Reached for FullVerify, when no cached manifest could be read, or when the
                    // executable is missing; the last case is labelled INSTALL.
                    result.Mode = clientPresent ? "FULL_VERIFY" : "INSTALL";
                    int done = 0;
                    foreach (var e in remote.Files)
                    {
                        // Checked per file because hashing a large folder can take a long time.
                        ct.ThrowIfCancellationRequested();
                        string p = Dest(e.Path);
                        if (ProtectedPaths.IsProtected(e.Path))
                        {
                            if (!File.Exists(p)) toDownload.Add(e); else result.Skipped++;
                        }
                        else
                        {
                            if (!File.Exists(p)) { toDownload.Add(e); }
                            else
                            {
                                var fi = new FileInfo(p);
                                // The length check comes first so the hash is computed only when
                                // sizes agree; hex hashes compare case-insensitively.
                                if (fi.Length != e.Size || !string.Equals(Hashing.Sha256File(p), e.Sha256, StringComparison.OrdinalIgnoreCase))
                                    toDownload.Add(e);
                                else result.Verified++;
                            }
                        }
                        done++;
                        // Reports every 64 files and on the last one; with 130 files, progress is
                        // raised at 64, 128 and 130.
                        if ((done & 63) == 0 || done == remote.Files.Count)
                            Report(new UpdateProgress { Phase = "Vérification des fichiers", Percent = (int)(100L * done / Math.Max(1, remote.Files.Count)), FilesDone = done, FilesTotal = remote.Files.Count, CurrentFile = e.Path });
                    }
                }

                // The byte total of pending entries drives download percentages.
                long totalBytes = toDownload.Sum(e => e.Size);
                Log.Info("mode " + result.Mode + " : " + toDownload.Count + " fichier(s) a telecharger, " + totalBytes + " octets");

                if (toDownload.Count > 0)
                {
                    // Creates the install root so a fresh install has somewhere to write.
                    Directory.CreateDirectory(_install);
                    await DownloadAllAsync(toDownload, totalBytes, result, ct).ConfigureAwait(false);
                }

                // Strict deletion list : only files that are unambiguously dead.
                Report(new UpdateProgress { Phase = "Finalisation", Percent = 100, FilesDone = toDownload.Count, FilesTotal = toDownload.Count, BytesDone = totalBytes, BytesTotal = totalBytes });
                // Runs after downloads; unsafe or protected entries are skipped, and only files
                // that exist are counted as deleted.
                foreach (string rel in deleted)
                {
                    if (!ProtectedPaths.IsSafeRelative(rel) || ProtectedPaths.IsProtected(rel)) continue;
                    string p = Dest(rel);
                    if (File.Exists(p)) { File.Delete(p); result.Deleted++; Log.Info("supprime (liste deleted) : " + rel); }
                }

                // Persist the cache ONLY now that the whole operation succeeded.
                if (result.Mode != "FAST")
                {
                    // The cache is written after downloads and deletions, so an interrupted run
                    // leaves the previous manifest to compare against.
                    Directory.CreateDirectory(StateDir);
                    // The fetched text is stored verbatim, so the next run compares the exact
                    // manifest that was applied.
                    AtomicWrite(LocalManifestPath, manifestText);
                    AtomicWrite(LocalVersionPath, versionText);
                }

                // The cache is already written at this point, but the next Auto run still falls to
                // full verification because the executable is absent.
                if (!ClientPresent)
                    throw new InvalidOperationException("Dofus.exe est absent du client après la mise à jour : le manifeste publié ne le contient pas.");

                result.Outcome = UpdateOutcome.UpToDate;
            }
            catch (OperationCanceledException)
            {
                // Mode and counters gathered so far are kept in the result.
                result.Outcome = UpdateOutcome.Cancelled;
                result.Error = "Annulé. La mise à jour reprendra au prochain lancement.";
            }
            catch (Exception ex)
            {
                result.Outcome = UpdateOutcome.Failed;
                result.Error = Friendly(ex);
                // The cached manifest is untouched: the next launch resumes.
                Log.Error("mise a jour", ex);
            }
            // Elapsed time is recorded for every outcome.
            result.Elapsed = sw.Elapsed;
            Log.Info("resultat " + result.Outcome + " mode " + result.Mode + " telecharges " + result.Downloaded +
                     " verifies " + result.Verified + " supprimes " + result.Deleted + " octets " + result.BytesDownloaded +
                     " en " + result.Elapsed.TotalSeconds.ToString("0.0") + " s");
            return result;
        }

        /// <summary>
        /// Errors rethrown by DownloadAllAsync are plain Exception wrappers, so they reach the last
        /// branch and show the file path plus the inner message.
        /// </summary>
        private static string Friendly(Exception ex)
        {
            if (ex is HttpRequestException)
                return "Le serveur de téléchargement ne répond pas (" + ex.Message + "). Vérifiez votre connexion, puis relancez.";
            if (ex is IOException)
                return "Problème d'écriture dans le dossier du jeu : " + ex.Message;
            if (ex is UnauthorizedAccessException)
                return "Accès refusé au dossier du jeu. Choisissez un autre dossier dans les paramètres.";
            return ex.Message;
        }

        /// <summary>Resolve a relative path and refuse any escape from the install root.</summary>
        private string Dest(string relPath)
        {
            // Forward slashes become the platform separator and GetFullPath collapses any dot-dot
            // segments before the check.
            string full = Path.GetFullPath(Path.Combine(_install, relPath.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator stops a sibling folder sharing the root's name prefix from
            // passing; an empty relative path resolves to the root itself and is refused too.
            if (!full.StartsWith(_install.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Chemin hors du dossier du client refusé : " + relPath);
            return full;
        }

        private static void AtomicWrite(string path, string text)
        {
            // The temporary file sits beside the target so the final move stays in the same
            // folder.
            string tmp = path + ".tmp";
            // UTF-8 is written without a byte-order mark.
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            // The old file is deleted first because File.Move does not overwrite an existing
            // destination.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        // ---- Download engine -------------------------------------------

        private async Task DownloadAllAsync(List<ManifestEntry> files, long totalBytes, UpdateResult result, CancellationToken ct)
        {
            // Shared by every download task and read by the reporter, hence Interlocked access.
            long bytesDone = 0;
            int filesDone = 0;
            var sw = Stopwatch.StartNew();
            // Paths currently downloading, guarded by locking the set itself; the reporter shows
            // the first one.
            var current = new HashSet<string>();
            // Limits concurrent downloads to the configured count.
            var gate = new SemaphoreSlim(_cfg.ParallelDownloads);
            var errors = new List<Exception>();
            // Linked so a failing download can stop the others without cancelling the caller's
            // token.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // Percent is byte-based, so 50 MB of 200 MB gives 25; speed stays 0 for the first half
            // second.
            Action<string> report = name =>
            {
                string cur;
                lock (current) { cur = current.FirstOrDefault(); }
                Report(new UpdateProgress
                {
                    Phase = "Téléchargement",
                    Percent = totalBytes == 0 ? 100 : (int)(100L * Interlocked.Read(ref bytesDone) / totalBytes),
                    FilesDone = filesDone,
                    FilesTotal = files.Count,
                    BytesDone = Interlocked.Read(ref bytesDone),
                    BytesTotal = totalBytes,
                    CurrentFile = name ?? cur,
                    BytesPerSecond = sw.Elapsed.TotalSeconds > 0.5 ? Interlocked.Read(ref bytesDone) / sw.Elapsed.TotalSeconds : 0,
                });
            };

            // Largest files start first; the final ToList starts every task at once, each waiting
            // on the gate.
            var tasks = files.OrderByDescending(e => e.Size).ToList().Select(async e =>
            {
                // The wait sits outside the try, so a task cancelled while queued never releases a
                // slot it did not take.
                await gate.WaitAsync(cts.Token).ConfigureAwait(false);
                try
                {
                    lock (current) current.Add(e.Path);
                    // Tracks bytes this file has reported; if a 1000-byte file reported 800, the
                    // 200 missing bytes are added afterwards so totals reach its size.
                    long reported = 0;
                    await DownloadOneAsync(e, n => { Interlocked.Add(ref bytesDone, n); reported += n; }, cts.Token).ConfigureAwait(false);
                    if (reported < e.Size) Interlocked.Add(ref bytesDone, e.Size - reported);
                    Interlocked.Increment(ref filesDone);
                    // Counts the entry's full size even when part of it was resumed from an
                    // earlier run.
                    Interlocked.Add(ref result.BytesDownloaded, e.Size);
                    Interlocked.Increment(ref result.Downloaded);
                    lock (current) current.Remove(e.Path);
                    report(null);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    lock (errors) errors.Add(new Exception(e.Path + " : " + ex.Message, ex));
                    Log.Error("telechargement " + e.Path, ex);
                    // The first error cancels the linked source, stopping queued and running
                    // downloads.
                    cts.Cancel();
                    throw;
                }
                finally { gate.Release(); }
            }).ToList();

            // Reports every 250 ms so speed and percent move even while one large file is
            // streaming.
            var ticker = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested && filesDone < files.Count)
                {
                    report(null);
                    // The delay throws when the linked source is cancelled, which ends the loop.
                    try { await Task.Delay(250, cts.Token).ConfigureAwait(false); } catch { break; }
                }
            });

            try
            {
                // When any download recorded an error, one of the catches below rethrows the first
                // wrapped error instead of what WhenAll raised.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && errors.Count > 0)
            {
                throw errors[0];
            }
            catch (Exception) when (errors.Count > 0)
            {
                throw errors[0];
            }
            finally
            {
                // Cancelling here also ends the ticker loop on success; the ticker is then awaited
                // so it cannot raise Progress after this method returns, and the linked source is
                // disposed to drop its registration on the caller's token.
                cts.Cancel();
                try { await ticker.ConfigureAwait(false); } catch { }
                cts.Dispose();
            }
            // Raised once more after the ticker stops so the final totals are reported.
            report(null);
        }

        /// <summary>Download one file into its .zpart, resume, verify size+hash, then atomically replace the destination.</summary>
        private async Task DownloadOneAsync(ManifestEntry e, Action<long> onBytes, CancellationToken ct)
        {
            // Dest rejects paths outside the install root here as well.
            string dst = Dest(e.Path);
            string dir = Path.GetDirectoryName(dst);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The partial file survives between attempts and runs, which makes resuming possible.
            string part = dst + ".zpart";

            // The file URL is built WITHOUT any credential.
            string url = _channel.FilesUrl + string.Join("/", e.Path.Split('/').Select(Uri.EscapeDataString));

            // Up to three attempts per file.
            int attempt = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                attempt++;
                try
                {
                    // The resume point is the current length of the partial file.
                    long have = File.Exists(part) ? new FileInfo(part).Length : 0L;
                    if (have > e.Size) { File.Delete(part); have = 0; }   // bigger than expected : start over

                    // A partial file already at full size skips the network and goes straight to
                    // verification.
                    if (have < e.Size)
                    {
                        using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                        {
                            // With 4096 bytes on disk, the request asks for bytes from 4096 to the
                            // end.
                            if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                            using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                            {
                                if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                                    have = 0;                                  // server ignored Range : safer to restart
                                // With have reset to 0, the stream below opens with Create and
                                // truncates the partial file.
                                resp.EnsureSuccessStatusCode();
                                using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                using (var fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                                                               FileAccess.Write, FileShare.None, 65536, true))
                                {
                                    // Bytes already on disk are credited to progress once the
                                    // response is accepted.
                                    if (have > 0) onBytes(have);
                                    var buf = new byte[65536];
                                    int n;
                                    while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                                    {
                                        await fs.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                                        onBytes(n);
                                    }
                                }
                            }
                        }
                    }
                    else onBytes(have);

                    // Size and hash are checked before the destination is touched, so a bad
                    // download never replaces an existing file.
                    var fi = new FileInfo(part);
                    if (fi.Length != e.Size) throw new IOException("taille " + fi.Length + " au lieu de " + e.Size);
                    string h = Hashing.Sha256File(part);
                    if (!string.Equals(h, e.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("empreinte SHA-256 differente");

                    // Deleted first because File.Move will not overwrite.
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(part, dst);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Log.Warn("essai " + attempt + "/3 " + e.Path + " : " + ex.Message);
                    // Size or hash mismatches delete the partial file so the next attempt starts
                    // from zero; other I/O failures keep it for resuming; this relies on the
                    // message prefixes used above.
                    if (ex is IOException && File.Exists(part))
                    {
                        if (ex.Message.StartsWith("taille") || ex.Message.StartsWith("empreinte")) File.Delete(part);
                    }
                    // The third failure propagates to DownloadAllAsync.
                    if (attempt >= 3) throw;
                    // Waits 1.5 s after the first failure and 3 s after the second.
                    await Task.Delay(1500 * attempt, ct).ConfigureAwait(false);
                }
            }
        }
    }
}
