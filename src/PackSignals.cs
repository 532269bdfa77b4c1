/*
 * Reports whether any slot has its named "loading" or "playing" event set, scanning slots 1
 * through MaxSlots. Loading and Playing both go through Refresh, which rescans only after 250 ms
 * and otherwise returns the cached flags; Invalidate resets the timestamp so the next call
 * rescans.
 */
namespace SydeVan;

internal static class PackSignals
{
    private static volatile bool loading;
    private static volatile bool playing;
    /// <summary>
    /// Starting far in the past makes the first query always scan.
    /// </summary>
    private static long checkedAt = -1_000_000;

    public static string Name(string kind, int slot) =>
        $@"Local\SydeVan-packs-{kind}-{slot}";

    public static bool Loading()
    {
        Refresh();
        return loading;
    }

    public static bool Playing()
    {
        Refresh();
        return playing;
    }

    public static void Invalidate() => Interlocked.Exchange(ref checkedAt, -1_000_000);

    private static void Refresh()
    {
        var now = Environment.TickCount64;
        // With checkedAt at 1000 and now at 1200 the gap is 200, so the cached flags are returned.
        if (now - Interlocked.Read(ref checkedAt) < 250) return;
        bool nextLoading = false;
        bool nextPlaying = false;
        for (int slot = 1; slot <= Program.MaxSlots; slot++)
        {
            nextLoading |= IsSet(Name("loading", slot));
            nextPlaying |= IsSet(Name("playing", slot));
        }
        loading = nextLoading;
        playing = nextPlaying;
        Interlocked.Exchange(ref checkedAt, now);
    }

    private static bool IsSet(string name)
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(name, out var handle)) return false;
            using (handle) return handle.WaitOne(0);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException
            or WaitHandleCannotBeOpenedException)
        {
            // An event that cannot be opened or read counts as not set.
            return false;
        }
    }
}
