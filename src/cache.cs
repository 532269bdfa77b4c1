using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SydeVan;

/// <summary>The pack list pulled off the server for one release: the packs it names, each with
/// its size, digest and optional mount marker.</summary>
internal sealed record PackList(string Release, IReadOnlyList<PackEntry> Packs)
{
    /// <summary>
    /// The \z anchor, unlike $, rejects a trailing newline, and the length limit allows at most 64
    /// characters, beginning with a letter or digit.
    /// </summary>
    private static readonly Regex ReleaseId = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}\\z",
        RegexOptions.CultureInvariant);

    public const int MaxJsonBytes = 512 * 1024;
    public const int MaxPacks = 256;
    public const long MaxPackBytes = 2_000_000_000L;
    public const long MaxTotalBytes = 8_000_000_000L;

    /// <summary>The first pack with the given name, or null.</summary>
    public PackEntry? Find(string name)
    {
        foreach (var p in Packs) if (p.Name == name) return p;
        return null;
    }

    /// <summary>The packs that start a release, if the list marks a mount on any pack at all.
    /// A list that marks none gets every pack.</summary>
    public IEnumerable<PackEntry> StartPacks =>
        Packs.Any(p => p.Mount != null) ? Packs.Where(p => p.Start) : Packs;

    /// <summary>Accepted record by record: a bad record is skipped and counted, not the list.
    /// A duplicate name must agree on digest and size with its first occurrence. The release
    /// and the packs array are required.</summary>
    public static PackList Parse(ReadOnlySpan<byte> json, out int skipped)
    {
        skipped = 0;
        // The size is checked before parsing, so an oversized body is never parsed.
        if (json.Length > MaxJsonBytes) throw new JsonException("size");
        // JsonDocument.Parse takes memory, not a span, so the bytes are copied into an array it
        // can hold.
        using var doc = JsonDocument.Parse(json.ToArray());
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new JsonException("root");
        // A missing or non-string release becomes empty, which fails the pattern and rejects the
        // whole list.
        var release = root.TryGetProperty("release", out var r) && r.ValueKind == JsonValueKind.String
            ? r.GetString()! : "";
        if (!ReleaseId.IsMatch(release)) throw new JsonException("release");
        // The cap counts every record, including ones skipped later.
        if (!root.TryGetProperty("packs", out var packs) || packs.ValueKind != JsonValueKind.Array ||
            packs.GetArrayLength() > MaxPacks) throw new JsonException("packs");

        var accepted = new List<PackEntry>();
        var byName = new Dictionary<string, PackEntry>(StringComparer.Ordinal);
        long total = 0;
        foreach (var item in packs.EnumerateArray())
        {
            PackEntry? pack;
            // Missing properties, wrong value kinds and out-of-range numbers throw from the
            // JsonElement getters; these skip the record, not the list.
            try { pack = Entry(item); }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException
                or FormatException or KeyNotFoundException) { pack = null; }
            if (pack == null) { skipped++; continue; }
            // A duplicate that agrees is dropped without being counted as skipped or added to the
            // total. A duplicate that disagrees rejects the whole list.
            if (byName.TryGetValue(pack.Name, out var seen))
            {
                if (seen.Bytes != pack.Bytes || seen.Sha256 != pack.Sha256) throw new JsonException("duplicate");
                continue;
            }
            // This cannot overflow: 256 packs of at most 2,000,000,000 bytes is 512,000,000,000,
            // well within a long.
            total += pack.Bytes;
            if (total > MaxTotalBytes) throw new JsonException("total");
            byName.Add(pack.Name, pack);
            accepted.Add(pack);
        }
        return new PackList(release, accepted);
    }

    /// <summary>One record, fully validated or not at all (null): the name must be a valid pack
    /// name, the size within bounds, and the digest 64 hex digits starting with the name's
    /// prefix.</summary>
    private static PackEntry? Entry(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;
        var name = item.GetProperty("name").GetString();
        if (!PackNames.Valid(name)) return null;
        var bytes = item.GetProperty("bytes").GetInt64();
        // Lowercasing first lets uppercase digests pass. Stored digests then compare exactly in
        // the duplicate check.
        var sha = item.GetProperty("sha256").GetString()?.ToLowerInvariant();
        if (bytes < 1 || bytes > MaxPackBytes || sha == null || sha.Length != 64)
            return null;
        if (!sha.All(Uri.IsHexDigit)) return null;
        if (!sha.StartsWith(PackNames.Prefix(name), StringComparison.Ordinal)) return null;
        var mount = item.TryGetProperty("mount", out var m) && m.ValueKind == JsonValueKind.String
            ? m.GetString() : null;
        // An unknown mount value leaves the pack unmarked rather than rejecting it.
        return new PackEntry(name, bytes, sha, mount is "main" or "boot" or "later" ? mount : null);
    }

    /// <summary>
    /// Writes the same keys Parse reads. A null mount is written as null, which Parse reads back as
    /// no mount.
    /// </summary>
    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(new
    {
        release = Release,
        packs = Packs.Select(p => new { name = p.Name, bytes = p.Bytes, sha256 = p.Sha256, mount = p.Mount }),
    });
}

