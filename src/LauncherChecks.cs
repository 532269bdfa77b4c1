/*
 * Runs the launcher's self-test and returns exit code 0 only when every check passes, otherwise 1.
 * Run first points the data and home folders at a temporary folder named for this process, then
 * hands each named check to Check. Check counts passes and failures and prints each failure. The
 * checks share static state: the Temp folder, the fake clock read by every store that Store
 * builds, and the SYDEVAN_ORIGIN variable, which checks set and always clear again in a finally
 * block. Async work finishes through Run<T>, which pumps window messages while it waits. Some
 * checks start this executable again as a child process, with --pack-race-child (handled by
 * PackRaceChild) or --capture-home.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace SydeVan;

// 접속기 자체 점검(--self-test). 임시 폴더에만 쓴다.
internal static class LauncherChecks
{
    /// <summary>
    /// Marks an expected assertion failure, so Check prints only its short message instead of a
    /// full exception dump.
    /// </summary>
    private sealed class Failed(string what) : Exception(what);

    /// <summary>
    /// Only Check changes these counters, and the exit code of Run depends only on failed.
    /// </summary>
    private static int passed, failed;
    /// <summary>
    /// The process id in the folder name gives two self-test processes running at once separate
    /// folders.
    /// </summary>
    private static readonly string Temp = Path.Combine(Path.GetTempPath(), "sydevan-checks-" + Environment.ProcessId);

    public static int Run()
    {
        // Before anything reads Preferences.DirectoryPath, so no check touches the user's files.
        Directory.CreateDirectory(Temp);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
        Environment.SetEnvironmentVariable("HOME", Temp);
        // Clearing the origin override makes every check start from the built-in origins;
        // OriginSetting and GameView set it themselves and clear it in finally.
        Environment.SetEnvironmentVariable("SYDEVAN_ORIGIN", null);
        // Each check runs inside Check, so one that throws is counted and reported, and the checks
        // after it still run.
        Check("pack names and lists", PackNamesAndLists);
        Check("presence report", PresenceReport);
        Check("news feed rules", NewsFeedRules);
        Check("news cache", NewsCacheRoundTrip);
        Check("preferences", PreferencesRoundTrip);
        Check("policy", PolicyRules);
        Check("origin setting", OriginSetting);
        Check("release parse", ReleaseParse);
        // 3L << 30 is three times 2^30 and must read "3.0GB"; 1L << 29 is half of 2^30 and must
        // read "0.5GB", so Gb divides by 2^30 and shows one decimal place.
        Check("memory figure", () => Is(LauncherMemory.Gb(3L << 30) == "3.0GB" && LauncherMemory.Gb(1L << 29) == "0.5GB", "Gb"));
        Check("slots", Slots);
        Check("store resolve", StoreResolve);
        Check("store resume after death", StoreResumeAfterDeath);
        Check("store range ignored", StoreRangeIgnored);
        Check("store corrupt and backoff", StoreCorruptBackoff);
        // Store(1) gives a fresh store and pack; even when the fake upstream is told to compress,
        // the check expects no request tagged "[gzip]".
        Check("store asks no gzip", () => { var (s, up, p) = Store(1); up.Gzip = true; Is(Run(s.DownloadAsync(p.Name, null, default)) && up.Count("[gzip]") == 0, "gzip asked"); });
        Check("store lock holders", StoreLockHolders);
        Check("store fresh", StoreFresh);
        Check("store prune", StorePrune);
        Check("store status", StoreStatus);
        Check("store lists", StoreLists);
        Check("home news", HomeNews);
        Check("home presence unknown", HomePresence);
        Check("capture home", CaptureHome);
        Check("game view", GameView);
        Check("release signature", ReleaseSignature);
        Check("update download", UpdateDownload);
        Check("update extract", UpdateExtract);
        Check("update apply and cleanup", UpdateApply);
        Check("after update", AfterUpdate);
        Check("prefetch", PrefetchStores);
        Check("prefetch waits for loading", PrefetchWaitsForLoading);
        Check("prefetch lock held", PrefetchLockHeld);
        // The WebView2 environment keeps its user data under Temp/web, so the sampled memory comes
        // from a real browser process without touching the user's profile.
        Check("memory sample", () => Is(LauncherMemory.Sample(Run(Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(Temp, "web")))).Total > 0, "no private bytes"));
        Console.WriteLine($"{passed} passed, {failed} failed");
        // If the temporary folder cannot be removed because a file is in use or access is denied,
        // the error is ignored and the exit code stays the same.
        try { Directory.Delete(Temp, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return failed == 0 ? 0 : 1;
    }

    private static void Check(string name, Action body)
    {
        // passed is only counted when the body returns normally.
        try { body(); passed++; }
        catch (Exception e)
        {
            failed++;
            // A Failed exception prints just its text; any other exception is unexpected, so its
            // full ToString with type and stack is printed.
            Console.WriteLine($"FAILED {name}: {(e is Failed ? e.Message : e.ToString())}");
        }
    }

    private static void Is(bool condition, string what)
    {
        // This is the single place where assertions turn into Failed exceptions.
        if (!condition) throw new Failed(what);
    }

    private static void Throws<T>(Action body, string what) where T : Exception
    {
        // The check passes only if the body throws T or a type derived from T. Any other exception
        // goes up to Check and is reported in full, and no exception at all becomes a Failed
        // naming the missing type.
        try { body(); }
        catch (T) { return; }
        throw new Failed(what + ": no " + typeof(T).Name);
    }

    private static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);
    /// <summary>
    /// Serialising and then parsing again gives a JsonElement with the same shape as the anonymous
    /// object, as the parsers under test expect.
    /// </summary>
    private static JsonElement Element(object value) => JsonDocument.Parse(Json(value)).RootElement;
    /// <summary>
    /// Lays a PackEntry out as the snake_case record that PackList.Parse reads.
    /// </summary>
    private static object Record(PackEntry p) => new { name = p.Name, bytes = p.Bytes, sha256 = p.Sha256, mount = p.Mount };

    /// <summary>
    /// Checks pack name rules and how PackList.Parse keeps, skips or refuses records.
    /// </summary>
    private static void PackNamesAndLists()
    {
        byte[] a = PackTestData.Bytes(1, 300), b = PackTestData.Bytes(2, 300);
        PackEntry boot = PackTestData.Entry("core", a), plain = PackTestData.Entry("maps_1", b) with { Mount = null! };
        // Names must match exactly: no upper case, no trailing newline and no directory part.
        // Prefix is the first 16 characters of the pack's SHA-256 hex string.
        Is(PackNames.Valid(boot.Name) && !PackNames.Valid(boot.Name.ToUpperInvariant()) && !PackNames.Valid(boot.Name + "\n")
            && !PackNames.Valid("x/" + boot.Name) && PackNames.Prefix(boot.Name) == boot.Sha256[..16], "pack names");
        // These six records yield two kept packs and three skipped ones, so one record is neither
        // kept nor counted as skipped. The records are: boot, plain, an exact repeat of boot, a
        // renamed boot with a zero hash, a record with only a numeric name, and a bare string.
        var list = PackList.Parse(Json(new
        {
            release = "r-1.2",
            packs = new object[]
            {
                Record(boot), Record(plain), Record(boot),
                new { name = boot.Name.Replace("core", "other"), bytes = 300, sha256 = new string('0', 64) },
                new { name = 5 }, "text",
            },
        }), out var skipped);
        Is(list.Release == "r-1.2" && list.Packs.Count == 2 && skipped == 3, $"records: {list.Packs.Count} kept, {skipped} skipped");
        Is(list.StartPacks.Single() == boot && list.Find(plain.Name) == plain, "start packs");
        // The ToJson output must parse back into the same packs in the same order.
        Is(PackList.Parse(list.ToJson(), out _).Packs.SequenceEqual(list.Packs), "ToJson round trip");
        // When no pack in a list carries a mount, every pack counts as a start pack.
        Is(PackList.Parse(Json(new { release = "r", packs = new[] { Record(plain) } }), out _).StartPacks.Count() == 1, "unmarked list starts all");
        // Two records with the same name but different sizes make the whole list invalid; they are
        // not just skipped.
        Throws<JsonException>(() => PackList.Parse(Json(new { release = "r", packs = new[] { Record(boot), Record(boot with { Bytes = 301 }) } }), out _), "disagreeing duplicate");
        // A release id may not start with '-' (this line) or contain a newline (next line).
        Throws<JsonException>(() => PackList.Parse(Json(new { release = "-r", packs = new object[0] }), out _), "release id");
        Throws<JsonException>(() => PackList.Parse(Json(new { release = "r\n", packs = new object[0] }), out _), "release id newline");
        Throws<JsonException>(() => PackList.Parse(Json(new { release = "r" }), out _), "no packs");
        // Five packs of 2,000,000,000 bytes pass one by one but not as a total.
        var huge = Enumerable.Range(0, 5).Select(i =>
        {
            var sha = i.ToString("x16") + new string('0', 48);
            return (object)new { name = $"big-{i:x16}.pck", bytes = 2_000_000_000L, sha256 = sha };
        }).ToArray();
        // 5 × 2,000,000,000 = 10,000,000,000 bytes is refused as a total, while the 8,000,000,000
        // bytes on the next line are accepted. The total cap therefore lies between those two
        // figures.
        Throws<JsonException>(() => PackList.Parse(Json(new { release = "r", packs = huge }), out _), "total");
        Is(PackList.Parse(Json(new { release = "r", packs = huge.Take(4) }), out _).Packs.Count == 4, "total at the cap");
    }

    private static void PresenceReport()
    {
        object Channel(int id, bool online, int players) => new { id, online, players, capacity = 100 };
        var report = Population.Parse(Element(new { channels = new[] { Channel(1, true, 12), Channel(2, false, 40), Channel(3, true, 3) }, ai_hunting = 7 }));
        // Players is 12 + 3 = 22, counting online channels only. Offline channel 2 makes Complete
        // false and appears as "확인 불가" in Details, followed by the AI hunting count.
        Is(report is { Players: 22, Complete: false } && report.Details == "1채널 12명 · 2채널 확인 불가 · 3채널 3명 · AI 사냥 7명", "partial report: " + report);
        // A non-numeric ai_hunting is left out of the report without failing, and zero players is
        // still a complete report.
        Is(Population.Parse(Element(new { channels = new[] { Channel(1, true, 0) }, ai_hunting = "x" })) is { Players: 0, Complete: true }, "complete report");
        Throws<JsonException>(() => Population.Parse(Element(new { channels = new[] { Channel(1, true, 1), Channel(1, true, 1) } })), "duplicate id");
        Throws<JsonException>(() => Population.Parse(Element(new { channels = new[] { new { id = 1, online = true, players = 101, capacity = 100 } } })), "over capacity");
        Throws<JsonException>(() => Population.Parse(Element(new { channels = new object[0] })), "no channels");
        // A well-formed report with no channel online throws IOException, not JsonException.
        Throws<IOException>(() => Population.Parse(Element(new { channels = new[] { Channel(1, false, 1) } })), "none online");
    }

    /// <summary>
    /// A fixed "now" makes feed expiry independent of the real date. It is also where Store resets
    /// the fake store clock.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);

    private static byte[] Feed(params object[] items) => Json(new { format = 1, items });

    /// <summary>
    /// Draws a bitmap in a single colour and returns its PNG encoding, for decode and home-screen
    /// checks.
    /// </summary>
    internal static byte[] Png(int width, int height, Color color)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(color);
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    private static void NewsFeedRules()
    {
        // Of five items, the check expects only the last two to survive. The expired one, the one
        // with an unreadable until and the one with a blank title are dropped.
        var feed = NewsFeed.Parse(Feed(
            new { title = "지난 소식", until = "2026-12-01T00:00:00Z" },
            new { title = "날짜 오류", until = "someday" },
            new { title = "  ", text = "제목 없음" },
            new { tag = "점검 안내", title = "정기\u202E 점검", text = "오늘\n밤", date = "2026-12-14", url = "http://dalbelix.example/x", image = "https://dalbelix.com/a?x.png" },
            new { title = "새 지역", url = "https://dalbelix.example/n", image = "https://www.dalbelix.com/n.jpg", until = "2026-12-31" }), Now);
        Is(!feed.BuiltIn && feed.Items.Count == 2, $"kept {feed.Items.Count} items");
        // The tag is cut to four characters ("점검 안"), U+202E is removed, and the newline becomes a
        // space. The http link is dropped, and so is the image whose ".png" sits only in the
        // query.
        Is(feed.Items[0] is { Tag: "점검 안", Title: "정기 점검", Text: "오늘 밤", Url: null, Image: null }, "first item: " + feed.Items[0]);
        Is(feed.Items[1] is { Url: "https://dalbelix.example/n", Image: "https://www.dalbelix.com/n.jpg" }, "second item: " + feed.Items[1]);
        // A feed whose items have all expired is refused as a whole.
        Throws<JsonException>(() => NewsFeed.Parse(Feed(new { title = "지난", until = "2020-01-01" }), Now), "all expired");
        Throws<JsonException>(() => NewsFeed.Parse(Json(new { format = 2, items = new[] { new { title = "x" } } }), Now), "format");
        // An input one byte over MaxJsonBytes is refused; its content is only zeros.
        Throws<JsonException>(() => NewsFeed.Parse(new byte[NewsFeed.MaxJsonBytes + 1], Now), "size");
        // With a limit of 6, runs of whitespace collapse to one space and the U+200F mark
        // disappears, leaving exactly "ab c d"; null gives an empty string.
        Is(NewsFeed.Clean("ab \t c\u200F d😀", 6) == "ab c d" && NewsFeed.Clean(null, 5) == "", "Clean");
        // The link host must equal the allowed host or its www form. A longer host that merely
        // starts with it is refused, and so is any URL with user info.
        Is(NewsFeed.LinkAllowed("https://www.dalbelix.example/p") && !NewsFeed.LinkAllowed("https://dalbelix.example.evil.com/")
            && !NewsFeed.LinkAllowed("https://user@dalbelix.example/"), "LinkAllowed");
        // Images must use https on the default port with a PNG or JPEG extension, matched
        // case-insensitively; GIF is refused.
        Is(NewsFeed.ImageAllowed("https://dalbelix.com/i/a.JPEG") && !NewsFeed.ImageAllowed("https://dalbelix.com:8443/a.png")
            && !NewsFeed.ImageAllowed("https://dalbelix.com/a.gif") && !NewsFeed.ImageAllowed("http://dalbelix.com/a.png"), "ImageAllowed");
        using (var good = NewsFeed.Decode(Png(32, 20, Color.Teal))) Is(good is { Width: 32, Height: 20 }, "Decode a PNG");
        // 32×20 decodes but 8×8 does not, so Decode sets a minimum size somewhere between those.
        Is(NewsFeed.Decode(Png(8, 8, Color.Teal)) is null, "Decode a tiny PNG");
        var jpegAsPng = Png(32, 32, Color.Red);
        using (var bitmap = new Bitmap(32, 32))
        using (var stream = new MemoryStream())
        {
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
            var bmp = stream.ToArray();
            // Copies the first eight bytes of the PNG (its signature) over a BMP, so Decode has to
            // look past the header to refuse it.
            Array.Copy(jpegAsPng, bmp, 8);
            Is(NewsFeed.Decode(bmp) is null, "Decode a BMP under a PNG header");
        }
        Is(NewsFeed.Decode(Encoding.ASCII.GetBytes("not an image at all")) is null, "Decode text");
    }

    /// <summary>
    /// Checks saving and loading the cached feed, pruning cached images and handling a corrupt
    /// cache file.
    /// </summary>
    private static void NewsCacheRoundTrip()
    {
        var json = Feed(new { title = "캐시", image = "https://dalbelix.com/keep.png" });
        NewsCache.SaveFeed(json);
        Is(NewsCache.LoadFeed(Now)?.Items.Single().Title == "캐시", "saved feed loads");
        // A cached feed read 31 days past the real clock comes back null, so stored feeds go stale
        // with age.
        Is(NewsCache.LoadFeed(DateTime.UtcNow + TimeSpan.FromDays(31)) is null, "a feed older than 30 days");
        NewsCache.SaveImage("https://dalbelix.com/keep.png", [1, 2, 3]);
        NewsCache.SaveImage("https://dalbelix.com/old.png", [4]);
        // Prune keeps images that the given feed still references and deletes the rest.
        NewsCache.Prune(NewsFeed.Parse(json, Now));
        Is(NewsCache.LoadImage("https://dalbelix.com/keep.png")?.Length == 3 && NewsCache.LoadImage("https://dalbelix.com/old.png") is null, "Prune");
        // Image cache names have the form "img-" plus 24 characters plus ".bin", whatever the URL
        // length.
        Is(Path.GetFileName(NewsCache.ImagePath("u")).Length == "img-.bin".Length + 24, "image name");
        // A truncated news.json makes LoadFeed return null instead of throwing.
        File.WriteAllText(Path.Combine(NewsCache.Folder, "news.json"), "{");
        Is(NewsCache.LoadFeed(Now) is null, "a corrupt feed");
    }

    private static void PreferencesRoundTrip()
    {
        var path = Path.Combine(Preferences.DirectoryPath, "preferences.json");
        // Confirms the HOME and XDG_DATA_HOME redirection took effect before anything is saved.
        Is(Preferences.DirectoryPath.StartsWith(Temp, StringComparison.Ordinal), "preferences outside the check folder");
        Is(Preferences.Load() is { Muted: false, PreventSleep: true, PrefetchPacks: true }, "defaults");
        Is(new Preferences { Muted = true, PrefetchPacks = false }.Save(), "save");
        Is(Preferences.Load() is { Muted: true, PreventSleep: true, PrefetchPacks: false }, "saved values");
        File.WriteAllText(path, "{\"Muted\":true}");
        // A file that sets only Muted still gets the defaults for the other keys.
        Is(Preferences.Load() is { Muted: true, PreventSleep: true, PrefetchPacks: true }, "missing keys keep defaults");
        File.WriteAllText(path, "{\"Muted\":");
        // A corrupt file loads as defaults, so Muted is false again.
        Is(Preferences.Load() is { Muted: false }, "corrupt file");
        // Deleting the file returns later checks to the defaults.
        File.Delete(path);
    }

    private static void PolicyRules()
    {
        // Allowed accepts only https on the default port, with no user info, on the game and www
        // hosts.
        Is(Policy.Allowed("https://play.dalbelix.example/play") && Policy.Allowed("https://www.dalbelix.example/")
            && !Policy.Allowed("http://dalbelix.example/") && !Policy.Allowed("https://dalbelix.example:444/")
            && !Policy.Allowed("https://a@dalbelix.example/") && !Policy.Allowed("https://evil.example/")
            && !Policy.Allowed("not a url"), "Allowed");
        Is(Policy.Newer("0.2.2") && Policy.Newer("1.0") && !Policy.Newer("0.2.1") && !Policy.Newer("0.2.0.9")
            && !Policy.Newer("latest"), "Newer");
    }

    private static void OriginSetting()
    {
        const string origin = "http://127.0.0.1:8765";
        bool Local() => Policy.Allowed(origin + "/play") || NewsFeed.ImageAllowed(origin + "/launcher/a.png");
        Environment.SetEnvironmentVariable("SYDEVAN_ORIGIN", origin);
        try
        {
            // The override is matched on scheme, host and port exactly. Another port, https, or
            // "localhost" for the same address are refused, and the production host stays allowed.
            Is(Policy.Allowed(origin + "/play") && NewsFeed.ImageAllowed(origin + "/launcher/a.png")
                && !Policy.Allowed("http://127.0.0.1:8766/play") && !Policy.Allowed("https://127.0.0.1:8765/play")
                && !NewsFeed.ImageAllowed("http://localhost:8765/a.png") && Policy.Allowed("https://dalbelix.example/"), "with the setting");
            // The game page, the news address and the store origin all move to the override
            // origin.
            Is(Policy.Game == origin && Policy.Address(NewsFeed.Address) == origin + "/launcher/news.json"
                && PackStore.ForLauncher().Origin.AbsoluteUri == origin + "/", "addresses on the origin");
        }
        finally { Environment.SetEnvironmentVariable("SYDEVAN_ORIGIN", null); }
        // With no override, Game returns to GameOrigin and Address passes a URL through unchanged.
        Is(!Local() && Policy.Game == Policy.GameOrigin && Policy.Address(Policy.ReleaseUrl) == Policy.ReleaseUrl, "without the setting");
    }

    /// <summary>
    /// Builds release JSON for the release checks. By default it has 2,000,000 bytes, an upper-case
    /// hash, a 64-byte signature of zeros, and a note holding a bell character and 200 Hangul
    /// characters.
    /// </summary>
    internal static object Release(string version = "0.3.0", long bytes = 2_000_000, string sha = "", byte[]? signature = null) => new
    {
        version,
        platform = "win-x64",
        download_url = "https://play.dalbelix.example/launcher/belvirel-" + version + ".zip",
        download_bytes = bytes,
        sha256 = sha.Length > 0 ? sha : new string('A', 64),
        signature = Convert.ToBase64String(signature ?? new byte[64]),
        note = "새 접속기\u0007" + new string('가', 200),
    };

    private static void ReleaseParse()
    {
        var release = LauncherRelease.Parse(Element(Release()));
        // The hash comes back in lower case, and the note loses the control character and is cut
        // to 160 characters.
        Is(release.Sha256 == new string('a', 64) && release.Bytes == 2_000_000 && release.Note.Length == 160
            && !release.Note.Contains('\u0007'), "release fields");
        // 999,999 bytes is refused, so a release has a minimum size above that.
        Throws<JsonException>(() => LauncherRelease.Parse(Element(Release(bytes: 999_999))), "size");
        // The signature must decode to exactly 64 bytes; 63 is refused.
        Throws<JsonException>(() => LauncherRelease.Parse(Element(Release(signature: new byte[63]))), "signature length");
        Throws<JsonException>(() => LauncherRelease.Parse(Element(Release(version: "next"))), "version");
        // A record holding only version shows up as KeyNotFoundException, not JsonException.
        Throws<KeyNotFoundException>(() => LauncherRelease.Parse(Element(new { version = "0.3.0" })), "missing fields");
        var elsewhere = JsonSerializer.Serialize(Release()).Replace("https://play.dalbelix.example", "https://files.example");
        // Only the host of download_url changes, yet the release is refused.
        Throws<JsonException>(() => LauncherRelease.Parse(JsonDocument.Parse(elsewhere).RootElement), "download host");
    }

    private static void Slots()
    {
        // A fresh GUID keeps this check's mutexes apart from any running launcher and from other
        // runs.
        var name = "Local\\SydeVanCheck-" + Guid.NewGuid().ToString("N");
        var first = Program.TakeSlot(name);
        var second = Program.TakeSlot(name);
        var third = Program.TakeSlot(name);
        // TakeSlot hands out slots 1 and 2 and then returns null.
        Is(first?.Slot == 1 && second?.Slot == 2 && third is null, "two slots, then none");
        // Releasing and disposing slot 1 frees it, and the next TakeSlot gets 1 again, the lowest
        // free slot.
        first!.Value.Mutex.ReleaseMutex();
        first.Value.Mutex.Dispose();
        var again = Program.TakeSlot(name);
        Is(again?.Slot == 1, "a freed slot is taken again");
        // Releases the remaining holders so no mutex outlives the check.
        foreach (var held in new[] { second, again }) { held!.Value.Mutex.ReleaseMutex(); held.Value.Mutex.Dispose(); }
    }

    // Pumps the window's messages while it waits, as Application.Run would.
    private static T Run<T>(Task<T> task)
    {
        while (!task.IsCompleted) Pause();
        // GetResult rethrows the task's own exception rather than an AggregateException, so
        // Throws<T> sees the real type.
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// One pump step: process pending window messages, then sleep 5 ms so the wait loops don't
    /// spin.
    /// </summary>
    private static void Pause()
    {
        Application.DoEvents();
        Thread.Sleep(5);
    }

    /// <summary>
    /// The fake time that stores from Store read. Store resets it to Now, and checks move it
    /// forward to pass the backoff and freshness windows.
    /// </summary>
    private static DateTime clock;

    // A store in a folder of its own with one listed pack on its FakeUpstream.
    private static (PackStore store, FakeUpstream upstream, PackEntry pack) Store(int seed, int size = 200_000, FakeUpstream? upstream = null, string? root = null)
    {
        clock = Now;
        var body = PackTestData.Bytes(seed, size);
        // Chunks of 16 KiB split a 200,000-byte pack into 13 reads (200,000 / 16,384 ≈ 12.2), so a
        // download can stop partway.
        upstream ??= new FakeUpstream { ChunkBytes = 16 * 1024 };
        var pack = PackTestData.Entry("pack" + seed, body);
        upstream.Put(pack.Name, body);
        // Each store gets its own folder unless a root is given; the last argument makes the store
        // read the shared clock.
        var store = new PackStore(root ?? Path.Combine(Temp, "store-" + Guid.NewGuid().ToString("N")), new Uri("http://127.0.0.1:1"), upstream, () => clock);
        // The current list holds only this pack, and there is no next list.
        store.UseLists(new PackList("r1", [pack]), null);
        return (store, upstream, pack);
    }

    /// <summary>
    /// A pack counts as held only if its final file exists and hashes to the listed SHA-256.
    /// </summary>
    private static bool Holds(PackStore store, PackEntry pack) =>
        File.Exists(store.FinalPath(pack.Name)) && PackTestData.Sha(File.ReadAllBytes(store.FinalPath(pack.Name))) == pack.Sha256;

    private static void StoreResolve()
    {
        var (store, upstream, pack) = Store(2);
        // The first resolve downloads the missing pack and returns its final path.
        Is(Run(store.ResolveAsync(pack.Name, TimeSpan.FromSeconds(20), default)) == store.FinalPath(pack.Name) && Holds(store, pack), "missing pack downloaded");
        // The second resolve is served from disk, so the request count stays at 1.
        Is(Run(store.ResolveAsync(pack.Name, TimeSpan.FromSeconds(20), default)) is not null && upstream.Requests.Count == 1, "stored pack served");
        var bytes = File.ReadAllBytes(store.FinalPath(pack.Name));
        // Flipping one bit breaks the hash, so the next resolve must fetch again, making the count
        // 2.
        bytes[10] ^= 1;
        File.WriteAllBytes(store.FinalPath(pack.Name), bytes);
        Is(Run(store.ResolveAsync(pack.Name, TimeSpan.FromSeconds(20), default)) is not null && Holds(store, pack) && upstream.Requests.Count == 2, "tampered pack fetched again");
        // An invalid name resolves to null.
        Is(Run(store.ResolveAsync("not-a-pack", TimeSpan.FromSeconds(1), default)) is null, "invalid name");
    }

    private static void StoreResumeAfterDeath()
    {
        var root = Path.Combine(Temp, "race");
        var pack = PackTestData.Entry("pack3", PackTestData.Bytes(3, 200_000));
        // Runs this executable as PackRaceChild with root, name, seed 3, size 200,000 and a
        // cut-off at 100,000 bytes. PackRaceChild returns only 0 or 3, so exit code 7 shows the
        // process ended during the stream.
        var child = Process.Start(new ProcessStartInfo(Application.ExecutablePath)
        {
            UseShellExecute = false,
            ArgumentList = { "--pack-race-child", root, pack.Name, "3", "200000", "100000" },
        })!;
        Is(child.WaitForExit(60_000) && child.ExitCode == 7, "the child did not die mid-stream");
        var (store, upstream, _) = Store(3, root: root);
        // The dead child leaves a part file of at most 100,000 bytes in the shared root.
        var part = store.PartLength(pack.Name);
        Is(part is > 0 and <= 100_000, $"part of {part} bytes");
        Is(Run(store.DownloadAsync(pack.Name, null, default)) && Holds(store, pack), "resumed pack");
        // The resume takes exactly one request, starting at the part file's length.
        Is(upstream.Requests.SequenceEqual([$"/play/p/{pack.Name} from {part}"]), "requests: " + string.Join(", ", upstream.Requests));
    }

    private static void StoreRangeIgnored()
    {
        var (store, upstream, pack) = Store(4, upstream: new FakeUpstream { IgnoreRange = true });
        Directory.CreateDirectory(store.Work);
        // Seeds a 50,000-byte part file from the real pack bytes. The upstream ignores Range and
        // sends the whole body, and the store must still end with a correct file.
        File.WriteAllBytes(Path.Combine(store.Work, pack.Name + ".part"), PackTestData.Bytes(4, 200_000).Take(50_000).ToArray());
        Is(Run(store.DownloadAsync(pack.Name, null, default)) && Holds(store, pack) && upstream.Count("from 50000") == 1, "whole answer to a range");
    }

    private static void StoreCorruptBackoff()
    {
        var (store, upstream, pack) = Store(5);
        upstream.Corrupt = true;
        // A corrupt body throws InvalidDataException and leaves no final file.
        Throws<InvalidDataException>(() => Run(store.DownloadAsync(pack.Name, null, default)), "corrupt bytes");
        upstream.Corrupt = false;
        // Right after the failure, another download returns false without a request, because the
        // store is still backing off.
        Is(!File.Exists(store.FinalPath(pack.Name)) && !Run(store.DownloadAsync(pack.Name, null, default)) && upstream.Requests.Count == 1, "backoff");
        // Moving the fake clock by exactly FailureBackoff allows a retry.
        clock += PackStore.FailureBackoff;
        Is(Run(store.DownloadAsync(pack.Name, null, default)) && Holds(store, pack), "after the backoff");
    }

    private static void StoreLockHolders()
    {
        // DelayMs slows the stream so both stores are downloading at the same time.
        var (store, upstream, pack) = Store(6, upstream: new FakeUpstream { ChunkBytes = 16 * 1024, DelayMs = 10 });
        // A second store on the same root, reading the real clock, competes for the same pack; the
        // check expects only one upstream request in total.
        using var other = new PackStore(store.Root, new Uri("http://127.0.0.1:1"), upstream);
        other.UseLists(store.Current, null);
        var both = Run(Task.WhenAll(store.DownloadAsync(pack.Name, null, default), other.DownloadAsync(pack.Name, null, default)));
        Is(both.All(done => done) && Holds(store, pack) && upstream.Requests.Count == 1, $"{upstream.Requests.Count} downloads");
    }

    private static void StoreFresh()
    {
        var (store, _, pack) = Store(7, 1000);
        // Fresh is false until the pack has been served through ResolveAsync.
        Is(!store.Fresh(pack.Name, out _, out _), "fresh before serving");
        Run(store.ResolveAsync(pack.Name, TimeSpan.FromSeconds(20), default));
        Is(store.Fresh(pack.Name, out var path, out var length) && path == store.FinalPath(pack.Name) && length == 1000, "fresh after serving");
        // One second past FreshFor, the freshness stamp no longer counts.
        clock += PackStore.FreshFor + TimeSpan.FromSeconds(1);
        Is(!store.Fresh(pack.Name, out _, out _), "stale stamp");
        // The clock goes back so that only the file change can make the next Fresh false.
        clock = Now;
        File.AppendAllText(path, "x");
        Is(!store.Fresh(pack.Name, out _, out _), "changed file");
    }

    private static void StorePrune()
    {
        var (store, _, listed) = Store(8, 1000);
        Run(store.DownloadAsync(listed.Name, null, default));
        // One day past KeepUnused, so every file stamped with this time is old enough to prune.
        var old = Now - PackStore.KeepUnused - TimeSpan.FromDays(1);
        string Put(string name)
        {
            // Names ending in .pck go to the final folder; part files and others go to the work
            // folder.
            var path = name.EndsWith(".pck") ? store.FinalPath(name) : Path.Combine(store.Work, name);
            File.WriteAllBytes(path, [1, 2]);
            File.SetLastWriteTimeUtc(path, old);
            return path;
        }
        var unused = Put(PackTestData.Name("gone", [1]));
        var recent = PackTestData.Name("recent", [2]);
        // recent is written without back-dating, so it keeps the current modification time.
        File.WriteAllBytes(store.FinalPath(recent), [1]);
        var held = Put(PackTestData.Name("held", [3]) + ".part");
        var dropped = Put(PackTestData.Name("dropped", [4]) + ".part");
        var bad = Put("x.pck.bad-1");
        File.SetLastWriteTimeUtc(store.FinalPath(listed.Name), old);
        using (PackLock.TryTake(Path.Combine(store.Work, PackTestData.Name("held", [3]) + ".lock")))
            Is(store.Prune(force: true) is (3, 6), "pruned count");
        Is(File.Exists(store.FinalPath(listed.Name)) && File.Exists(store.FinalPath(recent)) && File.Exists(held)
            && !File.Exists(unused) && !File.Exists(dropped) && !File.Exists(bad), "pruned files");
        // The status records 3 pruned files, and an unforced Prune straight afterwards returns
        // null.
        Is(store.ReadStatus().PrunedFiles == 3 && store.Prune() is null, "prune again at once");
    }

    private static void StoreStatus()
    {
        var (store, _, pack) = Store(9, 1000);
        Run(store.DownloadAsync(pack.Name, null, default));
        store.CountPrefetched();
        // Passing true writes the status to StatusPath, as snake_case JSON with ": " after keys.
        store.FlushStatus(true);
        var text = File.ReadAllText(store.StatusPath);
        Is(text.Contains("\"bytes_downloaded\": 1000") && text.Contains("\"current_release\": \"r1\""), "snake_case file");
        Is(store.ReadStatus() is { Downloads: 1, Prefetched: 1, StoredFiles: 1, StoredBytes: 1000, DownloadFailures: 0 }, "status read back");
    }

    private static void StoreLists()
    {
        var (store, upstream, pack) = Store(10, 1000);
        // The current list is served at /play/packs.json. The store then starts with no current
        // list and a next list named "old".
        upstream.PutPath("/play/packs.json", store.Current!.ToJson());
        store.UseLists(null, new PackList("old", [pack]));
        // A successful refresh installs the served list and clears Next.
        Is(Run(store.RefreshListsAsync(default)) && store.Current?.Find(pack.Name) == pack && store.Next is null, "answered lists");
        // A second store on the same root without an upstream reloads the lists from its cache.
        // Its refresh fails, so the lists stay and ListsCheckedUtc stays null.
        using (var offline = new PackStore(store.Root, new Uri("http://127.0.0.1:1")))
        {
            Is(offline.Current?.Release == "r1" && offline.Next is null, "cached lists reloaded");
            Is(!Run(offline.RefreshListsAsync(default)) && offline.Current?.Release == "r1" && offline.ListsCheckedUtc is null, "unanswered keeps the lists");
        }
        upstream.PutPath("/play/packs.json", Encoding.UTF8.GetBytes("{\"release\": 1}"));
        Is(Run(store.RefreshListsAsync(default)) && store.Current is null, "an invalid list clears");
        using var reloaded = new PackStore(store.Root, new Uri("http://127.0.0.1:1"));
        Is(reloaded.Current is null, "cleared cache");
    }

    /// <summary>
    /// Lists every descendant control recursively, each parent before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static void HomeNews()
    {
        NewsCache.SaveImage("https://dalbelix.com/home.png", Png(40, 20, Color.Gold));
        // A cached image that is not a picture must leave an empty PictureBox rather than breaking
        // the view.
        NewsCache.SaveImage("https://dalbelix.com/bad.png", Encoding.ASCII.GetBytes("not an image, but cached"));
        using var window = new LauncherWindow(captureHome: true);
        window.ShowFeed(NewsFeed.Parse(Feed(
            new { tag = "소식", title = "첫 소식", text = "본문", image = "https://dalbelix.com/home.png" },
            new { tag = "행사", title = "둘째 소식", url = "https://dalbelix.example/e", image = "https://dalbelix.com/bad.png" }), DateTime.UtcNow));
        var texts = All(window).Select(c => c.Text).ToList();
        Is(texts.Contains("첫 소식") && texts.Contains("둘째 소식") && texts.Contains("본문") && texts.Contains("소식"), "items shown");
        // ShowFeed replaces the built-in feed, so the fallback's first title must not appear.
        Is(!texts.Contains(NewsFeed.Fallback.Items[0].Title), "the built-in feed stays");
        var pictures = All(window).OfType<PictureBox>().Select(p => p.Image?.Width).ToList();
        // The first item shows the 40-pixel-wide cached PNG, and the second has no image.
        Is(pictures.SequenceEqual(new int?[] { 40, null }), "images: " + string.Join(",", pictures));
        // An item with a URL becomes an InkButton with the Link look.
        Is(All(window).OfType<InkButton>().Any(b => b.Look == Look.Link && b.Text == "둘째 소식"), "link item");
    }

    private static void HomePresence()
    {
        using var window = new LauncherWindow(captureHome: true);
        window.ShowPresence(Json(new { channels = new[] { new { id = 1, online = false, players = 0, capacity = 10 } } }));
        var texts = All(window).Select(c => c.Text).ToList();
        // A report whose only channel is offline shows "접속 인원 확인 불가" and never a "0명" count.
        Is(texts.Contains("접속 인원 확인 불가") && !texts.Any(t => t.Contains("0명")), "offline report: " + string.Join(" | ", texts));
        window.ShowPresence(Json(new { channels = new[] { new { id = 2, online = true, players = 9, capacity = 10 } } }));
        Is(All(window).Any(c => c.Text == "접속 중 9명"), "a good report");
        // Truncated JSON must also show the unavailable text.
        window.ShowPresence(Encoding.UTF8.GetBytes("{\"channels\":"));
        Is(All(window).Any(c => c.Text == "접속 인원 확인 불가"), "a broken report");
    }

    private static void CaptureHome()
    {
        int Capture(string path)
        {
            using var child = Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = false, ArgumentList = { "--capture-home", path } })!;
            // -1 means the child did not exit within 60 seconds.
            return child.WaitForExit(60_000) ? child.ExitCode : -1;
        }
        var file = Path.Combine(Temp, "home.png");
        Is(Capture(file) == 0, "capture failed");
        using var picture = new Bitmap(file);
        var colours = new HashSet<int>();
        // Samples every seventh pixel. More than 50 distinct colours shows the home screen was
        // actually drawn and not left blank.
        for (int x = 0; x < picture.Width; x += 7) for (int y = 0; y < picture.Height; y += 7) colours.Add(picture.GetPixel(x, y).ToArgb());
        Is(picture.Width == 1060 && picture.Height == 660 && colours.Count > 50, $"{picture.Width}x{picture.Height}, {colours.Count} colours");
        // Saving into a folder that does not exist must give a nonzero exit code.
        Is(Capture(Path.Combine(Temp, "missing", "home.png")) != 0, "an unwritable path");
    }

    private static byte[] Body(Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponse response)
    {
        using var copy = new MemoryStream();
        response.Content!.CopyTo(copy);
        return copy.ToArray();
    }

    private static void GameView()
    {
        // Points the game origin at a local address, so the window's pack requests go to the store
        // with its fake upstream.
        Environment.SetEnvironmentVariable("SYDEVAN_ORIGIN", "http://127.0.0.1:1");
        try
        {
            var (store, _, pack) = Store(12, 50_000, new FakeUpstream { ChunkBytes = 4096, DelayMs = 10 });
            var body = PackTestData.Bytes(12, 50_000);
            using var window = new LauncherWindow(captureHome: true, store);
            // OpenGame returns the WebView core once the game page is loaded and the playing
            // signal is set.
            var core = Run(window.OpenGame());
            Is(core.Source == Policy.Game + "/play" && PackSignals.Playing(), "game page and playing signal");
            core.Navigate("https://evil.example/");
            // Navigating to another origin leaves the page where it was.
            Is(core.Source == Policy.Game + "/play", "navigation off the allowed origins");
            var packs = Policy.Game + "/play/p/";
            var sending = core.SendAsync(packs + pack.Name);
            bool loading = false;
            // Polls the loading signal while the pack request runs, so it must be seen set at
            // least once during the transfer.
            while (!sending.IsCompleted) { loading |= PackSignals.Loading(); Pause(); }
            var whole = Run(sending);
            Is(loading && whole.StatusCode == 200 && Body(whole).SequenceEqual(body), "pack served from the store");
            // Waits up to 400 pumps (at least 2 seconds) for the loading signal to clear.
            for (int i = 0; i < 400 && PackSignals.Loading(); i++) Pause();
            Is(!PackSignals.Loading(), "loading signal left on");
            var part = Run(core.SendAsync(packs + pack.Name, headers: "Range: bytes=100-199"));
            // bytes=100-199 gives 206 with exactly the 100 bytes at offsets 100 to 199.
            Is(part.StatusCode == 206 && Body(part).SequenceEqual(body.Skip(100).Take(100)), "range");
            // The .gate path reports whether a pack is stored, with its size of 50,000 bytes, or
            // "ready": false for a pack it does not have.
            Is(Encoding.UTF8.GetString(Body(Run(core.SendAsync(packs + ".gate/" + pack.Name)))) == "{\"ready\":true,\"bytes\":50000}", "gate ready");
            var missing = PackTestData.Name("missing", [9]);
            Is(Encoding.UTF8.GetString(Body(Run(core.SendAsync(packs + ".gate/" + missing)))) == "{\"ready\":false}", "gate not ready");
            // A request to another origin and a pack request with a query string both throw
            // HttpRequestException.
            Throws<HttpRequestException>(() => Run(core.SendAsync("http://127.0.0.2:1/play/p/" + pack.Name)), "another origin");
            Throws<HttpRequestException>(() => Run(core.SendAsync(packs + pack.Name + "?v=2")), "a query");
        }
        finally { Environment.SetEnvironmentVariable("SYDEVAN_ORIGIN", null); }
    }

    private static void ReleaseSignature()
    {
        // Generates a fresh P-256 key pair so the check can sign a release itself.
        var generator = new Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator();
        generator.Init(new Org.BouncyCastle.Crypto.Parameters.ECKeyGenerationParameters(
            Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, new Org.BouncyCastle.Security.SecureRandom()));
        var pair = generator.GenerateKeyPair();
        // The public key is given as base64 of its DER SubjectPublicKeyInfo.
        var key = Convert.ToBase64String(Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded());
        var sha = new string('b', 64);
        var signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, pair.Private);
        var message = LauncherUpdate.Message("0.3.0", 2_000_000, sha);
        signer.BlockUpdate(message, 0, message.Length);
        var release = LauncherRelease.Parse(Element(Release(sha: sha, signature: signer.GenerateSignature())));
        Is(release.Signed(key), "a signed release");
        Is(!(release with { Version = "0.3.1" }).Signed(key) && !(release with { Bytes = 2_000_001 }).Signed(key)
            && !(release with { Sha256 = new string('c', 64) }).Signed(key), "a changed field");
        // Signed() with no argument checks against the launcher's built-in key, which did not sign
        // this release.
        Is(!release.Signed(), "the launcher's own key");
    }

    private static void UpdateDownload()
    {
        var body = PackTestData.Bytes(20, 300_000);
        var upstream = new FakeUpstream();
        // The release carries the real size and hash of the body served at its download path.
        var release = LauncherRelease.Parse(Element(Release())) with { Bytes = body.Length, Sha256 = PackTestData.Sha(body) };
        upstream.PutPath(release.Download.AbsolutePath, body);
        var folder = Path.Combine(Temp, "update");
        var zip = Run(LauncherUpdate.Download(release, folder, null, default, upstream));
        Is(File.ReadAllBytes(zip).SequenceEqual(body), "downloaded bytes");
        foreach (var wrong in new[] { release with { Bytes = body.Length - 1 }, release with { Sha256 = new string('0', 64) } })
        {
            // A wrong size or a wrong hash throws InvalidDataException.
            Throws<InvalidDataException>(() => Run(LauncherUpdate.Download(wrong, folder, null, default, upstream)), "a wrong size or hash");
            // After a refused download, the earlier zip path no longer exists.
            Is(!File.Exists(zip), "the refused file stays");
        }
    }

    private static string Zip(params (string Name, byte[] Body)[] entries)
    {
        // A unique name per call, so each archive is new.
        var path = Path.Combine(Temp, "release-" + Guid.NewGuid().ToString("N") + ".zip");
        using var archive = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
        foreach (var (name, body) in entries)
            using (var stream = archive.CreateEntry(name).Open()) stream.Write(body, 0, body.Length);
        return path;
    }

    private static void UpdateExtract()
    {
        var exe = (LauncherUpdate.PackagedExe, File.ReadAllBytes(Application.ExecutablePath));
        var loader = (LauncherUpdate.LoaderName, new byte[] { 1, 2, 3 });
        var folder = Path.Combine(Temp, "staged");
        var staged = LauncherUpdate.Extract(Zip(exe, loader, (LauncherUpdate.ReadmeName, [4])), folder, Policy.Version);
        Is(File.ReadAllBytes(staged.Loader).Length == 3 && File.Exists(staged.Exe) && File.ReadAllBytes(staged.Readme).Length == 1, "staged files");
        // Any entry that is not the exe, the loader or the readme is refused.
        Throws<InvalidDataException>(() => LauncherUpdate.Extract(Zip(exe, loader, ("other.dll", [1])), folder, Policy.Version), "an unknown entry");
        // A 70,000-byte readme is refused, so readme entries are capped below that.
        Throws<InvalidDataException>(() => LauncherUpdate.Extract(Zip(exe, loader, (LauncherUpdate.ReadmeName, new byte[70_000])), folder, Policy.Version), "an oversized entry");
        Throws<InvalidDataException>(() => LauncherUpdate.Extract(Zip(loader), folder, Policy.Version), "no exe");
        Throws<InvalidDataException>(() => LauncherUpdate.Extract(Zip(exe, loader), folder, "0.3.0"), "another version");
    }

    private static void UpdateApply()
    {
        var folder = Path.Combine(Temp, "install");
        var staging = Path.Combine(Temp, "new");
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(staging);
        var exe = Path.Combine(folder, LauncherUpdate.PackagedExe);
        var loader = Path.Combine(folder, LauncherUpdate.LoaderName);
        // The third file is left null; this check uses only the exe and loader paths.
        var staged = new StagedLauncher(Path.Combine(staging, "e"), Path.Combine(staging, "l"), null!);
        File.WriteAllText(staged.Exe, "new exe");
        File.WriteAllText(staged.Loader, "new loader");
        File.WriteAllText(exe, "old exe");
        File.WriteAllText(loader, "old loader");
        // A folder where the exe's backup goes makes the second move fail.
        Directory.CreateDirectory(exe + ".1.old");
        // The backup path for the exe is a folder, so the move fails and Apply throws IOException.
        Throws<IOException>(() => LauncherUpdate.Apply(staged, exe, ".1"), "a failed move");
        // After the failure, both old files are back and no stray file is left, so Apply undid its
        // own moves.
        Is(File.ReadAllText(exe) == "old exe" && File.ReadAllText(loader) == "old loader" && Directory.GetFiles(folder).Length == 2, "rolled back");
        LauncherUpdate.Apply(staged, exe, ".2");
        Is(File.ReadAllText(exe) == "new exe" && File.ReadAllText(loader) == "new loader", "replaced");
        Directory.CreateDirectory(LauncherUpdate.Staging);
        // Cleanup leaves only the exe and the loader in the folder and removes the Staging folder.
        LauncherUpdate.Cleanup(exe);
        Is(Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).SequenceEqual([LauncherUpdate.PackagedExe, LauncherUpdate.LoaderName])
            && !Directory.Exists(LauncherUpdate.Staging), "cleaned: " + string.Join(", ", Directory.GetFiles(folder)));
    }

    private static void AfterUpdate()
    {
        // Starts a process that exits at once, to get the id of a process that has finished.
        using var gone = Process.Start(new ProcessStartInfo("/bin/true") { UseShellExecute = false })!;
        gone.WaitForExit();
        // The event named for that id is created first, so AfterUpdate has a handle to set.
        using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, LauncherUpdate.ReadySignal(gone.Id));
        // Given a finished launcher's id, AfterUpdate returns true and sets that launcher's ready
        // event.
        Is(LauncherUpdate.AfterUpdate(["--after-update", gone.Id.ToString()]) && ready.WaitOne(0), "the old launcher signalled");
        using var own = new EventWaitHandle(false, EventResetMode.ManualReset, LauncherUpdate.ReadySignal(Environment.ProcessId));
        // Given this process's own id, AfterUpdate returns false and sets nothing.
        Is(!LauncherUpdate.AfterUpdate(["--after-update", Environment.ProcessId.ToString()]) && !own.WaitOne(0), "its own id");
    }

    // A window over a store whose origin lists two packs.
    private static (LauncherWindow window, PackStore store, FakeUpstream upstream) Prefetching(int seed)
    {
        var (store, upstream, first) = Store(seed, 40_000);
        // The third argument "later" puts the second pack in a list slot other than the first
        // pack's.
        var second = PackTestData.Entry("more" + seed, PackTestData.Bytes(seed + 1, 30_000), "later");
        upstream.Put(second.Name, PackTestData.Bytes(seed + 1, 30_000));
        // The origin serves release r2 with both packs, which Prefetch fetches.
        upstream.PutPath("/play/packs.json", new PackList("r2", [first, second]).ToJson());
        return (new LauncherWindow(captureHome: true, store), store, upstream);
    }

    private static void PrefetchStores()
    {
        var (window, store, upstream) = Prefetching(30);
        using (window)
        {
            // Prefetch returns how many packs it downloaded, 2 here, and both are then held.
            Is(Run(window.Prefetch(default)) == 2 && store.Current!.Packs.All(p => Holds(store, p)), "packs stored");
            Is(store.ReadStatus().Prefetched == 2 && File.ReadAllText(store.StatusPath).Contains("\"prefetched\": 2"), "prefetched count");
            // A second run finds both packs stored, downloads nothing, and the pack request count
            // stays at 2.
            Is(Run(window.Prefetch(default)) == 0 && upstream.Count("/play/p/") == 2, "a second run");
        }
    }

    private static void PrefetchWaitsForLoading()
    {
        var (window, store, upstream) = Prefetching(32);
        using (window)
        using (var loading = new EventWaitHandle(true, EventResetMode.ManualReset, PackSignals.Name("loading", 2)))
        {
            // Invalidate makes PackSignals read the loading event that was just created as set.
            PackSignals.Invalidate();
            var running = window.Prefetch(default);
            // About half a second of pumping, during which Prefetch must not fetch anything.
            for (int i = 0; i < 100; i++) Pause();
            Is(!running.IsCompleted && upstream.Count("/play/p/") == 0, "downloaded while a game loads");
            // Clearing the event and invalidating again lets the waiting Prefetch go on and fetch
            // both packs.
            loading.Reset();
            PackSignals.Invalidate();
            Is(Run(running) == 2 && upstream.Count("/play/p/") == 2, "after loading");
        }
    }

    private static void PrefetchLockHeld()
    {
        var (window, store, upstream) = Prefetching(34);
        using (window)
        using (PackLock.TryTake(store.PrefetchLockPath))
            Is(Run(window.Prefetch(default)) == 0 && upstream.Count("/play/p/") == 0, "downloaded under another holder's lock");
    }

    /// <summary>--pack-race-child ROOT NAME SEED SIZE DIEAFTER: downloads one pack from a
    /// FakeUpstream that ends this process mid-stream.</summary>
    public static int PackRaceChild(string[] args)
    {
        // The arguments are root, name, seed, size and the byte count after which the fake
        // upstream ends the process.
        var body = PackTestData.Bytes(int.Parse(args[3]), int.Parse(args[4]));
        // The same 16 KiB chunks as Store, so the part file grows in steps before the cut-off.
        var upstream = new FakeUpstream { DieAfter = long.Parse(args[5]), ChunkBytes = 16 * 1024 };
        upstream.Put(args[2], body);
        // This store reads the real clock, and it shares its root with the parent's store in
        // StoreResumeAfterDeath.
        using var store = new PackStore(args[1], new Uri("http://127.0.0.1:1"), upstream);
        // Blocks directly, with no message pump, and returns 0 on success or 3 on failure.
        return store.DownloadAsync(args[2], null, CancellationToken.None).GetAwaiter().GetResult() ? 0 : 3;
    }
}
