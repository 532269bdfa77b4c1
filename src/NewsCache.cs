/*
 * Stores the news feed JSON and the downloaded news images in a home folder under the preferences
 * directory. Loads return null for a missing, oversized, stale or unreadable file, and saves
 * swallow I/O errors, so callers can treat the cache as optional. Every write goes through Save.
 * Prune deletes images that the current feed no longer references.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeVan;

// Arquivo temporário na mesma pasta e renomeio, de forma a que uma queda no meio não deixe um JSON pela metade para a próxima vez
internal static class NewsCache
{
    public static string Folder => Path.Combine(Preferences.DirectoryPath, "home");
    private static string FeedPath => Path.Combine(Folder, "news.json");

    /// <summary>
    /// The name is the first 24 hex digits of the SHA-256 of the URL's UTF-8 bytes, lowercased, as
    /// img-&lt;24 hex&gt;.bin. The same URL always maps to the same file, and Prune relies on this
    /// to recompute the names it keeps.
    /// </summary>
    public static string ImagePath(string url)
        => Path.Combine(Folder, "img-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).AsSpan(0, 24).ToString().ToLowerInvariant() + ".bin");

    public static NewsFeed? LoadFeed(DateTime nowUtc)
    {
        try
        {
            var info = new FileInfo(FeedPath);
            // Staleness comes from the file's last write time, so a feed saved more than CacheLife
            // (30 days) before nowUtc is ignored. A file larger than the parser would accept is
            // ignored too.
            if (!info.Exists || info.Length > NewsFeed.MaxJsonBytes || nowUtc - info.LastWriteTimeUtc > NewsFeed.CacheLife)
                return null;
            // The cached bytes get the same validation as a fresh download. Parse's JsonException,
            // and the FormatException from a non-integer format number, both end in the catch
            // below.
            return NewsFeed.Parse(File.ReadAllBytes(FeedPath), nowUtc);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException) { return null; }
    }

    public static void SaveFeed(byte[] json) => Save(FeedPath, json);

    public static byte[]? LoadImage(string url)
    {
        try
        {
            var path = ImagePath(url);
            var info = new FileInfo(path);
            // Only the size is checked here, and the bytes are not checked as an image until
            // Decode.
            return info.Exists && info.Length <= NewsFeed.MaxImageBytes ? File.ReadAllBytes(path) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void SaveImage(string url, byte[] data) => Save(ImagePath(url), data);

    /// <summary>apaga as imagens guardadas que nenhum item do feed usa mais</summary>
    public static void Prune(NewsFeed feed)
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            // Kept names are compared case-insensitively against the files found on disk.
            var keep = feed.Items.Where(i => i.Image is not null)
                .Select(i => Path.GetFileName(ImagePath(i.Image!))).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(Folder, "img-*.bin"))
                if (!keep.Contains(Path.GetFileName(file)))
                    try { File.Delete(file); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static void Save(string path, byte[] data)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Putting the process id in the temporary name keeps two running instances from
            // writing the same temporary file. The move with overwrite then replaces any existing
            // target.
            var temporary = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllBytes(temporary, data);
            File.Move(temporary, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
