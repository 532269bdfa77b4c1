// Stand-in for the Microsoft.Web.WebView2 package, which needs the Windows-only WebView2Loader.dll
// and the Edge runtime. It renders nothing: it keeps the members the launcher calls, and plays the
// page's part through CoreWebView2.SendAsync, which runs a request through the registered filters
// and handlers as the browser would, and hands what none of them answers to the network.
using System.Net;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ProcessKind { Browser, Renderer, Utility, SpareRenderer, Gpu }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    [Flags] public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, SharedWorker = 2, ServiceWorker = 4, All = -1 }

    public sealed class CoreWebView2ProcessInfo
    {
        public int ProcessId { get; init; }
        public CoreWebView2ProcessKind Kind { get; init; }
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        public string UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, object? options = null)
        {
            var folder = Path.GetFullPath(userDataFolder ?? Path.Combine(AppContext.BaseDirectory, "WebView2"));
            Directory.CreateDirectory(folder);
            return Task.FromResult(new CoreWebView2Environment(folder));
        }

        // The stand-in starts no browser processes of its own.
        public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos() => [];

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode,
            string reasonPhrase, string headers) => new(content, statusCode, reasonPhrase, headers);
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Headers = new CoreWebView2HttpHeaders(headers);
        }

        public Stream? Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public CoreWebView2HttpHeaders Headers { get; }
    }

    public sealed class CoreWebView2HttpHeaders
    {
        internal readonly List<KeyValuePair<string, string>> items = [];

        internal CoreWebView2HttpHeaders(string text)
        {
            foreach (var line in text.Split('\n'))
                if (line.IndexOf(':') is > 0 and var colon)
                    items.Add(new(line[..colon].Trim(), line[(colon + 1)..].Trim()));
        }

        public bool Contains(string name) => items.Any(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));

        public string GetHeader(string name) =>
            items.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value
            ?? throw new ArgumentException(name);
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method, string headers)
        {
            Uri = uri;
            Method = method;
            Headers = new CoreWebView2HttpHeaders(headers);
        }

        public string Uri { get; }
        public string Method { get; }
        public CoreWebView2HttpHeaders Headers { get; }
    }

    public sealed class CoreWebView2Deferral
    {
        private readonly TaskCompletionSource<bool> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Task Completed => done.Task;
        public void Complete() => done.TrySetResult(true);
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral? Deferral;
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => Request = request;

        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
        public CoreWebView2Deferral GetDeferral() => Deferral ??= new CoreWebView2Deferral();
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Network = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None });
        private readonly List<Regex> filters = [];
        private readonly List<string> scripts = [];
        private readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        internal event Action<string>? Navigated;

        public bool IsMuted { get; set; }
        public string Source { get; private set; } = "about:blank";

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind) => folders[hostName] = folderPath;

        // A filter is a URI with * wildcards, as the browser's.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context,
            CoreWebView2WebResourceRequestSourceKinds sourceKinds) =>
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult("script-" + scripts.Count);
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            Navigated?.Invoke(uri);
        }

        /// <summary>The page's part: one request through the filters and their handler, then, when
        /// none answered it, through the network. Headers are "Name: value" lines.</summary>
        public async Task<CoreWebView2WebResourceResponse> SendAsync(string uri, string method = "GET", string headers = "")
        {
            if (filters.Any(f => f.IsMatch(uri)) && WebResourceRequested is { } handler)
            {
                var args = new CoreWebView2WebResourceRequestedEventArgs(new(uri, method, headers));
                handler(this, args);
                if (args.Deferral is { } deferral) await deferral.Completed.ConfigureAwait(false);
                if (args.Response is { } answered) return answered;
            }
            using var request = new HttpRequestMessage(new HttpMethod(method), uri);
            foreach (var header in new CoreWebView2HttpHeaders(headers).items)
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            using var response = await Network.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            return new(new MemoryStream(body, false), (int)response.StatusCode, response.ReasonPhrase ?? "",
                string.Join("\n", response.Content.Headers.Select(h => h.Key + ": " + string.Join(",", h.Value))));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    // A plain control that shows the address it was sent to.
    public sealed class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.Navigated += uri => BeginInvokeIfReady(() => Text = uri);
            }
            return Task.CompletedTask;
        }

        private void BeginInvokeIfReady(Action action)
        {
            if (IsHandleCreated && InvokeRequired) BeginInvoke(action); else action();
        }

        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(12, 14, 13));
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.FromArgb(200, 190, 160),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
