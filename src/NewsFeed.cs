/*
 * Defines the news items the launcher shows and turns untrusted feed JSON and image bytes into
 * them. Parse checks size, nesting depth and format version, then builds up to MaxItems items
 * through Item. Item cleans each text field with Clean and drops link and image addresses that
 * fail LinkAllowed or ImageAllowed. Decode checks image bytes by header, format and dimensions and
 * returns a separate bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace SydeVan;

internal sealed record NewsItem(string? Tag, string Title, string Text, string? Date, string? Url, string? Image);

/// <summary>
/// BuiltIn is true only for Fallback, and Parse always produces false.
/// </summary>
internal sealed record NewsFeed(IReadOnlyList<NewsItem> Items, bool BuiltIn)
{
    public const string Address = "https://dalbelix.com/launcher/news.json";
    public static readonly TimeSpan CacheLife = TimeSpan.FromDays(30);
    public const int MaxJsonBytes = 64 * 1024;
    public const int MaxItems = 8;
    /// <summary>
    /// 1536 KiB, which is 1572864 bytes, and both the image cache and Decode use this limit.
    /// </summary>
    public const long MaxImageBytes = 1536 * 1024;
    public const int MaxImageWidth = 2400, MaxImageHeight = 1600;

    /// <summary>formato 1; qualquer anormalidade lança JsonException</summary>
    public static NewsFeed Parse(ReadOnlySpan<byte> json, DateTime nowUtc)
    {
        if (json.Length > MaxJsonBytes) throw new JsonException("size");
        // The span is copied to an array to suit JsonDocument.Parse. With MaxDepth 8, deeper
        // nesting throws JsonException.
        using var document = JsonDocument.Parse(json.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        // GetInt32 throws FormatException for a number such as 1.5 or one outside Int32, so
        // callers must catch it as well as JsonException.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("format", out var format) || format.ValueKind != JsonValueKind.Number || format.GetInt32() != 1)
            throw new JsonException("format");
        if (!root.TryGetProperty("items", out var collection) || collection.ValueKind != JsonValueKind.Array)
            throw new JsonException("items");
        var items = new List<NewsItem>();
        foreach (var item in collection.EnumerateArray())
        {
            // Only accepted items count toward MaxItems, so invalid or expired entries use no
            // slot. Once 8 items are kept, the rest of the array is ignored.
            if (items.Count >= MaxItems) break;
            if (Item(item, nowUtc) is { } parsed) items.Add(parsed);
        }
        // A feed whose items all fail validation is rejected as a whole instead of being shown
        // empty.
        if (items.Count == 0) throw new JsonException("empty");
        return new(items, false);
    }

    private static NewsItem? Item(JsonElement item, DateTime nowUtc)
    {
        if (item.ValueKind != JsonValueKind.Object) return null;
        var title = Clean(Str(item, "title"), 48);
        if (title.Length == 0) return null; // sem título a linha não tem o que dizer
        var until = Str(item, "until");
        if (!string.IsNullOrEmpty(until))
        {
            // A deadline that is present but cannot be parsed drops the item. A time with no
            // offset is read as UTC.
            if (!DateTimeOffset.TryParse(until, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var deadline))
                return null;
            if (deadline.UtcDateTime < nowUtc) return null;
        }
        var url = Str(item, "url");
        // A rejected link or image address only clears that field, and the item itself is kept.
        var link = url is not null && LinkAllowed(url) ? url : null;
        var picture = Str(item, "image");
        var image = picture is not null && ImageAllowed(picture) ? picture : null;
        // Limits are in characters after cleaning: tag 4, text 90, date 10. Absent fields become
        // empty strings, not null.
        return new(Clean(Str(item, "tag"), 4), title, Clean(Str(item, "text"), 90),
            Clean(Str(item, "date"), 10), link, image);
    }

    /// <summary>
    /// Gives null when the property is missing or is not a JSON string, so numbers and objects
    /// count as absent.
    /// </summary>
    private static string? Str(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>remove controles e controles de direção do texto (neles das Unicode), que permitem imitar outra linha de aviso ou o caminho do site oficial</summary>
    public static string Clean(string? text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var output = new System.Text.StringBuilder(Math.Min(text.Length, max));
        // Stops once max characters are held and then trims, so the result can be shorter than
        // max. For example, Clean("  a\tb  ", 4) skips the leading spaces, turns the tab into a
        // space, reaches "a b " at four characters and returns "a b".
        foreach (var raw in text)
        {
            if (output.Length >= max) break;
            // Controles e espaços viram um único espaço
            var control = char.IsControl(raw) || raw is '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069') or '\uFEFF';
            // A space is added only after some text and never twice in a row, so runs of controls
            // and whitespace collapse to a single space.
            if (control) { if (output.Length > 0 && output[^1] != ' ') output.Append(' '); continue; }
            // Surrogate halves are dropped one at a time, so characters outside the Basic
            // Multilingual Plane, such as emoji, vanish completely instead of being split.
            if (char.IsSurrogate(raw)) continue;
            if (char.IsWhiteSpace(raw)) { if (output.Length > 0 && output[^1] != ' ') output.Append(' '); continue; }
            output.Append(raw);
        }
        return output.ToString().Trim();
    }

    public static bool LinkAllowed(string address)
        => Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == "https" &&
           Policy.Allowed(address) && address.Length <= 300;

    /// <summary>
    /// The built-in items have empty text and date, and only the first one has a link.
    /// </summary>
    public static readonly NewsFeed Fallback = new([
        new NewsItem("소식", "새 소식과 패치노트는 홈페이지에서 볼 수 있습니다", "",
            "", "https://dalbelix.com/patchnotes.html", null),
        new NewsItem("업데이트", "게임 업데이트는 접속할 때 반영됩니다", "", "", null, null),
        new NewsItem("접속기", "새 접속기가 나오면 켤 때 알려 드리고 스스로 바꿉니다", "", "", null, null)], true);

    public static bool ImageAllowed(string address)
    {
        if (address.Length > 300 ||
            !Uri.TryCreate(address, UriKind.Absolute, out var uri)) return false;
        // && binds tighter than ||, so the host rule is either https on port 443 with no user info
        // and one of two fixed host names, or TestImageHost. The .png, .jpg or .jpeg ending is
        // required in both cases. AbsolutePath leaves out the query, so an address ending
        // "x.png?y" still passes.
        return (uri.Scheme == "https" && uri.Port == 443 && uri.UserInfo.Length == 0 &&
                (uri.Host.Equals("dalbelix.com", StringComparison.OrdinalIgnoreCase) ||
                 uri.Host.Equals("www.dalbelix.com", StringComparison.OrdinalIgnoreCase)) ||
                TestImageHost(uri)) &&
               (uri.AbsolutePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                uri.AbsolutePath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                uri.AbsolutePath.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase));
    }

    private static bool TestImageHost(Uri uri) => Policy.TestGame(uri);

    /// <summary>
    /// PNG/JPEG pelo cabeçalho, dentro dos limites, recomposto em Bitmap novo antes de soltar o fluxo. Fora dos limites = nulo.
    /// </summary>
    public static Bitmap? Decode(byte[] data)
    {
        // The 16-byte floor ensures the header checks below can read the first eight bytes.
        // Anything over MaxImageBytes is refused before decoding.
        if (data.Length < 16 || data.Length > MaxImageBytes) return null;
        // PNG is recognised by its eight-byte signature and JPEG by its SOI marker followed by
        // 0xFF.
        var png = data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47 &&
                  data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A;
        var jpeg = data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
        if (!png && !jpeg) return null;
        try
        {
            using var source = new MemoryStream(data, false);
            // Embedded color management is off and image data validation is on, so GDI+ checks the
            // data while loading it.
            using var raw = Image.FromStream(source, false, true);
            // The decoded format must match the type detected from the header, otherwise the data
            // is rejected.
            if (raw.RawFormat.Guid != (png ? ImageFormat.Png.Guid : ImageFormat.Jpeg.Guid)) return null;
            if (raw.Width < 16 || raw.Height < 16 || raw.Width > MaxImageWidth || raw.Height > MaxImageHeight) return null;
            // Redrawing into a new 32bpp premultiplied bitmap gives an image that no longer
            // depends on the MemoryStream. GDI+ needs that stream open for the life of an image
            // loaded from it, and both are disposed on return.
            var copy = new Bitmap(raw.Width, raw.Height, PixelFormat.Format32bppPArgb);
            try
            {
                using var graphics = Graphics.FromImage(copy);
                graphics.DrawImage(raw, new Rectangle(0, 0, raw.Width, raw.Height));
                return copy;
            }
            catch { copy.Dispose(); throw; }
        }
        catch (Exception exception) when (exception is ArgumentException or OutOfMemoryException or ExternalException or InvalidOperationException) { return null; }
    }
}
