using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace SydeVan;

/// <summary>Optional overrides for one pack fetch: a progress sink, a rate ceiling in bytes per
/// second, and a pause probe.</summary>
internal sealed class PackDownload
{
    public IProgress<long>? Progress { get; init; }
    /// <summary>
    /// Delegates rather than values, so they can be read again while a fetch runs.
    /// </summary>
    public Func<long?>? RateCap { get; init; }
    public Func<bool>? Pause { get; init; }
}