/// <summary>An exclusive hold on a lock file, which is deleted when the hold is released.
/// Null when another holder already has it.</summary>
internal sealed class PackLock : IDisposable
{
    private readonly FileStream stream;

    private PackLock(FileStream stream) => this.stream = stream;

    public static PackLock? TryTake(string path)
    {
        try
        {
            // FileShare.None makes the hold exclusive, and DeleteOnClose removes the file on
            // Dispose.
            return new PackLock(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None, 1, FileOptions.DeleteOnClose));
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void Dispose() => stream.Dispose();
}

/// <summary>Counters for the console, updated atomically and moved into a
/// <see cref="PackStatus"/> by <see cref="AddTo"/>, which resets them.</summary>
internal sealed class PackCounters
{
    private long hits, misses, rejected, downloads, failures, prefetched,
        bytesDownloaded, bytesServed, prunedFiles, prunedBytes;
    // The last prune's time as DateTime.ToBinary, 0 for none since the last call, so it is
    // swapped whole like the counts.
    private long prunedAt;

    public void Hit(long bytes) { Interlocked.Increment(ref hits); Interlocked.Add(ref bytesServed, bytes); }
    public void Miss() => Interlocked.Increment(ref misses);
    public void Rejected() => Interlocked.Increment(ref rejected);
    public void Downloaded(long bytes) { Interlocked.Increment(ref downloads);
        Interlocked.Add(ref bytesDownloaded, bytes); }
    public void Partial(long bytes) => Interlocked.Add(ref bytesDownloaded, bytes);
    public void Failure() => Interlocked.Increment(ref failures);
    public void Prefetched() => Interlocked.Increment(ref prefetched);
    public void Pruned(DateTime at, int files, long bytes)
    {
        Interlocked.Exchange(ref prunedAt, at.ToBinary());
        Interlocked.Add(ref prunedFiles, files);
        Interlocked.Add(ref prunedBytes, bytes);
    }

    public void AddTo(PackStatus s)
    {
        // Counters are exchanged one by one, so a count that arrives mid-call lands in the next
        // call.
        s.Hits += Interlocked.Exchange(ref hits, 0);
        s.Misses += Interlocked.Exchange(ref misses, 0);
        s.Rejected += Interlocked.Exchange(ref rejected, 0);
        s.Downloads += Interlocked.Exchange(ref downloads, 0);
        s.DownloadFailures += Interlocked.Exchange(ref failures, 0);
        s.Prefetched += Interlocked.Exchange(ref prefetched, 0);
        s.BytesDownloaded += Interlocked.Exchange(ref bytesDownloaded, 0);
        s.BytesServed += Interlocked.Exchange(ref bytesServed, 0);
        // Recomputed from the totals, not accumulated. For example, 10 GB served and 3 GB
        // downloaded gives 7 GB, clamped at 0.
        s.BytesSaved = Math.Max(0, s.BytesServed - s.BytesDownloaded);
        s.PrunedFiles += Interlocked.Exchange(ref prunedFiles, 0);
        s.PrunedBytes += Interlocked.Exchange(ref prunedBytes, 0);
        // Only replaced when a prune happened since the last call.
        if (Interlocked.Exchange(ref prunedAt, 0) is var t and not 0) s.LastPruneUtc = DateTime.FromBinary(t);
    }
}

/// <summary>What the launcher has done with the files the server listed, shown in the
/// console: cache hits and misses, downloads, evictions and the stored totals.</summary>
internal sealed class PackStatus
{
    public int Format { get; set; } = 1;
    public string Launcher { get; set; } = Policy.Version;
    public DateTime? UpdatedUtc { get; set; }
    public long Hits { get; set; }
    public long Misses { get; set; }
    public long Rejected { get; set; }
    public long Downloads { get; set; }
    public long DownloadFailures { get; set; }
    public long Prefetched { get; set; }
    public long BytesDownloaded { get; set; }
    public long BytesServed { get; set; }
    public long BytesSaved { get; set; }
    public DateTime? LastPruneUtc { get; set; }
    public long PrunedFiles { get; set; }
    public long PrunedBytes { get; set; }
    public long StoredFiles { get; set; }
    public long StoredBytes { get; set; }
    public string? CurrentRelease { get; set; }
    public string? NextRelease { get; set; }

    /// <summary>
    /// Snake case turns BytesDownloaded into "bytes_downloaded".
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };
}
