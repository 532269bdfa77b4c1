// Stand-ins for what net48 lacks and no served package fills: Environment.TickCount64,
// SocketsHttpHandler and the SDK-generated ApplicationConfiguration, under the names the callers use.
namespace System
{
    internal static class TickCount64Stub
    {
        extension(Environment)
        {
            // Milliseconds since the machine started, without the 24.9-day wrap of TickCount.
            public static long TickCount64 =>
                (long)(Diagnostics.Stopwatch.GetTimestamp() / (double)Diagnostics.Stopwatch.Frequency * 1000);
        }
    }
}

namespace System.Net.Http
{
    // net48 has no SocketsHttpHandler: the members PackStore sets, on HttpClientHandler.
    internal sealed class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan ConnectTimeout { get; set; }
        public TimeSpan PooledConnectionLifetime { get; set; }
    }
}

namespace SydeVan
{
    // What the SDK generates on .NET 6 and later.
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
