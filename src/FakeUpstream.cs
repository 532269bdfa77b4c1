using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;

namespace SydeVan;

// Stand-in for the game's play origin, handed to the real production code so that tests exercise
// it rather than a model.
internal sealed class FakeUpstream : HttpMessageHandler
{
    /// <summary>
    /// Keys are full request paths such as "/play/p/&lt;name&gt;", matched exactly against the
    /// request's AbsolutePath.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> files = new();

    public int ChunkBytes { get; init; } = 64 * 1024; // small enough that a fixture spans several
    // chunks, so both pacing and abort-mid-stream have something to cut into; far below any Range limit.
    public long DieAfter { get; init; } = -1;          // hard-exits the process after this many bytes
    public int DelayMs { get; init; }                  // per chunk
    public bool IgnoreRange { get; set; }              // pretend the upstream does not do Range
    public bool Corrupt { get; set; }                  // tampered bytes, same length
    public bool Gzip { get; set; }                     // compress whole-file, 200 responses
    public readonly ConcurrentQueue<string> Requests = new();
    /// <summary>
    /// A field rather than a property so Interlocked can take it by ref. It counts across every
    /// response this handler serves.
    /// </summary>
    public long Sent;

    public void Put(string name, byte[] body) => files[$"/play/p/{name}"] = body;

    // A body stored at an arbitrary path, outside the versioned pack route.
    public void PutPath(string path, byte[] body) => files[path] = body;

    public int Count(string fragment) => Requests.Count(r => r.Contains(fragment, StringComparison.Ordinal));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        string path = request.RequestUri!.AbsolutePath;
        var range = request.Headers.Range;
        // Only the first range's start is read and the end is ignored, so a served range always
        // runs to end of file. For a 100-byte file, "bytes=40-59" gets a 206 with 60 bytes and
        // Content-Range 40-99/100.
        long? from = range?.Ranges.FirstOrDefault()?.From;
        bool gzip = request.Headers.AcceptEncoding.Any(e => e.Value == "gzip");
        // The log format is "path [gzip] from N", which is what Count searches.
        Requests.Enqueue(path + (gzip ? " [gzip]" : "") + (from is long f ? $" from {f}" : ""));
        if (!files.TryGetValue(path, out byte[]? bytes))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new ByteArrayContent([]) });
        if (Corrupt)
        {
            // The corruption goes into a copy so the stored fixture stays intact. Turning Corrupt
            // off again serves the original bytes.
            bytes = (byte[])bytes.Clone();
            // One middle byte changes and the length stays the same, so only a digest check can
            // notice.
            bytes[bytes.Length / 2] ^= 0x5A;
        }
        // Gzip applies only to whole-file requests; ranged requests always get raw bytes.
        if (Gzip && gzip && from is null)
        {
            using var compressed = new MemoryStream();
            using (var zip = new GZipStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
                zip.Write(bytes);
            var body = compressed.ToArray();
            var content = new StreamContent(new Paced(this, body, 0));
            // This is the compressed length, not the file's.
            content.Headers.ContentLength = body.Length;
            content.Headers.ContentEncoding.Add("gzip");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
        long start = 0; var status = HttpStatusCode.OK;
        if (from is long t)
        {
            // Here start stays 0 and status stays 200, so the full body answers a ranged request.
            if (IgnoreRange) { /* serve the whole file with a 200, as an origin may */ }
            else if (t >= bytes.Length)
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable) { Content = new ByteArrayContent([]) });
            else { start = t; status = HttpStatusCode.PartialContent; }
        }
        var answer = new StreamContent(new Paced(this, bytes, start));
        // For a 100-byte file requested from 40, this gives 60.
        answer.Headers.ContentLength = bytes.Length - start;
        if (status == HttpStatusCode.PartialContent)
            answer.Headers.ContentRange = new ContentRangeHeaderValue(start, bytes.Length - 1, bytes.Length);
        return Task.FromResult(new HttpResponseMessage(status) { Content = answer });
    }

    // Streamed in chunks of at most ChunkBytes, optionally delayed, so that DieAfter measures real progress.
    private sealed class Paced(FakeUpstream owner, byte[] body, long first) : Stream
    {
        private readonly long start = first;
        /// <summary>
        /// This indexes the whole body; Position reports it relative to the first served byte.
        /// </summary>
        private long position = first;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => body.Length - start;
        public override long Position { get => position - start; set => throw new NotSupportedException(); }

        /// <summary>
        /// The synchronous read blocks on the async path so that pacing and DieAfter still apply.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
            ReadAsync(buffer.AsMemory(offset, count), token).AsTask();

        // The overload modern copies call; the other reads route through it so all of them are paced.
        public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            if (position >= body.Length) return 0;
            if (owner.DelayMs > 0) await Task.Delay(owner.DelayMs, token).ConfigureAwait(false);
            // The smallest of buffer, chunk size and remainder. A 64 KiB chunk, an 80 KiB buffer
            // and 100 KiB left give 65,536.
            int n = (int)Math.Min(Math.Min(buffer.Length, owner.ChunkBytes), body.Length - position);
            // The check runs before the copy, so a chunk that would cross DieAfter is never
            // delivered. Sent then ends at or below DieAfter.
            if (owner.DieAfter >= 0 && Interlocked.Read(ref owner.Sent) + n > owner.DieAfter)
                Environment.Exit(7);   // process death mid-stream: no unwinding
            body.AsMemory((int)position, n).CopyTo(buffer);
            position += n;
            Interlocked.Add(ref owner.Sent, n);
            return n;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
