using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace SydeVan;

// Serves /play/p/<versioned name> from the local store inside the embedded browser. Whatever cannot
// be served from a verified local file is left to the browser's own request, so the page behaves as
// it would without the launcher. The gate route answers whether a pack is ready locally.
internal sealed class PackHooks
{
    public const string FilesHost = "packs.dalbelix.example";
    public const string ProductionOrigin = Policy.GameOrigin;
    public const string GatePrefix = "/play/p/.gate/";
    public const string PackPrefix = "/play/p/";
    /// <summary>
    /// 16 MiB = 16,777,216 bytes.
    /// </summary>
    public const long RangeMax = 16L * 1024 * 1024; // largest range, and largest whole file, answered locally

    private readonly CoreWebView2Environment environment;
    private readonly PackStore store;
    private readonly string origin;
    private readonly CancellationToken lifetime;
    // Responses currently being produced.
    private int active;
    public int Active => Volatile.Read(ref active);

    // Raised whenever a pack response is started or completed, on whichever thread it is.
    public event Action? Changed;

    private PackHooks(CoreWebView2Environment environment, PackStore store, string origin,
        CancellationToken lifetime)
    {
        this.environment = environment;
        this.store = store;
        this.origin = origin.TrimEnd('/');
        this.lifetime = lifetime;
    }

