/*
 * Runs a borderless WinForms launcher window with two screens: a home page with news, a player
 * count, settings and a play button, and an embedded WebView2 game view that replaces the home
 * page. OnShown starts the news, presence and update checks and a background pack prefetch. The
 * prefetch runs off the UI thread and posts its text back through BeginInvoke. Two named
 * manual-reset events are set while a game is open and while it loads packs, and the prefetch
 * reads them to pause or throttle itself. One lifetime token cancels fetches, the update download
 * and the prefetch, and OnFormClosed waits briefly for the prefetch before disposing the store and
 * events.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SydeVan;

// 접속기 창 — 테두리 없이 위 띠를 끌어 옮기고 가장자리를 끌어 크기를 바꾼다.
internal sealed class LauncherWindow : Form, IChrome, IBackdrop
{
    /// <summary>
    /// Band is the height in pixels of the top strip that acts as the title bar and is painted
    /// darker. Edge is the width of the resize border measured inside the client area.
    /// </summary>
    private const int Band = 52, Edge = 6;
    /// <summary>
    /// These are the standard Win32 WM_NCHITTEST result codes. HtCaption lets Windows drag the
    /// window, and the edge and corner codes let it resize.
    /// </summary>
    private const int HtClient = 1, HtCaption = 2, HtLeft = 10, HtRight = 11, HtTop = 12, HtTopLeft = 13, HtTopRight = 14,
        HtBottom = 15, HtBottomLeft = 16, HtBottomRight = 17;

    /// <summary>
    /// When true, the window draws itself into a file and closes, and news images are never fetched
    /// from the network.
    /// </summary>
    private readonly bool captureHome;
    private readonly InkButton minimize = new(Look.Caption) { Glyph = "min" };
    private readonly InkButton maximize = new(Look.Caption) { Glyph = "max" };
    private readonly InkButton close = new(Look.Close) { Glyph = "close" };
    /// <summary>
    /// Set by CaptureOptions. Capture throws an IOException when it is still null or blank.
    /// </summary>
    private string? capturePath;
    /// <summary>
    /// Cancelled once, in OnFormClosed. Fetch, the update download, pack hooks and every prefetch
    /// run (through a linked source) observe this token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One client is shared by every window. Redirects are not followed, so a 3xx answer fails
    /// IsSuccessStatusCode in Fetch and becomes null.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };

    // 홈: 소식, 접속 인원, 커뮤니티, 설정, 게임 시작.
    private readonly Preferences preferences = Preferences.Load();
    private readonly Panel home = new() { BackColor = Color.Transparent };
    private readonly InkLabel newsTitle = new() { Text = "소식", ForeColor = Ink.PaperInk };
    /// <summary>
    /// Holds four controls per news item in the fixed order picture, tag, title, text. OnLayout
    /// walks the list in steps of four and depends on that order.
    /// </summary>
    private readonly List<Control> newsRows = [];
    private readonly InkLabel presence = new() { Text = "접속 인원 확인 중", ForeColor = Ink.Text, Indent = 22 };
    private readonly InkLabel presenceDetails = new() { ForeColor = Ink.Muted, Wrap = true };
    private readonly InkCheck muted = new() { Text = "소리 끄기", ForeColor = Ink.Text };
    private readonly InkCheck preventSleep = new() { Text = "게임 중 화면 꺼짐 막기", ForeColor = Ink.Text };
    private readonly InkCheck prefetchPacks = new() { Text = "게임 자료 미리 받기", ForeColor = Ink.Text };
    private readonly InkButton community = new(Look.Community) { Text = "커뮤니티" };
    private readonly InkButton play = new(Look.Primary) { Text = "게임 시작", Glow = 10 };
    private readonly InkLabel status = new() { ForeColor = Ink.Muted, Wrap = true };
    /// <summary>
    /// Fires once a minute, but the tick handler fetches only while the home panel is visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer presenceTimer = new() { Interval = 60_000 };
    /// <summary>
    /// Colour of the dot drawn beside the player count. It stays null until ShowPresence first
    /// runs.
    /// </summary>
    private Color? presenceDot;
    // 소식은 밝은 종이 위에 먹으로 쓴다.
    private Rectangle paper;

    // 게임 화면: 내장 브라우저, 홈으로 돌아가는 버튼, 메모리 표시.
    private PackStore? store;
    /// <summary>
    /// Non-null exactly while the game view is open. KeepAwake and OnFormClosed use it as that
    /// flag.
    /// </summary>
    private WebView2? view;
    private CoreWebView2Environment? environment;
    private readonly InkButton back = new(Look.Ghost) { Text = "홈으로", Visible = false };
    private readonly InkLabel memory = new() { ForeColor = Ink.Muted, Align = StringAlignment.Far, Visible = false };
    /// <summary>
    /// Started by OpenGame and stopped by CloseGame, so the memory figure updates every three
    /// seconds only while a game is shown.
    /// </summary>
    private readonly System.Windows.Forms.Timer memoryTimer = new() { Interval = 3000 };
    // PackSignals reads these: a game is loading packs, a game is open.
    private readonly EventWaitHandle loadingSignal = new(false, EventResetMode.ManualReset, PackSignals.Name("loading", Program.Slot));
    private readonly EventWaitHandle playingSignal = new(false, EventResetMode.ManualReset, PackSignals.Name("playing", Program.Slot));

    // 게임 자료 미리 받기: 창이 떠 있는 동안 뒤에서.
    private readonly InkLabel prefetchProgress = new() { ForeColor = Ink.Muted, Wrap = true };
    /// <summary>
    /// Source for the current prefetch run, linked to lifetime. It is null when the toggle is off.
    /// </summary>
    private CancellationTokenSource? prefetching;
    /// <summary>
    /// The newest prefetch task, which OnFormClosed waits on. It starts completed, so that wait
    /// returns at once if no run ever began.
    /// </summary>
    private Task prefetch = Task.CompletedTask;
    // A running game keeps the prefetch to this many bytes a second.
    private const long PlayingRate = 1L << 20;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
    /// <summary>
    /// These are ES_CONTINUOUS, ES_SYSTEM_REQUIRED and ES_DISPLAY_REQUIRED. Passing Continuous
    /// alone clears an earlier keep-awake request for the thread.
    /// </summary>
    private const uint Continuous = 0x8000_0000, SystemRequired = 0x1, DisplayRequired = 0x2;

    /// <summary>
    /// Builds the controls and handlers but starts no network work; that waits for OnShown. A null
    /// store is created lazily by Store on first use.
    /// </summary>
    public LauncherWindow(bool captureHome, PackStore? store = null)
    {
        this.captureHome = captureHome;
        this.store = store;
        Text = "calvotra";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1060, 660);
        MinimumSize = new Size(860, 560);
        BackColor = Ink.Panel;
        ForeColor = Ink.Text;
        Font = Ink.Font(10.5f);
        DoubleBuffered = true;
        minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        // Toggles between maximized and normal. HitTest drops the resize edges while maximized.
        maximize.Click += (_, _) => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        close.Click += (_, _) => Close();
        Controls.AddRange([minimize, maximize, close]);

        newsTitle.Font = Ink.Font(13f, FontStyle.Bold);
        presence.Font = Ink.Font(12f, FontStyle.Bold);
        presence.Dot = () => presenceDot;
        play.Font = Ink.Font(15f, FontStyle.Bold);
        community.Font = Ink.Font(11f, FontStyle.Bold);
        // The saved values are assigned before the CheckedChanged handlers are attached, so
        // loading them neither saves again nor starts a prefetch.
        muted.Checked = preferences.Muted;
        preventSleep.Checked = preferences.PreventSleep;
        prefetchPacks.Checked = preferences.PrefetchPacks;
        muted.CheckedChanged += (_, _) => SavePreferences(() =>
        {
            preferences.Muted = muted.Checked;
            // Also mutes a game that is already running. With no game open, OpenGame applies the
            // saved value when it creates the view.
            if (view?.CoreWebView2 is { } core) core.IsMuted = muted.Checked;
        });
        preventSleep.CheckedChanged += (_, _) => SavePreferences(() =>
        {
            preferences.PreventSleep = preventSleep.Checked;
            KeepAwake();
        });
        prefetchPacks.CheckedChanged += (_, _) => SavePreferences(() =>
        {
            preferences.PrefetchPacks = prefetchPacks.Checked;
            // StartPrefetch reads preferences.PrefetchPacks, so the field must be updated before
            // this call.
            StartPrefetch();
        });
        community.Click += (_, _) => Open(Policy.CommunityUrl);
        // The timer keeps ticking while the game view is shown, but the fetch is skipped until
        // home is visible again.
        presenceTimer.Tick += async (_, _) => { if (home.Visible) await RefreshPresence(); };
        play.Click += async (_, _) =>
        {
            // A failure partway through OpenGame is rolled back by CloseGame, which copes with
            // view and environment still being null. Other exception types are not caught here.
            try { await OpenGame(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                CloseGame();
                Say("게임 화면을 열지 못했습니다. 잠시 뒤 다시 시도해 주세요.");
            }
        };
        back.Click += (_, _) => CloseGame();
        memoryTimer.Tick += (_, _) => ShowMemory();
        memory.Font = Ink.Font(10f);
        Controls.AddRange([back, memory]);
        home.Controls.AddRange([newsTitle, presence, presenceDetails, muted, preventSleep, prefetchPacks, community, play, status, prefetchProgress]);
        Controls.Add(home);
        // NewsCache.LoadFeed may return null. NewsFeed.Fallback is then shown until RefreshNews
        // replaces it.
        ShowFeed(NewsCache.LoadFeed(DateTime.UtcNow) ?? NewsFeed.Fallback);
        if (Program.Updated) Say($"접속기를 {Policy.Version} 버전으로 바꿨습니다.");
    }

    // 서명이 맞는 새 접속기만 설치한다. 그 밖의 답이나 실패는 조용히 지금 접속기로 계속한다.
    private async Task CheckForUpdate()
    {
        LauncherRelease release;
        try
        {
            // The release description is capped at 64 KiB. A larger or non-success answer gives
            // null and ends the check quietly.
            var json = await Fetch(Policy.Address(Policy.ReleaseUrl), 64 * 1024);
            if (json is null) return;
            using var document = JsonDocument.Parse(json);
            release = LauncherRelease.Parse(document.RootElement);
            // Continues only when Policy.Newer accepts the version and Signed passes. Any parse or
            // signature exception is swallowed below, like an offline error.
            if (!Policy.Newer(release.Version) || !release.Signed()) return;
        }
        catch (Exception e) when (Offline(e) || e is JsonException or FormatException or InvalidOperationException
            or KeyNotFoundException or System.Security.Cryptography.CryptographicException) { return; }
        var exe = Application.ExecutablePath;
        // Installs only when LauncherUpdate.Writable accepts the executable's folder; otherwise
        // the current launcher keeps running without a message.
        if (LauncherUpdate.Writable(Path.GetDirectoryName(exe)!)) await Install(release, exe);
    }

    private async Task Install(LauncherRelease release, string exe)
    {
        // The dialog is shown modelessly over this window, so the UI thread keeps pumping while
        // the awaits below run.
        var dialog = new InkDialog("접속기 업데이트", new Size(460, 230), 1f);
        var about = new InkLabel { Text = $"새 접속기 {release.Version}을 받아 설치합니다.\n{release.Note}", ForeColor = Ink.Text, Wrap = true, Bounds = new(24, dialog.Header + 16, 412, 78) };
        var progress = new InkLabel { Text = "받는 중 0%", ForeColor = Ink.GoldLight, Wrap = true, Bounds = new(24, dialog.Header + 100, 412, 40) };
        // The top of 180 is the dialog height of 230 minus 50, which puts the button at the bottom
        // edge.
        var done = new InkButton(Look.Ghost) { Text = "닫기", Visible = false, Bounds = new(336, 230 - 50, 100, 34) };
        // A modeless dialog disposes itself when closed.
        done.Click += (_, _) => dialog.Close();
        dialog.Font = Ink.Font(10f);
        dialog.Controls.AddRange([about, progress, done]);
        dialog.Show(this);
        try
        {
            // The Progress<int> is created on the UI thread, so its percentage callbacks update
            // the label on that thread.
            var zip = await LauncherUpdate.Download(release, Path.Combine(LauncherUpdate.Staging, "download"),
                new Progress<int>(percent => progress.Text = $"받는 중 {percent}%"), lifetime.Token);
            progress.Text = "설치하는 중";
            // Extraction runs on the thread pool to keep the dialog responsive.
            var staged = await Task.Run(() => LauncherUpdate.Extract(zip, Path.Combine(LauncherUpdate.Staging, release.Version), release.Version));
            // The event exists before the restart, so the new launcher can signal this process
            // id's name as soon as it starts.
            using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, LauncherUpdate.ReadySignal(Environment.ProcessId));
            // The suffix is the current UTC tick count, which differs on each apply.
            LauncherUpdate.Apply(staged, exe, "." + DateTime.UtcNow.Ticks);
            // The wait runs on a pool thread. If the new launcher does not set the event within 30
            // seconds, the TimeoutException lands in the catch below and this launcher stays open.
            using (LauncherUpdate.Restart(exe))
                if (!await Task.Run(() => ready.WaitOne(TimeSpan.FromSeconds(30))))
                    throw new TimeoutException("새 접속기가 답하지 않았습니다.");
            // Reached only after the new launcher has answered.
            Close();
        }
        catch (Exception e) when (e is IOException or InvalidDataException or HttpRequestException or UnauthorizedAccessException
            or TimeoutException or OperationCanceledException or System.ComponentModel.Win32Exception or FormatException)
        {
            // The message includes the exception text. The close button appears only on failure;
            // on success the window itself closes.
            progress.Text = "업데이트하지 못했습니다. 지금 접속기로 계속합니다. (" + e.Message + ")";
            done.Visible = true;
        }
    }

    /// <summary>
    /// Created on first use. store stays null until then, so OnFormClosed disposes only a store
    /// that was actually made.
    /// </summary>
    private PackStore Store => store ??= PackStore.ForLauncher();

    // Turning the toggle off cancels the run; turning it on starts a new one.
    private void StartPrefetch()
    {
        // The earlier run is cancelled but not awaited, so it may still be unwinding when the new
        // one starts.
        prefetching?.Cancel();
        prefetching = preferences.PrefetchPacks ? CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token) : null;
        // prefetch always refers to the newest run, and each run captures its own token.
        if (prefetching is { } run) prefetch = Task.Run(() => Prefetch(run.Token));
        else ShowPrefetch("");
    }

    /// <summary>Refreshes the lists, then, holding the prefetch lock, stores the queue's packs one
    /// by one; a failed pack does not stop the queue. The number of packs stored.</summary>
    internal async Task<int> Prefetch(CancellationToken token)
    {
        // Runs on a pool thread, so this may be where the store is first created.
        var packs = Store;
        int stored = 0;
        try
        {
            await packs.RefreshListsAsync(token).ConfigureAwait(false);
            // Another launcher that holds the lock is already prefetching.
            using var gate = PackLock.TryTake(packs.PrefetchLockPath);
            // A null gate means the lock is held elsewhere, and the run ends having stored
            // nothing.
            if (gate is null) return 0;
            var queue = packs.PrefetchQueue();
            foreach (var (entry, _) in queue)
            {
                // The queue stops at the first pack that HasRoom rejects; later packs are not
                // tried.
                if (!packs.HasRoom(entry.Bytes)) break;
                var options = new PackDownload
                {
                    Pause = PackSignals.Loading,
                    RateCap = () => PackSignals.Playing() ? PlayingRate : null,
                    Progress = new Progress<long>(bytes =>
                        ShowPrefetch($"게임 자료 미리 받는 중 {stored + 1}/{queue.Count} · {bytes * 100 / entry.Bytes}%")),
                };
                // The same pack is retried only when an OperationCanceledException arrives while
                // this run's token is still live. Success, a false result or a PackStore failure
                // all move on to the next pack.
                while (true)
                {
                    // 게임이 자료를 불러오는 동안에는 기다렸다가 이어 받는다.
                    while (PackSignals.Loading()) await Task.Delay(250, token).ConfigureAwait(false);
                    try
                    {
                        // A pack is counted only when DownloadAsync returns true.
                        if (await packs.DownloadAsync(entry.Name, options, token).ConfigureAwait(false)) { packs.CountPrefetched(); stored++; }
                        break;
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
                    catch (Exception e) when (PackStore.IsFailure(e) && !token.IsCancellationRequested) { break; }
                }
            }
            // Prune and FlushStatus run when the queue finishes or stops for lack of room, but not
            // when the run is cancelled.
            packs.Prune();
            packs.FlushStatus(true);
            ShowPrefetch(queue.Count == 0 ? "게임 자료가 모두 준비되어 있습니다." : $"게임 자료 {stored}/{queue.Count}개를 미리 받아 두었습니다.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        // A cancelled run still returns the number of packs stored before the cancel.
        return stored;
    }

    private void ShowPrefetch(string text)
    {
        try
        {
            // Before the handle exists, InvokeRequired cannot marshal, so the text is set directly
            // unless the window is already disposed.
            if (IsHandleCreated && InvokeRequired) BeginInvoke(new Action(() => prefetchProgress.Text = text));
            else if (!IsDisposed) prefetchProgress.Text = text;
        }
        // The window closed while the prefetch was still reporting.
        catch (Exception e) when (e is InvalidOperationException or ObjectDisposedException) { }
    }

    // 게임 화면을 연다: 브라우저 환경, 팩 연결, 그 다음에 /play.
    internal async Task<CoreWebView2> OpenGame()
    {
        // Hiding home first makes presence ticks skip and stops PaintBackdrop from drawing the
        // paper sheet.
        home.Visible = false;
        // Browser data lives in Program.BrowserFolder under the preferences directory.
        environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Preferences.DirectoryPath, Program.BrowserFolder));
        view = new WebView2 { ForeColor = Ink.Muted };
        Controls.Add(view);
        // Layout runs once the view is added, so it already has bounds while the browser
        // initialises.
        PerformLayout();
        await view.EnsureCoreWebView2Async(environment);
        var core = view.CoreWebView2!;
        // Every navigation, including the first /play, is cancelled unless Policy.Allowed accepts
        // the address.
        core.NavigationStarting += (_, e) => e.Cancel = !Policy.Allowed(e.Uri);
        core.IsMuted = preferences.Muted;
        // The hooks are attached before Navigate, so the first page load already goes through
        // them.
        var hooks = await PackHooks.Attach(core, environment, Store, Policy.Game, lifetime.Token);
        // The loading signal stays on while hooks.Active is above zero, which pauses the prefetch.
        hooks.Changed += () => Signal(loadingSignal, hooks.Active > 0);
        // Set before navigation, so a running prefetch drops to PlayingRate from the start of the
        // game.
        Signal(playingSignal, true);
        KeepAwake();
        back.Visible = memory.Visible = true;
        ShowMemory();
        memoryTimer.Start();
        core.Navigate(Policy.Game + "/play");
        return core;
    }

    /// <summary>
    /// Also serves as the rollback for a failed OpenGame, so each step tolerates state that was
    /// never set.
    /// </summary>
    private void CloseGame()
    {
        memoryTimer.Stop();
        back.Visible = memory.Visible = false;
        view?.Dispose();
        view = null;
        // Once environment is null, ShowMemory returns early and a late timer tick does nothing.
        environment = null;
        Signal(playingSignal, false);
        Signal(loadingSignal, false);
        // Runs after view is cleared, so only Continuous is passed and any keep-awake request is
        // released.
        KeepAwake();
        home.Visible = true;
        // Repaints the window so the paper sheet behind the news appears again.
        Invalidate();
    }

    private static void Signal(EventWaitHandle signal, bool on)
    {
        if (on) signal.Set(); else signal.Reset();
        // Every change is followed by PackSignals.Invalidate, so PackSignals learns that one of
        // these events changed.
        PackSignals.Invalidate();
    }

    // 게임 화면이 열려 있고 설정이 켜져 있는 동안만 시스템과 화면을 깨워 둔다.
    private void KeepAwake() =>
        SetThreadExecutionState(view is not null && preferences.PreventSleep ? Continuous | SystemRequired | DisplayRequired : Continuous);

    private void ShowMemory()
    {
        // Null whenever no game view is open.
        if (environment is null) return;
        var total = LauncherMemory.Sample(environment).Total;
        memory.Text = "메모리 " + LauncherMemory.Gb(total);
        // Thresholds come from LauncherMemory: at Danger or above the text is Seal, at Warn or
        // above GoldBright, otherwise Muted.
        memory.ForeColor = total >= LauncherMemory.Danger ? Ink.Seal : total >= LauncherMemory.Warn ? Ink.GoldBright : Ink.Muted;
    }

    // GET address, at most max bytes; null when the answer is not a success or is larger.
    private async Task<byte[]?> Fetch(string address, long max)
    {
        // ResponseHeadersRead lets the status and declared length be checked before any of the
        // body is read.
        using var response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, lifetime.Token);
        // A missing Content-Length compares as false, so such answers are limited only by the read
        // loop below.
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > max) return null;
        using var body = await response.Content.ReadAsStreamAsync();
        using var copy = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, lifetime.Token)) > 0)
        {
            copy.Write(buffer, 0, read);
            // With max 65,536, reading stops and returns null as soon as the copied total passes
            // 65,536, even with more body left.
            if (copy.Length > max) return null;
        }
        return copy.ToArray();
    }

    /// <summary>
    /// These errors count as network trouble or shutdown, and callers treat them as no answer.
    /// </summary>
    private static bool Offline(Exception e) => e is HttpRequestException or IOException or OperationCanceledException
        or UnauthorizedAccessException or ObjectDisposedException;

    private async Task RefreshNews()
    {
        try
        {
            var json = await Fetch(Policy.Address(NewsFeed.Address), NewsFeed.MaxJsonBytes);
            if (json is null) return;
            var feed = NewsFeed.Parse(json, DateTime.UtcNow);
            // The cache is written only after Parse succeeds, so a malformed feed never replaces a
            // good cached one.
            NewsCache.SaveFeed(json);
            ShowFeed(feed);
            NewsCache.Prune(feed);
        }
        // 못 받았거나 형식이 틀린 소식은 보이던 것을 그대로 둔다.
        catch (Exception e) when (Offline(e) || e is JsonException or FormatException or InvalidOperationException) { }
    }

    public void ShowFeed(NewsFeed feed)
    {
        // The old rows are removed and disposed before new ones are built, so repeated refreshes
        // do not pile up controls.
        foreach (var row in newsRows) { home.Controls.Remove(row); row.Dispose(); }
        newsRows.Clear();
        foreach (var item in feed.Items)
        {
            // Empty parts are dropped: a tag with no date shows just the tag, without the
            // separator.
            var tag = new InkLabel { Text = string.Join("  ·  ", new[] { item.Tag, item.Date }.Where(t => !string.IsNullOrEmpty(t))), ForeColor = Ink.Seal, Font = Ink.Font(9f) };
            // Items with a URL become link buttons that open it; the rest are plain labels.
            Control title = item.Url is not null
                ? new InkButton(Look.Link) { Text = item.Title }
                : new InkLabel { Text = item.Title, ForeColor = Ink.PaperInk };
            title.Font = Ink.Font(11.5f, FontStyle.Bold);
            if (item.Url is { } link) title.Click += (_, _) => Open(link);
            var text = new InkLabel { Text = item.Text, ForeColor = Ink.Ink2, Font = Ink.Font(9.5f) };
            // The picture stays hidden until ShowImage decodes an image. OnLayout shifts the text
            // only when the picture has one.
            var picture = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Visible = false };
            newsRows.AddRange([picture, tag, title, text]);
            // Not awaited, so the rows appear at once and pictures fill in later.
            if (item.Image is { } image) _ = ShowImage(image, picture);
        }
        home.Controls.AddRange(newsRows.ToArray());
        PerformLayout();
    }

    // 그림은 보관본을 먼저 쓰고, 없으면 받아 보관한다. Decode가 받아들인 것만 그린다.
    private async Task ShowImage(string address, PictureBox picture)
    {
        var data = NewsCache.LoadImage(address);
        // The network is used only on a cache miss, outside capture mode, and for addresses
        // NewsFeed.ImageAllowed accepts.
        if (data is null && !captureHome && NewsFeed.ImageAllowed(address))
        {
            try { data = await Fetch(address, NewsFeed.MaxImageBytes); }
            catch (Exception e) when (Offline(e)) { return; }
            // The raw bytes are cached before Decode checks them.
            if (data is not null) NewsCache.SaveImage(address, data);
        }
        // The picture may already be disposed if ShowFeed replaced the rows while the image was
        // loading.
        if (data is null || picture.IsDisposed || NewsFeed.Decode(data) is not { } bitmap) return;
        picture.Image = bitmap;
        picture.Visible = true;
        PerformLayout();
    }

    private async Task RefreshPresence()
    {
        byte[]? json;
        // Capped at 64 KiB. Offline errors and oversized answers both end as null.
        try { json = await Fetch(Policy.Address(Policy.PresenceUrl), 64 * 1024); }
        catch (Exception e) when (Offline(e)) { json = null; }
        ShowPresence(json);
    }

    // 보고를 못 받았거나 받아들일 수 없으면 0명이 아니라 "확인 불가"다.
    public void ShowPresence(byte[]? json)
    {
        Population? report = null;
        // Any parse failure leaves report null, which shows "unavailable" rather than zero.
        try { if (json is not null) report = Population.Parse(JsonDocument.Parse(json).RootElement); }
        catch (Exception e) when (e is JsonException or IOException or InvalidOperationException or FormatException or KeyNotFoundException) { }
        presence.Text = report is null ? "접속 인원 확인 불가" : $"접속 중 {report.Players}명";
        presenceDetails.Text = report?.Details ?? "잠시 뒤 다시 확인합니다.";
        // Muted means unknown, Jade a complete report, and Gold one that Population marks
        // incomplete.
        presenceDot = report is null ? Ink.Muted : report.Complete ? Ink.Jade : Ink.Gold;
        presence.Invalidate();
    }

    private void SavePreferences(Action change)
    {
        // The change is applied even when saving fails. The next toggle saves the whole
        // preferences object again.
        change();
        if (!preferences.Save()) Say("설정을 저장하지 못했습니다. 다시 바꾸면 한 번 더 저장합니다.");
    }

    private void Say(string text) => status.Text = text;

    private void Open(string address)
    {
        // Shell execute opens the address with its default handler. Start may return null, hence
        // the conditional Dispose.
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Say("브라우저를 열지 못했습니다: " + address);
        }
    }

    /// <summary>--capture-home FILE.png: the path the home is drawn into once shown.</summary>
    public void CaptureOptions(string[] args)
    {
        var index = Array.IndexOf(args, "--capture-home");
        // With ["--capture-home", "a.png"] the path is "a.png"; with the flag as the last argument
        // it is null.
        capturePath = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The three caption buttons are laid out right to left from the top-right corner, each
        // 46×34.
        int width = 46, height = 34;
        close.SetBounds(ClientSize.Width - width, 0, width, height);
        maximize.SetBounds(close.Left - width, 0, width, height);
        minimize.SetBounds(maximize.Left - width, 0, width, height);
        home.SetBounds(0, Band, ClientSize.Width, ClientSize.Height - Band);
        view?.SetBounds(1, Band, ClientSize.Width - 2, ClientSize.Height - Band - 1);
        back.SetBounds(minimize.Left - 124, 9, 108, 34);
        memory.SetBounds(back.Left - 172, 9, 160, 34);
        // At width 1060, home.Width is 1060, right is 1032 and side is 692, so paper spans x 20 to
        // 656 and newsWidth is 636.
        int right = home.Width - 28, column = 340, side = right - column;
        paper = new Rectangle(20, Band + 16, side - 56, home.Height - 36);
        newsTitle.SetBounds(40, 26, 300, 30);
        int y = 64, newsWidth = paper.Right - 20;
        using var measure = CreateGraphics();
        // The i + 3 guard skips any incomplete group at the end.
        for (int i = 0; i + 3 < newsRows.Count; i += 4)
        {
            var picture = newsRows[i];
            int x = 40;
            // A shown picture takes 112 px plus a 12 px gap, so the text of that item starts at x
            // 164 instead of 40.
            if (picture is PictureBox { Image: not null }) { picture.SetBounds(x, y + 4, 112, 56); x += 124; }
            newsRows[i + 1].SetBounds(x, y, newsWidth - x, 18);
            // 링크 글자는 가운데에 그려지므로 글자 폭만큼만 잡는다.
            var title = newsRows[i + 2];
            // A link is sized to its measured text plus 12 and moved 6 px left, so the clickable
            // area hugs the centred text.
            var span = title is InkButton ? (int)Ink.Measure(measure, title.Text, title.Font) + 12 : newsWidth - x;
            title.SetBounds(title is InkButton ? x - 6 : x, y + 18, Math.Min(span, newsWidth - x), 24);
            newsRows[i + 3].SetBounds(x, y + 42, newsWidth - x, 20);
            // Each news item takes a fixed 68 px band.
            y += 68;
        }
        presence.SetBounds(side, 20, column, 28);
        presenceDetails.SetBounds(side, 50, column, 44);
        muted.SetBounds(side, 110, column, 28);
        preventSleep.SetBounds(side, 140, column, 28);
        prefetchPacks.SetBounds(side, 170, column, 28);
        community.SetBounds(side, 216, column, 44);
        status.SetBounds(side, 272, column, 60);
        // The prefetch text and play button are anchored to the bottom of home, so they follow the
        // window height.
        prefetchProgress.SetBounds(side, home.Height - 160, column, 36);
        play.SetBounds(side - 10, home.Height - 118, column + 20, 92);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Size changes, including maximize and restore, repaint the maximize button and the whole
        // backdrop.
        maximize.Invalidate();
        Invalidate();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Capture mode returns before any fetch, update check, prefetch or timer starts.
        if (captureHome) { Capture(); return; }
        _ = RefreshNews();
        _ = RefreshPresence();
        _ = CheckForUpdate();
        // When the toggle is off, this only clears the progress text.
        StartPrefetch();
        presenceTimer.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        presenceTimer.Stop();
        // CloseGame resets both signals and the power request before the process state is torn
        // down.
        if (view is not null) CloseGame();
        // Cancelling first lets the prefetch stop, so the wait below usually ends well before its
        // ten seconds.
        lifetime.Cancel();
        // The prefetch runs off this thread, so waiting for it here cannot block it.
        try { prefetch.Wait(TimeSpan.FromSeconds(10)); }
        catch (AggregateException) { }
        // Disposed only after the wait, so a prefetch that ended in time is no longer using the
        // store.
        store?.Dispose();
        loadingSignal.Dispose();
        playingSignal.Dispose();
        base.OnFormClosed(e);
    }

    // 창을 제 크기 그대로 그림 파일에 그리고 닫는다. 못 쓰면 알리고 0이 아닌 값으로 끝낸다.
    private void Capture()
    {
        try
        {
            // A missing path goes through the same catch as a write failure.
            if (string.IsNullOrWhiteSpace(capturePath)) throw new IOException("--capture-home 뒤에 저장할 파일 경로가 필요합니다.");
            using var picture = new Bitmap(ClientSize.Width, ClientSize.Height);
            using (var g = Graphics.FromImage(picture)) Draw(this, g, Point.Empty);
            using var file = File.Create(capturePath);
            picture.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or System.Runtime.InteropServices.ExternalException or NotSupportedException)
        {
            Console.Error.WriteLine("화면을 저장하지 못했습니다: " + e.Message);
            // The window still closes; only the exit code records the failure.
            Environment.ExitCode = 1;
        }
        Close();
    }

    // Mono's DrawToBitmap leaves out the children, so each control is drawn on its own, back to front.
    private static void Draw(Control control, Graphics g, Point at)
    {
        // Zero-size controls are skipped, because Bitmap rejects a zero width or height.
        if (control.Width <= 0 || control.Height <= 0) return;
        using (var own = new Bitmap(control.Width, control.Height))
        {
            control.DrawToBitmap(own, new Rectangle(Point.Empty, control.Size));
            g.DrawImage(own, at);
        }
        // WinForms keeps the topmost control at index 0, so reversing the list paints from back to
        // front.
        foreach (var child in control.Controls.Cast<Control>().Where(c => c.Visible).Reverse())
            Draw(child, g, new Point(at.X + child.Left, at.Y + child.Top));
    }

    public int HitTest(Point screen)
    {
        var at = PointToClient(screen);
        // Edges resize only when not maximized; a maximized window has only the caption band and
        // the client area.
        if (WindowState != FormWindowState.Maximized)
        {
            bool left = at.X < Edge, right = at.X >= ClientSize.Width - Edge;
            bool top = at.Y < Edge, bottom = at.Y >= ClientSize.Height - Edge;
            // Corners are checked before the plain edges, so the top-left 6×6 square resizes
            // diagonally.
            if (top) return left ? HtTopLeft : right ? HtTopRight : HtTop;
            if (bottom) return left ? HtBottomLeft : right ? HtBottomRight : HtBottom;
            if (left) return HtLeft;
            if (right) return HtRight;
        }
        // The caption buttons are child controls that get their own hit tests, so their clicks are
        // not taken by HtCaption.
        return at.Y < Band ? HtCaption : HtClient;
    }

    protected override void WndProc(ref Message m)
    {
        // WM_NCHITTEST: the band drags the window and the edges resize it.
        if (m.Msg == 0x84) { m.Result = (IntPtr)HitTest(Backdrop.ScreenPoint(m.LParam)); return; }
        base.WndProc(ref m);
    }

    /// <summary>
    /// The backdrop is painted by PaintBackdrop, which IBackdrop also exposes to other callers.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) => PaintBackdrop(e.Graphics);

    public void PaintBackdrop(Graphics g)
    {
        var box = ClientRectangle;
        if (box.Width <= 0 || box.Height <= 0) return;
        // The gradient rectangle extends a pixel above and below the client area, so the brush
        // does not wrap a stray line at the edges.
        using (var bg = new LinearGradientBrush(new Rectangle(0, -1, box.Width, box.Height + 2), Ink.Raised, Ink.Panel, 90f))
            g.FillRectangle(bg, box);
        using (var band = new SolidBrush(Ink.A(Ink.Deep, 170)))
            g.FillRectangle(band, 0, 0, box.Width, Band);
        // The paper sheet is drawn only while home is shown and after OnLayout has given it a
        // width.
        if (home.Visible && paper.Width > 0)
        {
            using var sheet = new LinearGradientBrush(new Rectangle(paper.X, paper.Y - 1, paper.Width, paper.Height + 2),
                Color.FromArgb(236, 227, 206), Color.FromArgb(222, 210, 184), 90f);
            g.FillRectangle(sheet, paper);
            using var rim = new Pen(Ink.A(Ink.Gold, 140));
            g.DrawRectangle(rim, paper.X, paper.Y, paper.Width - 1, paper.Height - 1);
        }
        // Save and Restore confine Ink.Smooth to the band decorations, leaving the outer border
        // drawn with the earlier settings.
        var mark = g.Save();
        Ink.Smooth(g);
        Ink.Hairline(g, 1, box.Width - 1, Band - 1, Ink.A(Ink.Gold, 90));
        Ink.Diamond(g, new PointF(26, Band / 2f), 5.5f, Ink.Gold, false);
        Ink.Diamond(g, new PointF(26, Band / 2f), 2.2f, Ink.GoldBright, true);
        Ink.Draw(g, "calvotra 접속기", Ink.Font(13f, FontStyle.Bold), Ink.GoldLight,
            new RectangleF(44, 0, 400, Band), StringAlignment.Near, StringAlignment.Center);
        g.Restore(mark);
        using var pen = new Pen(Ink.A(Ink.Gold, 120));
        g.DrawRectangle(pen, 0, 0, box.Width - 1, box.Height - 1);
    }
}
