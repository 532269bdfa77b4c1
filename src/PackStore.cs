/*
 * Keeps a folder of `.pck` packs and serves one only after its SHA-256 matches its manifest entry,
 * or, for a name in no manifest, matches the digest prefix carried by the name. ResolveAsync
 * rehashes a stored file first; otherwise it starts DownloadAsync and races it against a time
 * budget. Each pack it serves is stamped in memory, so that Fresh can re-trust it cheaply for a
 * while. The current and next manifests are held in volatile fields and cached under the work
 * folder, and they decide both the prefetch order and what Prune keeps. Processes coordinate
 * through lock files in the work folder, one per pack download plus one each for pruning and for
 * the status file, and in-memory counters are merged into status.json when the status is flushed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Buffers;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;

namespace SydeVan;

/// <summary>Hash-verified, resumable <c>.pck</c> content. Lock files in the work folder;
/// rename-commit into a verified store.</summary>
internal sealed partial class PackStore : IDisposable
{
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan FailureBackoff = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Prune deletes a pack that is in neither list once its last write time is older than this;
    /// Served calls Touch, so each serve restarts the 14 days.
    /// </summary>
    public static readonly TimeSpan KeepUnused = TimeSpan.FromDays(14);
    /// <summary>
    /// Without `force`, Prune returns null when the last recorded prune is less than six hours old.
    /// </summary>
    public static readonly TimeSpan PruneEvery = TimeSpan.FromHours(6);
    // A pack stamped by `Served` is trusted again by `Fresh()` for this long without rehashing,
    // as long as its file keeps the stamped length and creation time.
    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(30);
    public const long StreamMax = 16L * 1024 * 1024;

    private readonly HttpClient client;
    /// <summary>
    /// Expiry, backoff, stamps and file times all come from this clock; only the flush throttle
    /// uses the tick counter instead.
    /// </summary>
    private readonly Func<DateTime> now;
    /// <summary>
    /// Both lists are read and written through Volatile and replaced whole, so a refresh on one
    /// thread is seen by readers on others without a lock.
    /// </summary>
    private PackList? current;
    private PackList? next;
    /// <summary>
    /// Written by Served, checked by Fresh, and removed by Reject or by Fresh when the file no
    /// longer matches its stamp.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string path, long length, DateTime createdUtc, DateTime seenUtc)> verified = new(StringComparer.Ordinal);
    /// <summary>
    /// While an entry lies in the future, ResolveAsync and DownloadAsync give up for that name
    /// without touching the network.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> failedUntil = new(StringComparer.Ordinal);
    private readonly PackCounters counters = new();
    /// <summary>
    /// Read atomically by ResolveAsync to estimate the remaining transfer time; zero means unknown
    /// and turns that early rejection off.
    /// </summary>
    private long bytesPerSecond;
    /// <summary>
    /// Tick count of the last flush attempt, used to throttle unforced flushes to one per two
    /// seconds.
    /// </summary>
    private long lastFlush;

    public string Root { get; }
    public string Work { get; }
    public Uri Origin { get; }
    public DateTime? ListsCheckedUtc { get; private set; }

    public PackStore(string root, Uri origin, HttpMessageHandler? handler = null, Func<DateTime>? clock = null)
    {
        // Normalised to a full path, so every path built from Root, including Work, is absolute.
        Root = Path.GetFullPath(root);
        Work = Path.Combine(Root, ".work");
        Origin = origin;
        now = clock ?? (() => DateTime.UtcNow);
        // The client owns and disposes the handler. Its timeout is infinite because callers bound
        // time with their own budget and cancellation token.
        client = new HttpClient(handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,   // a pack is served from one exact URL or not at all
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        }, true) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"SydeVan/{Policy.Version} (packs)");
        // A failure here is ignored; DownloadAsync, Prune and FlushStatus create the folder again
        // when they need it.
        try { Directory.CreateDirectory(Work); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        // Loading the cached lists lets Expected and PrefetchQueue work before the first refresh
        // is answered.
        LoadCachedLists();
    }

    public static PackStore ForLauncher() => new(
        Path.Combine(Preferences.DirectoryPath, "packs"), new Uri(Policy.Game));

    public void Dispose()
    {
        // A forced flush writes counters gathered since the last throttled flush before the client
        // is closed.
        FlushStatus(true);
        client.Dispose();
    }

    // lock files in `.work/<name>.lock`; parts commit by rename
    public string FinalPath(string name) => Path.Combine(Root, name);
    private string PartPath(string name) => Path.Combine(Work, name + ".part");
    private string LockPath(string name) => Path.Combine(Work, name + ".lock");
    public string PrefetchLockPath => Path.Combine(Work, "prefetch.lock");
    public string StatusPath => Path.Combine(Root, "status.json");
    private string ListPath(string file) => Path.Combine(Work, "lists", file); // packs.json, next.json

    /// <summary>
    /// The leading slash replaces any path in Origin, so the URL is always the origin's scheme and
    /// host plus `/play/p/&lt;name&gt;`.
    /// </summary>
    public Uri PackUri(string name) => new(Origin, "/play/p/" + name);
    /// <summary>
    /// The name is validated before any path is built from it, so an invalid name reports false
    /// without a file check.
    /// </summary>
    public bool Has(string name) => PackNames.Valid(name) && File.Exists(FinalPath(name));
    /// <summary>
    /// A missing part, or an I/O error, reads as zero, meaning nothing to resume.
    /// </summary>
    public long PartLength(string name)
    {
        try { var part = new FileInfo(PartPath(name)); return part.Exists ? part.Length : 0; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return 0; }
    }
    public void CountPrefetched() => counters.Prefetched();

    // ---- the lists and the deferrable set
    public PackList? Current => Volatile.Read(ref current);
    public PackList? Next => Volatile.Read(ref next);
    /// <summary>
    /// Replaces both held lists without touching the cached copies on disk.
    /// </summary>
    public void UseLists(PackList? currentList, PackList? nextList)
    {
        Volatile.Write(ref current, currentList);
        Volatile.Write(ref next, nextList);
    }

    /// <summary>The manifest entry for a pack name: the current list first, then the next one.</summary>
    public PackEntry? Expected(string name) => Current?.Find(name) ?? Next?.Find(name);

    /// <summary>Start packs of the current list that are not stored yet.</summary>
    public IReadOnlyList<PackEntry> MissingStartPacks() =>
        Current?.StartPacks.Where(p => !Has(p.Name)).ToList() ?? new List<PackEntry>();
    /// <summary>Packs worth speculative prefetch: current start packs, then the next set, then the
    /// rest of current, deduplicated, order-preserving, not yet present. Boolean = next set.</summary>
    public IReadOnlyList<(PackEntry entry, bool isNext)> PrefetchQueue()
    {
        // `seen` is filled before the Has check, so a stored pack also blocks later duplicates.
        // Example: current start {a,b}, next {b,c} with c stored, current {a,b,d} gives
        // [(a,false),(b,false),(d,false)].
        var queue = new List<(PackEntry, bool)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        void add(IEnumerable<PackEntry>? packs, bool isNext)
        {
            if (packs == null) return;
            foreach (var p in packs)
                if (seen.Add(p.Name) && !Has(p.Name)) queue.Add((p, isNext));
        }
        add(Current?.StartPacks, false);
        add(Next?.Packs, true);
        add(Current?.Packs, false);
        return queue;
    }

    /// <summary>Fetches both lists; a list whose request was answered replaces the held and cached
    /// one. True if either was answered.</summary>
    public async Task<bool> RefreshListsAsync(CancellationToken token)
    {
        // The two requests run one after the other; an unanswered current list does not stop the
        // next one from being fetched.
        var (currentList, currentAnswered) = await FetchListAsync("/play/packs.json", token).ConfigureAwait(false);
        var (nextList, nextAnswered) = await FetchListAsync("/play/next.json", token).ConfigureAwait(false);
        // An answered request with a null list clears the held list, and SaveCachedList then
        // deletes its cached file.
        if (currentAnswered)
        {
            Volatile.Write(ref current, currentList);
            SaveCachedList("packs.json", currentList);
        }
        if (nextAnswered)
        {
            Volatile.Write(ref next, nextList);
            SaveCachedList("next.json", nextList);
        }
        if (currentAnswered | nextAnswered) ListsCheckedUtc = now();
        return currentAnswered | nextAnswered;
    }

    private void SaveCachedList(string file, PackList? list)
    {
        try
        {
            var target = ListPath(file);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (list == null) { TryDelete(target); return; }
            // The temp name is per process so concurrent writers never share it; the overwriting
            // Move then swaps the cache in one rename.
            var temp = target + "." + Environment.ProcessId + ".tmp";
            File.WriteAllBytes(temp, list.ToJson());
            File.Move(temp, target, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private void LoadCachedLists()
    {
        Volatile.Write(ref current, ReadCachedList("packs.json"));
        Volatile.Write(ref next, ReadCachedList("next.json"));
    }
    /// <summary>
    /// A missing cache file, an I/O error or a parse error all return null, so a damaged cache
    /// behaves like no cache.
    /// </summary>
    private PackList? ReadCachedList(string file)
    {
        try
        {
            var path = ListPath(file);
            return File.Exists(path)
                ? PackList.Parse(File.ReadAllBytes(path), out _)
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    // ---- verification
    public async Task<bool> VerifyAsync(string path, string name, CancellationToken token)
    {
        // The entry is looked up once, so the length check and the digest comparison use the same
        // manifest entry even if the lists change meanwhile.
        var expected = Expected(name);
        try
        {
            // FileShare.Delete allows the file to be deleted or renamed while it is being hashed.
            // A buffer size of 1 turns off FileStream buffering, because reads already come in 1
            // MiB chunks.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1, FileOptions.SequentialScan | FileOptions.Asynchronous);
            // the manifest length is the cheap first reject; a name not (yet) in any list
            // keeps the length sanity cap as its own first reject.
            if (expected != null ? file.Length != expected.Bytes : file.Length is < 1 or > PackList.MaxPackBytes) return false;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The pool may hand back a larger array, so each read is limited to its first 1 MiB.
            var buffer = ArrayPool<byte>.Shared.Rent(1048576);
            try
            {
                int count;
                while ((count = await file.ReadAsync(buffer.AsMemory(0, 1048576), token).ConfigureAwait(false)) > 0)
                    hash.AppendData(buffer, 0, count);
            }
            finally { ArrayPool<byte>.Shared.Return(buffer); }
            // The digest is lowercase hex and compared ordinally, so only a lowercase manifest
            // digest can match.
            return Matches(name, expected, Convert.ToHexStringLower(hash.GetHashAndReset()));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>A digest satisfies a listed name only when it equals the manifest digest; a name
    /// in no list must at least carry the digest's prefix.</summary>
    private static bool Matches(string name, PackEntry? expected, string digest)
        => expected != null
           ? digest == expected.Sha256
           : digest.StartsWith(PackNames.Prefix(name), StringComparison.Ordinal);

    // ---- resolve: verify a stored pack, else race a download against the budget
    /// <summary>Final path of the named pack if it is present and verifies; else null.</summary>
    public async Task<string?> ResolveAsync(string name, TimeSpan budget, CancellationToken token)
    {
        if (!PackNames.Valid(name)) return null;
        var final = FinalPath(name);
        // A stored file that fails verification is rejected, which deletes or quarantines it,
        // before a fresh download is tried.
        if (File.Exists(final))
        {
            if (await VerifyAsync(final, name, token).ConfigureAwait(false)) { Served(name, final); return final; }
            Reject(name, final);
        }
        // Counted whenever the stored copy could not serve, whether or not the download that
        // follows succeeds.
        counters.Miss();
        if (failedUntil.TryGetValue(name, out var until) && until > now()) return null;
        var speed = Interlocked.Read(ref bytesPerSecond);
        var expected = Expected(name);
        // a known manifest length whose remaining transfer cannot fit the budget
        // at the observed speed fails immediately, instead of burning it
        if (expected != null && speed > 0 && (expected.Bytes - PartLength(name)) / (double)speed > budget.TotalSeconds) return null;
        // The linked source lets budget expiry cancel only this download, while the caller's token
        // still cancels it too.
        using var yieldCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var download = DownloadAsync(name, null, yieldCts.Token);
        // If the caller's token fires, the delay task finishes first as cancelled, so this branch
        // also handles outer cancellation.
        if (await Task.WhenAny(download, Task.Delay(budget, token)).ConfigureAwait(false) != download)
        {
            yieldCts.Cancel();
            // Awaiting the cancelled download makes sure it has released its lock and files before
            // null is returned; its failure is expected and swallowed.
            try { await download.ConfigureAwait(false); }
            catch (Exception error) when (IsFailure(error)) { }
            return null;
        }
        // A download that reports false, or throws a failure-type exception, yields null; any
        // other exception propagates to the caller.
        try { if (!await download.ConfigureAwait(false)) return null; }
        catch (Exception error) when (IsFailure(error)) { return null; }
        // A download can report success and still leave no file at the final path, for example
        // when another holder's file vanished; that case serves nothing.
        if (!File.Exists(final)) return null;
        // a completed download is still verified before it may serve (its own bytes, not its word)
        if (!await VerifyAsync(final, name, token).ConfigureAwait(false)) { Reject(name, final); return null; }
        Served(name, final);
        return final;
    }

    /// <summary>
    /// OperationCanceledException counts as a failure, so budget cancellation and the "paused"
    /// exception are absorbed by the same catch filters.
    /// </summary>
    public static bool IsFailure(Exception error) => error is IOException or HttpRequestException
        or InvalidDataException or TimeoutException or OperationCanceledException or UnauthorizedAccessException;

    /// <summary>
    /// Touch runs first so the last write time marks recent use for Prune. The stamp keeps the
    /// creation time rather than the write time, because Touch changes the write time.
    /// </summary>
    private void Served(string name, string path)
    {
        Touch(path);
        try
        {
            var info = new FileInfo(path);
            counters.Hit(info.Length);
            verified[name] = (path, info.Length, info.CreationTimeUtc, now());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Cheap re-trust check for the hot request arm: the file still exists and its
    /// length+creation-time match what was stamped when it was served, within `FreshFor` of that.
    /// False sends the caller through the full `ResolveAsync` verify again (it then refreshes).</summary>
    public bool Fresh(string name, out string path, out long length)
    {
        // The out values are set up front, so a false result always leaves an empty path and a
        // zero length.
        path = "";
        length = 0;
        // Example: stamped at 10:00 and checked at 10:31 returns false but keeps the stamp; the
        // caller's resolve then serves again and re-stamps.
        if (!verified.TryGetValue(name, out var stamp) || now() - stamp.seenUtc > FreshFor) return false;
        try
        {
            var info = new FileInfo(stamp.path);
            // A changed length or creation time means the file was replaced, so the stamp is
            // dropped. An I/O error below returns false but keeps the stamp.
            if (!info.Exists || info.Length != stamp.length || info.CreationTimeUtc != stamp.createdUtc) { verified.TryRemove(name, out _); return false; }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
        path = stamp.path;
        length = stamp.length;
        return true;
    }
    private void Reject(string name, string path)
    {
        verified.TryRemove(name, out _);
        counters.Rejected();
        // If deletion fails, for example because the file is still open elsewhere, the file is
        // renamed into Work with a `.bad-<ticks>` suffix, which frees the final name; Prune
        // removes such files at any age.
        if (TryDelete(path)) return;
        try { File.Move(path, Path.Combine(Work, Path.GetFileName(path) + ".bad-" + now().Ticks)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    // ---- download: one holder per pack lock, a bad resume restarts once from byte zero
    public async Task<bool> DownloadAsync(string name, PackDownload? options, CancellationToken token)
    {
        if (!PackNames.Valid(name)) return false;
        options ??= new PackDownload();
        // Backoff is checked once at entry; the wait loop below does not consult it again.
        if (failedUntil.TryGetValue(name, out var until) && until > now()) return false;
        Directory.CreateDirectory(Work);
        var final = FinalPath(name);
        while (true)
        {
            // The loop ends only through cancellation, a pause, the final file appearing, or
            // taking the lock.
            token.ThrowIfCancellationRequested();
            // The pause predicate is checked on every pass, including while waiting on another
            // holder.
            if (options.Pause?.Invoke() == true) throw new OperationCanceledException("paused");
            if (File.Exists(final)) return true;
            // `using var` releases the pack lock at the end of each pass, so it is held only for
            // the duration of the held download.
            using var gate = PackLock.TryTake(LockPath(name));
            if (gate != null)
            {
                // Another holder may have committed the file between the check above and taking
                // the lock.
                return File.Exists(final) || await DownloadHeldAsync(name, options, token).ConfigureAwait(false);
            }
            // While someone else holds the lock, the size of their part file is reported every 200
            // ms as progress.
            options.Progress?.Report(PartLength(name));
            await Task.Delay(200, token).ConfigureAwait(false);
        }
    }
    private async Task<bool> DownloadHeldAsync(string name, PackDownload options, CancellationToken token)
    {
        try
        {
            // The retry is chosen only by an InvalidDataException carrying a "resumed" key in
            // Data; any other exception propagates.
            return await DownloadOnceAsync(name, options, token, false).ConfigureAwait(false);
        }
        catch (InvalidDataException error) when (error.Data.Contains("resumed"))
        {
            // a resumed part that failed its digest restarts once from byte zero;
            // a second bad result is then terminal
            return await DownloadOnceAsync(name, options, token, true).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Hashes at most `length` bytes from the start of the part and leaves the position just after
    /// them. If the file is longer, it is truncated to the hashed count. Example: length 3 MiB on a
    /// 5 MiB file hashes 3 MiB and truncates to it; on a 2 MiB file it stops at end of file and
    /// returns 2 MiB.
    /// </summary>
    private static async Task<long> HashPart(FileStream file, IncrementalHash hash, long length, CancellationToken token)
    {
        file.Position = 0;
        long done = 0;
        var buffer = ArrayPool<byte>.Shared.Rent(1048576);
        try
        {
            while (done < length)
            {
                var count = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(1048576L, length - done)), token).ConfigureAwait(false);
                if (count == 0) break;
                hash.AppendData(buffer, 0, count);
                done += count;
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }
        if (done < file.Length) file.SetLength(done);
        return done;
    }

    // ---- prune, disk guard, status
    /// <summary>Deletes packs unnamed for <see cref="KeepUnused"/> plus stale work debris. Skips
    /// (null) if another prune or a launch holds the lock.</summary>
    public (int count, long bytes)? Prune(bool force = false)
    {
        try
        {
            Directory.CreateDirectory(Work);
            using var gate = PackLock.TryTake(Path.Combine(Work, "prune.lock"));
            if (gate == null) return null;
            // `previous <= now()` keeps a future-dated LastPruneUtc, for example after the clock
            // moved back, from blocking pruning.
            if (!force && ReadStatus().LastPruneUtc is { } previous &&
                previous <= now() && now() - previous < PruneEvery) return null;
            // A pack named in either list is kept at any age. With both lists null, every valid
            // pack past the cutoff is deleted.
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var list in new[] { Current, Next })
                if (list != null) foreach (var item in list.Packs) used.Add(item.Name);
            var cutoff = now() - KeepUnused;
            int files = 0;
            long bytes = 0;
            // Only files confirmed gone are counted; a size that cannot be read counts as zero
            // bytes.
            void drop(string file)
            {
                long size = 0;
                try { size = new FileInfo(file).Length; }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
                if (TryDelete(file)) { files++; bytes += size; }
            }
            foreach (var file in Directory.GetFiles(Root, "*.pck"))
            {
                var name = Path.GetFileName(file);
                if (PackNames.Valid(name) && !used.Contains(name) && File.GetLastWriteTimeUtc(file) < cutoff) drop(file);
            }
            // Leftover status temp files from FlushStatus are removed once they are older than a
            // day.
            foreach (var file in Directory.GetFiles(Root, "status.json.*.tmp"))
                if (File.GetLastWriteTimeUtc(file) < now().AddDays(-1)) drop(file);
            // GetFiles is not recursive, so the lists folder and its temp files are not scanned
            // here.
            foreach (var file in Directory.GetFiles(Work))
            {
                var name = Path.GetFileName(file);
                if (name.EndsWith(".part", StringComparison.Ordinal))
                {
                    // `[..^5]` strips ".part" to get the pack name. A part is deleted only when
                    // its pack lock can be taken, so a download in progress keeps its part.
                    if (used.Contains(name[..^5]) || File.GetLastWriteTimeUtc(file) >= cutoff) continue;
                    var lock_ = PackLock.TryTake(LockPath(name[..^5]));
                    try { if (lock_ != null) drop(file); }
                    finally { lock_?.Dispose(); }
                    continue;
                }
                // Among other work files only `.bad-` files, at any age, and `.tmp` files older
                // than a day are removed; lock files stay.
                if (!name.Contains(".bad-", StringComparison.Ordinal) && !name.EndsWith(".tmp", StringComparison.Ordinal)) continue;
                if (!name.Contains(".bad-", StringComparison.Ordinal) && File.GetLastWriteTimeUtc(file) >= now().AddDays(-1)) continue;
                drop(file);
            }
            counters.Pruned(now(), files, bytes);
            // Forced, so the prune result reaches status.json now rather than at the next
            // throttled flush.
            FlushStatus(true);
            return (files, bytes);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>True if the drive has room (with a 1 GiB floor beyond <paramref name="bytes"/>).</summary>
    public bool HasRoom(long bytes)
    {
        // Example: asking for 500 MB needs more than 500 MB plus 1 GiB free. If the drive cannot
        // be queried, true is returned, so the check never blocks on its own failure.
        try { return new DriveInfo(Path.GetPathRoot(Root)!).AvailableFreeSpace > bytes + (1L << 30); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { return true; }
    }

    public PackStatus ReadStatus()
    {
        try
        {
            // Any read or parse failure yields an empty status, which the next flush then writes
            // over the damaged file.
            return !File.Exists(StatusPath)
                ? new PackStatus()
                : JsonSerializer.Deserialize<PackStatus>(File.ReadAllBytes(StatusPath), PackStatus.Json) ?? new PackStatus();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { return new PackStatus(); }
    }

    /// <summary>Several processes may flush their counters: read-modify-write is locked and temp
    /// names are per process, so a late loser can never rename a half-written file over the
    /// winner.</summary>
    public void FlushStatus(bool force = false)
    {
        var tick = Environment.TickCount64;
        if (!force && tick - Interlocked.Read(ref lastFlush) < 2_000) return;
        // The stamp is taken before the lock, so a flush that cannot get the lock still delays the
        // next unforced one.
        Interlocked.Exchange(ref lastFlush, tick);
        try
        {
            Directory.CreateDirectory(Work);
            PackLock? gate = null;
            // Up to 20 tries 25 ms apart, blocking the thread for about half a second, before the
            // flush is given up silently.
            for (var attempt = 0; attempt < 20 && (gate = PackLock.TryTake(Path.Combine(Work, "status.lock"))) == null; attempt++)
                Thread.Sleep(25);
            if (gate == null) return;
            using (gate)
            {
                var status = ReadStatus();
                counters.AddTo(status);
                status.Format = 1;
                status.Launcher = Policy.Version;
                status.UpdatedUtc = now();
                long files = 0, bytes = 0;
                // Stored files are recounted on every flush; an I/O error while sizing a file
                // abandons the whole flush through the outer catch.
                foreach (var file in Directory.GetFiles(Root, "*.pck"))
                    if (PackNames.Valid(Path.GetFileName(file))) { files++; bytes += new FileInfo(file).Length; }
                status.StoredFiles = files;
                status.StoredBytes = bytes;
                status.CurrentRelease = Current?.Release;
                status.NextRelease = Next?.Release;
                var temp = StatusPath + "." + Environment.ProcessId + ".tmp";
                File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(status, PackStatus.Json));
                File.Move(temp, StatusPath, true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    // ---- internals
    private void Touch(string path)
    {
        try { File.SetLastWriteTimeUtc(path, now()); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
    private static bool TryDelete(string path)
    {
        // Deleting a missing file does not throw, so an already absent file counts as deleted.
        try { File.Delete(path); return !File.Exists(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Read-only pass-through that reports each read's byte count.</summary>
    private sealed class CountingStream : Stream
    {
        /// <summary>
        /// Owned by this wrapper, which disposes it together with itself.
        /// </summary>
        private readonly Stream inner;
        private readonly Action<int> counted;

        public CountingStream(Stream inner, Action<int> counted)
        {
            this.inner = inner;
            this.counted = counted;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = inner.Read(buffer, offset, count);
            // The callback also sees zero at end of stream.
            counted(read);
            return read;
        }
        public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            var read = await inner.ReadAsync(buffer, token).ConfigureAwait(false);
            counted(read);
            return read;
        }
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
            => ReadAsync(buffer.AsMemory(offset, count), token).AsTask();

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
