/*
 * Measures the private committed memory of the launcher process and of each WebView2 child
 * process, and groups the WebView2 ones by kind into pages, GPU and the rest. Private opens a
 * process for query only, reads its counters and closes the handle. Sample calls Private for this
 * process and for every process the environment reports. Gb formats byte counts for display, and
 * Warn and Danger are thresholds in the same unit.
 */
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;

namespace SydeVan;

internal static class LauncherMemory
{
    /// <summary>
    /// 3 &lt;&lt; 30 is 3 GiB (3221225472 bytes) and Danger is 4 GiB, so Gb(Warn) gives "3.0GB".
    /// </summary>
    public const long Warn = 3L << 30;
    public const long Danger = 4L << 30;

    /// <summary>
    /// Laid out as the Win32 PROCESS_MEMORY_COUNTERS_EX structure, with Private as its last field.
    /// The native call writes into it by position, so the field order and types must match.
    /// </summary>
    private struct Counters
    {
        public uint Size, PageFaults;
        public nuint PeakWorkingSet, WorkingSet, PeakPagedPool, PagedPool, PeakNonPagedPool, NonPagedPool, Pagefile, PeakPagefile, Private;
    }

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, int id);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo")]
    private static extern bool GetProcessMemoryInfo(nint process, out Counters counters, uint size);

    // PROCESS_QUERY_LIMITED_INFORMATION — só lê, não pede direito de matar o processo
    private const uint QueryLimited = 0x1000;

    public static long Private(int id)
    {
        var handle = OpenProcess(QueryLimited, false, id);
        if (handle == 0) return 0;
        try
        {
            // Passing the size of the whole structure asks for the extended form that includes
            // Private. A failure to open or to query gives 0 bytes instead of an exception.
            return GetProcessMemoryInfo(handle, out var counters, (uint)Marshal.SizeOf<Counters>()) ? (long)counters.Private : 0;
        }
        finally { CloseHandle(handle); }
    }

    // Páginas (renderizadores) do WebView2, GPU do WebView2 e o resto, somado a este processo
    public static MemoryUse Sample(CoreWebView2Environment environment)
    {
        // Other starts with this process's own bytes, and every WebView2 process that is neither a
        // renderer nor the GPU process is added to it.
        long pages = 0, gpu = 0, other = Private(Environment.ProcessId);
        foreach (var info in environment.GetProcessInfos())
        {
            var bytes = Private(info.ProcessId);
            if (info.Kind == CoreWebView2ProcessKind.Renderer) pages += bytes;
            else if (info.Kind == CoreWebView2ProcessKind.Gpu) gpu += bytes;
            else other += bytes;
        }
        return new(pages, gpu, other);
    }

    /// <summary>
    /// Divides by 2^30 and rounds to one decimal with the invariant culture, so 1610612736 bytes
    /// gives "1.5GB" with a dot on any locale.
    /// </summary>
    public static string Gb(long bytes) => (bytes / (double)(1L << 30)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "GB";
}
