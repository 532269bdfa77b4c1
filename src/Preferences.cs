/*
 * Keeps three boolean settings as JSON in a per-user local application data folder. Load
 * deserializes the file and falls back to defaults on read, access or parse failure. Save writes a
 * temporary file, flushes it to disk, then moves it over the real file, and reports failure as
 * false.
 */
using System.Text.Json;

namespace SydeVan;

internal sealed class Preferences
{
    public static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalbelix", "Launcher");
    private static string FilePath => Path.Combine(DirectoryPath, "preferences.json");

    public static Preferences Load()
    {
        try
        {
            return JsonSerializer.Deserialize<Preferences>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // 손상된 설정은 덮어쓰여야 한다. 기본값에서 다시 시작한다.
            return new();
        }
    }

    public bool Save()
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // 중단된 저장이 마지막 정상 파일을 비우지 않는다.
            string temp = FilePath + ".tmp";
            using (var writer = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(writer, this);
                writer.Flush(flushToDisk: true);
            }
            // The old file is replaced only after the new content is complete and flushed.
            File.Move(temp, FilePath, overwrite: true);
            return true;
        }
        // 권한·파일 잠금 같은 I/O 실패도 실행 UI로 새지 않는다.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    public bool Muted { get; set; }
    /// <summary>
    /// Initial values stay in force when the JSON omits a property or no file loads.
    /// </summary>
    public bool PreventSleep { get; set; } = true;
    public bool PrefetchPacks { get; set; } = true;
}
