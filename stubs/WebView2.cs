// Stand-in for the Microsoft.Web.WebView2 package, which needs the Windows-only WebView2Loader.dll
// and the Edge runtime. It renders nothing: it keeps the members the launcher calls, and runs the
// page it is sent to with the Jint package (scripts only, no layout). The page's requests go through
// CoreWebView2.SendAsync, which runs a request through the registered filters and handlers as the
// browser would, and hands what none of them answers to the network.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Jint.Native.Object;
using Jint.Native.Promise;
using Jint.Runtime;
using Jint.Runtime.Descriptors;
using Jint.Runtime.Interop;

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
        // WebView2 raises its events on the thread of the control that made it.
        private readonly SynchronizationContext? control = SynchronizationContext.Current;
        private readonly Thread controlThread = Thread.CurrentThread;
        private CoreWebView2Page? page;

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        internal event Action<string>? Navigated;
        // The text the page has set on its elements, a line each.
        internal event Action<string>? Written;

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
            Stop();
            page = new CoreWebView2Page(this, new Uri(uri), [.. scripts]);
        }

        internal void Stop() => page?.Stop();

        internal void Write(string text) => Written?.Invoke(text);

        /// <summary>The page's part: one request through the filters and their handler, then, when
        /// none answered it, through the network. Headers are "Name: value" lines.</summary>
        public async Task<CoreWebView2WebResourceResponse> SendAsync(string uri, string method = "GET", string headers = "")
        {
            if (filters.Any(f => f.IsMatch(uri)) && WebResourceRequested is { } handler)
            {
                var args = new CoreWebView2WebResourceRequestedEventArgs(new(uri, method, headers));
                await OnControlThread(() => handler(this, args)).ConfigureAwait(false);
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

        private Task OnControlThread(Action action)
        {
            if (control is null || Thread.CurrentThread == controlThread) { action(); return Task.CompletedTask; }
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            control.Post(_ =>
            {
                try { action(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            }, null);
            return done.Task;
        }
    }

    // One page: its own background thread with one Jint engine and a queue of work, which is its
    // event loop. It runs the document-created scripts, then the document's inline scripts, then each
    // finished request's continuation, with the engine's promise jobs after every step. It ends when
    // nothing is pending, when stopped, or at its first uncaught error, which goes to standard error.
    internal sealed class CoreWebView2Page
    {
        private static readonly Regex InlineScript = new(@"<script(?![^>]*\ssrc\s*=)[^>]*>(.*?)</script\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private readonly CoreWebView2 core;
        private readonly Uri address;
        private readonly string[] scripts;
        private readonly BlockingCollection<Action> work = new();
        private readonly CancellationTokenSource stop = new();
        private readonly Dictionary<JsValue, JsValue> unhandled = [];
        private readonly Dictionary<string, string> texts = [];
        private Engine engine = null!;
        // Requests sent and not yet answered.
        private int waiting;

        internal CoreWebView2Page(CoreWebView2 core, Uri address, string[] scripts)
        {
            this.core = core;
            this.address = address;
            this.scripts = scripts;
            new Thread(Loop) { IsBackground = true, Name = "page " + address }.Start();
        }

        internal void Stop() => stop.Cancel();

        private void Loop()
        {
            try
            {
                using (engine = new Engine(options => options.CancellationToken(stop.Token)))
                {
                    Globals();
                    Send(address, "GET", "", (_, body) =>
                    {
                        var inline = InlineScript.Matches(Encoding.UTF8.GetString(body)).Cast<Match>().Select(m => m.Groups[1].Value);
                        foreach (var script in scripts.Concat(inline)) engine.Execute(script);
                    }, error => Console.Error.WriteLine($"{address}: {error.Message}"));
                    while (waiting > 0 || work.Count > 0)
                    {
                        work.Take(stop.Token)();
                        engine.Advanced.ProcessTasks();
                        if (unhandled.Count > 0) throw new JavaScriptException(unhandled.Values.First());
                    }
                }
            }
            catch (Exception e) when (e is OperationCanceledException or ExecutionCanceledException) { }
            catch (JintException e) { Console.Error.WriteLine($"{address}: Uncaught {(e is JavaScriptException thrown ? thrown.Error : e.Message)}"); }
        }

        private void Globals()
        {
            engine.Advanced.PromiseRejectionTracker += (_, e) =>
            {
                if (e.Operation == PromiseRejectionOperation.Reject) unhandled[e.Promise] = e.Value ?? JsValue.Undefined;
                else unhandled.Remove(e.Promise);
            };
            engine.SetValue("window", engine.Global);
            var location = new JsObject(engine);
            location.Set("href", address.AbsoluteUri);
            location.Set("origin", address.GetLeftPart(UriPartial.Authority));
            location.Set("pathname", address.AbsolutePath);
            engine.SetValue("location", location);
            engine.SetValue("fetch", new ClrFunction(engine, "fetch", Fetch, 1));
            var document = new JsObject(engine);
            document.Set("getElementById", new ClrFunction(engine, "getElementById",
                (_, arguments) => Element(TypeConverter.ToString(arguments.At(0))), 1));
            engine.SetValue("document", document);
        }

        private JsValue Fetch(JsValue _, JsValue[] arguments)
        {
            var (promise, resolve, reject) = engine.Advanced.RegisterPromise();
            var init = arguments.At(1) as ObjectInstance;
            var method = init?.Get("method") is JsString given ? given.ToString() : "GET";
            var headers = init?.Get("headers") is ObjectInstance named
                ? string.Join("\n", named.GetOwnPropertyKeys().Select(key => $"{key}: {TypeConverter.ToString(named.Get(key))}"))
                : "";
            if (!Uri.TryCreate(address, TypeConverter.ToString(arguments.At(0)), out var target))
                Post(() => reject(engine.Intrinsics.TypeError.Construct("Failed to fetch: not an address")));
            else Send(target, method, headers, (status, body) => resolve(Response(status, body)),
                error => reject(engine.Intrinsics.TypeError.Construct("Failed to fetch: " + error.Message)));
            return promise;
        }

        private JsObject Response(int status, byte[] body)
        {
            var response = new JsObject(engine);
            response.Set("ok", status is >= 200 and < 300);
            response.Set("status", status);
            response.Set("text", Read("text", () => Encoding.UTF8.GetString(body)));
            response.Set("json", Read("json", () => new JsonParser(engine).Parse(Encoding.UTF8.GetString(body))));
            response.Set("arrayBuffer", Read("arrayBuffer", () => engine.Intrinsics.ArrayBuffer.Construct(body)));
            return response;
        }

        // A body method: its promise settles in a later step of the loop, with the body as read or
        // with the error reading it threw.
        private ClrFunction Read(string name, Func<JsValue> read) => new(engine, name, (_, _) =>
        {
            var (promise, resolve, reject) = engine.Advanced.RegisterPromise();
            Post(() =>
            {
                JsValue value;
                try { value = read(); }
                catch (JavaScriptException e) { reject(e.Error); return; }
                resolve(value);
            });
            return promise;
        });

        // An element whose textContent can be set; the control shows what is set.
        private JsObject Element(string id)
        {
            var element = new JsObject(engine);
            element.DefineOwnProperty("textContent", new GetSetPropertyDescriptor(null,
                new ClrFunction(engine, "set textContent", (_, arguments) =>
                {
                    texts[id] = TypeConverter.ToString(arguments.At(0));
                    core.Write(string.Join("\n", texts.Values));
                    return JsValue.Undefined;
                }), enumerable: true, configurable: true));
            return element;
        }

        // Sends a request through the view; its answer, or its failure, comes back as a step of the loop.
        private void Send(Uri target, string method, string headers, Action<int, byte[]> answered, Action<Exception> failed)
        {
            waiting++;
            Load(target.AbsoluteUri, method, headers).ContinueWith(task => Post(() =>
            {
                waiting--;
                if (task.Exception is { } error) failed(error.GetBaseException()); else answered(task.Result.Status, task.Result.Body);
            }), TaskScheduler.Default);
        }

        private async Task<(int Status, byte[] Body)> Load(string uri, string method, string headers)
        {
            var response = await core.SendAsync(uri, method, headers).ConfigureAwait(false);
            using var content = response.Content ?? Stream.Null;
            using var copy = new MemoryStream();
            await content.CopyToAsync(copy, 81920, stop.Token).ConfigureAwait(false);
            return (response.StatusCode, copy.ToArray());
        }

        private void Post(Action step) => work.Add(step);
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
                CoreWebView2.Written += text => BeginInvokeIfReady(() => Text = CoreWebView2.Source + "\n" + text);
            }
            return Task.CompletedTask;
        }

        private void BeginInvokeIfReady(Action action)
        {
            try { if (IsHandleCreated && InvokeRequired) BeginInvoke(action); else action(); }
            // The page wrote after the control was closed.
            catch (InvalidOperationException) { }
        }

        // Disposing the control (홈으로, closing the window) stops its page.
        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Stop();
            base.Dispose(disposing);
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
