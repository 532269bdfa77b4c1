/*
 * Turns a release description in JSON into a checked record and verifies its signature. Parse
 * throws JsonException on a wrong platform, an unparsable version, a disallowed or non-.zip
 * download URL, a size outside the bounds, a hash that is not 64 hex digits, or a signature that
 * is not 64 bytes. Signed then checks that signature against LauncherUpdate.Message built from the
 * version, size and lowercased hash.
 */
using System.Text.Json;

namespace SydeVan;

internal sealed record LauncherRelease(
    string Version, Uri Download, long Bytes, string Sha256, string Note,
    byte[] Signature)
{
    public const long MinBytes = 1_000_000;
    public const long MaxBytes = 300_000_000;

    public static LauncherRelease Parse(JsonElement root)
    {
        string Text(string name) => root.GetProperty(name).GetString()
            ?? throw new JsonException(name);
        var version = Text("version");
        if (!System.Version.TryParse(version, out _) || Text("platform") != LauncherUpdate.Platform)
            throw new JsonException("version");
        if (!Uri.TryCreate(Text("download_url"), UriKind.Absolute, out var download)
            || !Policy.DownloadAllowed(download)
            || !download.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new JsonException("download_url");
        var bytes = root.GetProperty("download_bytes").GetInt64();
        var sha = Text("sha256");
        // Both bounds are inclusive, so 1_000_000 passes and 999_999 fails.
        if (bytes is < MinBytes or > MaxBytes || sha.Length != 64
            || !sha.All(Uri.IsHexDigit)) throw new JsonException("download");
        var signature = Convert.FromBase64String(Text("signature"));
        if (signature.Length != 64) throw new JsonException("signature");
        // A missing or non-string note becomes empty; control characters are dropped and at most
        // 160 characters are kept.
        var note = root.TryGetProperty("note", out var noteValue)
            && noteValue.ValueKind == JsonValueKind.String ? noteValue.GetString() ?? "" : "";
        return new(version, download, bytes, sha.ToLowerInvariant(),
            new string(note.Where(c => !char.IsControl(c)).Take(160).ToArray()), signature);
    }

    public bool Signed(string publicKey = LauncherUpdate.PublicKey)
    {
        using var key = System.Security.Cryptography.ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        // Only 256-bit keys are accepted, and the 64-byte signature fits the fixed-size r and s
        // pair that VerifyData reads by default.
        return key.KeySize == 256 && key.VerifyData(
            LauncherUpdate.Message(Version, Bytes, Sha256), Signature,
            System.Security.Cryptography.HashAlgorithmName.SHA256);
    }
}

internal sealed record StagedLauncher(string Exe, string Loader, string Readme);