    public static async Task<PackHooks> Attach(CoreWebView2 core, CoreWebView2Environment environment,
        PackStore store, string origin, CancellationToken lifetime)
    {
        Directory.CreateDirectory(store.Root);
        var hooks = new PackHooks(environment, store, origin, lifetime);
        core.SetVirtualHostNameToFolderMapping(FilesHost, store.Root, CoreWebView2HostResourceAccessKind.Allow);
        // Both origins, the configured one and production, each with its own filter.
        foreach (string site in new[] { hooks.origin, ProductionOrigin }.Distinct(StringComparer.OrdinalIgnoreCase))
            core.AddWebResourceRequestedFilter($"{site}/play/p/*", CoreWebView2WebResourceContext.All,
                CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += hooks.OnRequest;
        await core.AddScriptToExecuteOnDocumentCreatedAsync(Script(hooks.origin));
        return hooks;
    }

    // The embedded pack store script, added to every document but running only on our origin's
    // /play pages.
    public static string Script(string origin)
    {
        using Stream resource = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("launcher-pack-store.js")
            ?? throw new IOException("The launcher pack script is missing.");
        using StreamReader reader = new(resource);
        string source = reader.ReadToEnd();
        // The origin is JSON-serialized into a quoted JS literal. The regex accepts "/play" and
        // "/play/..." but not "/player".
        return $"(() => {{ if (location.origin !== {JsonSerializer.Serialize(origin.TrimEnd('/'))}" +
            " || !/^\\/play(?:\\/|$)/.test(location.pathname)) return;\n" + source + "\n})();";
    }

    private bool OurOrigin(Uri uri)
    {
        foreach (string configured in new[] { origin, ProductionOrigin })
        {
            if (!Uri.TryCreate(configured, UriKind.Absolute, out Uri? configuredOrigin)) continue;
            // Only scheme, host and port count; an unparseable configured origin is skipped above.
            if (uri.Scheme == configuredOrigin.Scheme
                && uri.Host.Equals(configuredOrigin.Host, StringComparison.OrdinalIgnoreCase)
                && uri.Port == configuredOrigin.Port) return true;
        }
        return false;
    }

    // The pack name a request is for, and whether it asks the gate route; null for anything that
    // is not a plain request on our origins for a valid versioned name.
    internal (string Name, bool Gate)? Target(Uri uri)
    {
        // A request with a query or user info is left to the browser.
        if (!OurOrigin(uri) || uri.Query.Length > 0 || uri.UserInfo.Length > 0) return null;
        string routePath = uri.AbsolutePath;
        // The gate prefix is tested first because it also starts with PackPrefix.
        bool gate = routePath.StartsWith(GatePrefix, StringComparison.Ordinal);
        if (!gate && !routePath.StartsWith(PackPrefix, StringComparison.Ordinal)) return null;
        // A name containing '/' fails Valid, so nested paths are rejected.
        string name = routePath[(gate ? GatePrefix.Length : PackPrefix.Length)..];
        return PackNames.Valid(name) ? (name, gate) : null;
    }

    // Accepts only "bytes=from-to" with both ends given and a span no longer than RangeMax.
    internal static (long From, long To)? ParseRange(string value)
    {
        if (!value.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return null;
        // Open ends ("5-", "-5") fail TryParse. Multiple ranges fail the two-part split.
        // NumberStyles.None rejects signs and spaces. "bytes=0-1023" spans 1,024.
        string[] ends = value[6..].Split('-');
        if (ends.Length != 2 || !long.TryParse(ends[0], NumberStyles.None, CultureInfo.InvariantCulture, out long from)
            || !long.TryParse(ends[1], NumberStyles.None, CultureInfo.InvariantCulture, out long to)
            || to < from || to - from + 1 > RangeMax) return null;
        return (from, to);
    }

    private async void OnRequest(object _, CoreWebView2WebResourceRequestedEventArgs e)
    {
        CoreWebView2Deferral? deferral = null;
        bool gate = false;
        try
        {
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri? uri)
                || Target(uri) is not var (name, isGate)) return;
            gate = isGate;
            // Non-GET pack requests go to the network; the gate still answers, as not ready.
            if (!string.Equals(e.Request.Method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (gate) e.Response = Gate(null);
                return;
            }

            // A Range request is answered from a verified local file with exactly the bytes it asks
            // for; otherwise the browser's own request goes ahead. Whole files larger than RangeMax
            // are left to the browser as well.
            string? range = !gate && e.Request.Headers.Contains("Range") ? e.Request.Headers.GetHeader("Range") : null;
            // Large whole files return before any deferral or resolve. An unknown entry (null)
            // continues.
            if (!gate && range is null
                && store.Expected(name)?.Bytes is { } entryBytes && entryBytes > RangeMax) return;
            if (range is not null)
            {
                // A bad range, a stale or missing file, or a start past the end all fall through
                // to the network.
                if (ParseRange(range) is not var (rangeFrom, rangeTo)
                    || !store.Fresh(name, out string? fresh, out long length)
                    || rangeFrom >= length) return;
                deferral = e.GetDeferral();
                Enter();
                // The end is clamped to the last byte. With length 1000, "bytes=900-1999" serves
                // 900-999/1000, which is 100 bytes.
                long to = Math.Min(rangeTo, length - 1);
                byte[]? piece = await Task.Run(() => ReadRange(fresh!, rangeFrom, to));
                // A failed read sets no response, so the browser's request proceeds.
                if (piece is not null)
                    e.Response = environment.CreateWebResourceResponse(new MemoryStream(piece, false), 206, "Partial Content",
                        $"Content-Type: application/octet-stream\nContent-Length: {piece.Length}\n" +
                        $"Content-Range: bytes {rangeFrom}-{to}/{length}\nCache-Control: no-store\nX-Dalbelix-Store: range");
                return;
            }

            deferral = e.GetDeferral();
            Enter();
            string? path;
            // Resolution is bounded by Budget (12 s). Failures that IsFailure accepts become "not
            // local".
            try { path = await store.ResolveAsync(name, Budget, lifetime); }
            catch (Exception ex) when (PackStore.IsFailure(ex)) { path = null; }
            if (gate)
            {
                e.Response = Gate(path);
                return;
            }
            if (path is not null && Stream(path) is { } verified) e.Response = verified;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            // The gate route always gets an answer.
            if (gate)
            {
                try { e.Response = Gate(null); }
                catch (Exception ex2) when (ex2 is COMException or InvalidOperationException) { }
            }
        }
        finally
        {
            // A deferral is taken right before every Enter, so this decrement always pairs with an
            // increment.
            if (deferral is not null)
            {
                try { deferral.Complete(); } catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
                Interlocked.Decrement(ref active);
                Changed?.Invoke();
                // Not awaited, so the deferral never waits on the flush.
                _ = Task.Run(() => store.FlushStatus(false));
            }
        }
    }

    private void Enter()
    {
        Interlocked.Increment(ref active);
        Changed?.Invoke();
    }

    private static byte[]? ReadRange(string path, long from, long to)
    {
        try
        {
            using FileStream file = new(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete, 1, FileOptions.SequentialScan);
            var piece = new byte[to - from + 1];
            file.Position = from;
            // If the file shrank, ReadExactly throws EndOfStreamException, an IOException, which
            // gives null.
            file.ReadExactly(piece);
            return piece;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    // The gate route's JSON body: whether the pack is ready locally, and its length when it is.
    private CoreWebView2WebResourceResponse Gate(string? path)
    {
        long bytes = 0;
        try
        {
            if (path is not null) bytes = new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // A zero-length file reads as not ready, the same as a missing one.
        string json = bytes > 0
            ? "{\"ready\":true,\"bytes\":" + bytes.ToString(CultureInfo.InvariantCulture) + "}"
            : "{\"ready\":false}";
        const string headers = "Content-Type: application/json\nCache-Control: no-store";
        return environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(json)), 200, "OK", headers);
    }

    // A resolved local pack, streamed from disk; files larger than RangeMax are left to the browser.
    private CoreWebView2WebResourceResponse? Stream(string path)
    {
        // On success WebView2 takes the stream; it is disposed here only when refused.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
        if (file.Length > RangeMax) { file.Dispose(); return null; }
        return environment.CreateWebResourceResponse(file, 200, "OK",
            $"Content-Type: application/octet-stream\nContent-Length: {file.Length}\n" +
            "Cache-Control: public, max-age=31536000, immutable\nX-Dalbelix-Store: hit");
    }

    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(12);
}

// Versioned pack file names: "<id>-<16 lowercase hex of its own SHA-256>.pck".
internal static class PackNames
{
    /// <summary>
    /// The id is 1–96 characters, so the longest match is 96+1+16+4 = 117. \z rejects a trailing
    /// newline that $ would accept.
    /// </summary>
    private static readonly Regex Pattern = new(@"^[a-z0-9][a-z0-9_-]{0,95}-[0-9a-f]{16}\.pck\z",
        RegexOptions.CultureInvariant);

    public static bool Valid([NotNullWhen(true)] string? name) =>
        name is not null && name.Length <= 120 && Pattern.IsMatch(name);

    // The 16-hex fragment after the final hyphen.
    public static string Prefix(string name) => name[^20..^4];
}

internal sealed record PackEntry(string Name, long Bytes, string Sha256, string Mount)
{
    /// <summary>
    /// Case-sensitive: only "main" and "boot".
    /// </summary>
    public bool Start => Mount is "main" or "boot";
}
