using System.Net;
using System.Net.Http.Headers;
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace SydeVan;

// The network half of the store: the lists, and one verified, resumable pack download.
internal sealed partial class PackStore
{
    /// <summary>(list, answered): a list the origin answered with but that is missing, too large
    /// or invalid gives no list, still answered; a network failure or timeout is not
    /// answered.</summary>
    private async Task<(PackList? list, bool answered)> FetchListAsync(string path, CancellationToken token)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        idle.CancelAfter(IdleTimeout);
        try
        {
            using var response = await client.GetAsync(new Uri(Origin, path), HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false);
            // A server error says nothing about the list, so what was held stays.
            if (response.StatusCode == HttpStatusCode.NotFound) return (null, true);
            if (!response.IsSuccessStatusCode) return (null, false);
            if (response.Content.Headers.ContentLength > PackList.MaxJsonBytes) return (null, true);
            using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            // One byte past the limit is enough to know the body is too large.
            var buffer = new byte[PackList.MaxJsonBytes + 1];
            int length = 0, read;
            while (length < buffer.Length && (read = await body.ReadAsync(buffer, length, buffer.Length - length, idle.Token).ConfigureAwait(false)) > 0)
                length += read;
            if (length > PackList.MaxJsonBytes) return (null, true);
            try { return (PackList.Parse(buffer.AsSpan(0, length), out _), true); }
            catch (JsonException) { return (null, true); }
        }
        catch (Exception error) when (!token.IsCancellationRequested && error is HttpRequestException or IOException or OperationCanceledException)
        {
            return (null, false);
        }
    }

    /// <summary>One attempt under the pack's lock: resume the part (or start it from zero), check
    /// length and digest, commit by rename. True once the final file holds the verified pack.</summary>
    private async Task<bool> DownloadOnceAsync(string name, PackDownload options, CancellationToken token, bool fromZero)
    {
        var expected = Expected(name);
        // A pack no list names has no length to hold it to, only the cap for what is streamed.
        long limit = expected?.Bytes ?? StreamMax;
        long received = 0;
        var started = Environment.TickCount64;
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            using (var file = new FileStream(PartPath(name), fromZero ? FileMode.Create : FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.Read | FileShare.Delete, 1, FileOptions.Asynchronous))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                long offset = await HashPart(file, hash, file.Length, token).ConfigureAwait(false);
                // A part as long as the pack or longer has nothing left to resume.
                if (offset >= limit) offset = Restart(file, hash);
                using var request = new HttpRequestMessage(HttpMethod.Get, PackUri(name));
                if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
                idle.CancelAfter(IdleTimeout);
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false);
                // net48's response streams may not heed a token mid-read; closing the response
                // ends the read.
                using var stop = idle.Token.Register(response.Dispose);
                if (offset > 0 && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    throw Resumed(new InvalidDataException("range"));
                response.EnsureSuccessStatusCode();
                // An origin that ignores the range sends the whole file: the part starts over.
                if (offset > 0 && response.StatusCode != HttpStatusCode.PartialContent) offset = Restart(file, hash);
                else if (offset > 0 && response.Content.Headers.ContentRange?.From != offset)
                    throw new InvalidDataException("range");
                var remaining = response.Content.Headers.ContentLength ?? limit - offset;
                if (offset + remaining > limit) throw new InvalidDataException("length");
                if (!HasRoom(remaining)) throw new IOException("disk full");
                file.Position = offset;
                using var body = new CountingStream(await response.Content.ReadAsStreamAsync().ConfigureAwait(false),
                    count => received += count);
                var buffer = ArrayPool<byte>.Shared.Rent(81920);
                try
                {
                    long position = offset;
                    int read;
                    while ((read = await body.ReadAsync(buffer.AsMemory(0, 81920), idle.Token).ConfigureAwait(false)) > 0)
                    {
                        if (options.Pause?.Invoke() == true) throw new OperationCanceledException("paused");
                        position += read;
                        if (position > limit) throw new InvalidDataException("length");
                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                        options.Progress?.Report(position);
                        // The cap is read again for every chunk, so a game that starts mid-fetch
                        // slows it at once.
                        if (options.RateCap?.Invoke() is > 0 and var cap)
                            await Task.Delay(TimeSpan.FromSeconds(read / (double)cap), token).ConfigureAwait(false);
                        idle.CancelAfter(IdleTimeout);
                    }
                    if (expected != null && position != expected.Bytes) throw new InvalidDataException("length");
                }
                finally { ArrayPool<byte>.Shared.Return(buffer); }
                if (!Matches(name, expected, Convert.ToHexStringLower(hash.GetHashAndReset())))
                {
                    file.SetLength(0);
                    var bad = new InvalidDataException("digest");
                    throw offset > 0 ? Resumed(bad) : bad;
                }
                await file.FlushAsync(token).ConfigureAwait(false);
            }
            File.Move(PartPath(name), FinalPath(name), true);
        }
        catch (Exception) when (idle.IsCancellationRequested)
        {
            // Closing the response cuts a read off with whatever exception its stream throws.
            if (token.IsCancellationRequested) { counters.Partial(received); throw new OperationCanceledException(token); }
            Failed(name, received);
            throw new TimeoutException("no data for " + IdleTimeout);
        }
        catch (Exception error) when (IsFailure(error))
        {
            // A pause or a cancelled caller is no fault of the pack, and a bad resume is retried.
            if (error is OperationCanceledException || error.Data.Contains("resumed")) counters.Partial(received);
            else Failed(name, received);
            throw;
        }
        counters.Downloaded(received);
        var seconds = (Environment.TickCount64 - started) / 1000.0;
        Interlocked.Exchange(ref bytesPerSecond, (long)(received / Math.Max(seconds, 0.001)));
        return true;
    }

    private void Failed(string name, long received)
    {
        failedUntil[name] = now() + FailureBackoff;
        counters.Failure();
        counters.Partial(received);
    }

    private static long Restart(FileStream file, IncrementalHash hash)
    {
        file.SetLength(0);
        hash.GetHashAndReset();
        return 0;
    }

    private static InvalidDataException Resumed(InvalidDataException error)
    {
        error.Data["resumed"] = true;
        return error;
    }
}
