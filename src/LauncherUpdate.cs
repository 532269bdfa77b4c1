/*
 * Downloads, checks, unpacks and installs a new launcher build, then hands control from the old
 * process to the new one. Download streams the release archive to disk while checking its size and
 * SHA-256. Extract unpacks only the known files and checks the executable's file version. Apply
 * swaps the loader and the executable in place and can roll back. Restart and AfterUpdate pass the
 * old process id through the command line and a named event. On the next launch, Cleanup removes
 * leftover copies and the staging folder under a shared gate. Program takes one of two instance
 * slots, and Policy decides which addresses the launcher may use.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace SydeVan;

internal static class LauncherUpdate
{
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAESLN2WVtQOn+Ghef7M17HssjSSklGsY8WfIc2cmfbNb4O8Q/rRkt3hsdM3O6f/BA3kK9lcU/OGl8eI/SKMj8Tjg==";
    public const string Platform = "win-x64";
    public const string PackagedExe = "belvirel.exe";
    public const string LoaderName = "WebView2Loader.dll";
    public const string ReadmeName = "읽어주세요.txt";

    /// <summary>
    /// Lives under the preferences directory, so ClearStaging removes the whole folder at once.
    /// </summary>
    public static string Staging => Path.Combine(Preferences.DirectoryPath, "update");
    /// <summary>
    /// Builds a newline-separated record of version, platform, byte count and hash as UTF-8 bytes;
    /// Platform is fixed to this build's target.
    /// </summary>
    public static byte[] Message(string version, long bytes, string sha256) =>
        System.Text.Encoding.UTF8.GetBytes($"sydevan-update\n{version}\n{Platform}\n{bytes}\n{sha256}\n");

    // The archive is hashed while it streams and refused unless its size and SHA-256 match the release.
    public static async Task<string> Download(LauncherRelease release, string folder,
        IProgress<int>? percent, CancellationToken token, HttpMessageHandler? handler = null)
    {
        Directory.CreateDirectory(folder);
        var zip = Path.Combine(folder, $"launcher-{release.Version}.zip");
        try
        {
            // A handler passed in by the caller is left undisposed. The default handler refuses
            // redirects, and the client's own timeout is turned off so the linked token alone
            // limits the transfer.
            using var http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }, disposeHandler: handler is null)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
            using var link = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Renewed after every chunk below, so this acts as a 60-second idle limit rather than
            // a limit on the whole download.
            link.CancelAfter(TimeSpan.FromSeconds(60));
            using var response = await http.GetAsync(release.Download, HttpCompletionOption.ResponseHeadersRead, link.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A declared length that differs from the release fails before any bytes are written;
            // a missing Content-Length is left to the streaming checks.
            if (response.Content.Headers.ContentLength is { } length && length != release.Bytes)
                throw new InvalidDataException("size");
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            var buffer = new byte[65536];
            int last = -1;
            using (var input = await response.Content.ReadAsStreamAsync(link.Token).ConfigureAwait(false))
            using (var output = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                int read;
                while ((read = await input.ReadAsync(buffer, link.Token).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // Stops an oversized body as soon as it passes the expected size. If Bytes is
                    // 0, the first chunk throws here before the division below can run.
                    if (total > release.Bytes) throw new InvalidDataException("size");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), link.Token).ConfigureAwait(false);
                    link.CancelAfter(TimeSpan.FromSeconds(60));
                    // For example, 32,768 of 65,536 bytes gives 50. Progress is reported only when
                    // the whole percent changes.
                    var step = (int)(total * 100 / release.Bytes);
                    if (step != last) { last = step; percent?.Report(step); }
                }
            }
            // Also catches a body that ended short of the expected size. A malformed hex hash
            // throws from FromHexString and still reaches the cleanup below.
            if (total != release.Bytes || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(release.Sha256)))
                throw new InvalidDataException("hash");
        }
        catch
        {
            // Any failure, including cancellation, removes the partial zip before rethrowing.
            TryDelete(zip);
            throw;
        }
        return zip;
    }

    // Only the known files are accepted, each within its own size limit.
    public static StagedLauncher Extract(string zipPath, string folder, string version)
    {
        var known = new Dictionary<string, long>
        {
            [PackagedExe] = 400_000_000,
            [LoaderName] = 20_000_000,
            [ReadmeName] = 65_536
        };
        // Starts from an empty folder so that files from an earlier staging attempt cannot be
        // picked up.
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        Directory.CreateDirectory(folder);
        var seen = new HashSet<string>();
        using (var archive = ZipFile.OpenRead(zipPath))
            foreach (var entry in archive.Entries)
            {
                // Exact name matching rejects directory entries and any path with folders in it,
                // so every output lands directly in the target folder. A repeated name is also
                // rejected.
                if (!known.TryGetValue(entry.FullName, out var limit) || !seen.Add(entry.FullName) || entry.Length > limit)
                    throw new InvalidDataException($"entry {entry.FullName}");
                using var input = entry.Open();
                using var output = File.Create(Path.Combine(folder, entry.FullName));
                var buffer = new byte[65536];
                long written = 0;
                int read;
                while ((read = input.Read(buffer)) > 0)
                {
                    written += read;
                    // The declared entry length is checked above, and the bytes actually read are
                    // counted again here.
                    if (written > limit) throw new InvalidDataException("entry size");
                    output.Write(buffer, 0, read);
                }
            }
        // The readme is optional, but the executable and the loader must both be present.
        if (!seen.Contains(PackagedExe) || !seen.Contains(LoaderName))
            throw new InvalidDataException("missing files");
        var result = new StagedLauncher(
            Path.Combine(folder, PackagedExe),
            Path.Combine(folder, LoaderName),
            seen.Contains(ReadmeName) ? Path.Combine(folder, ReadmeName) : null);
        // A missing or unparsable FileVersion fails the same way as a mismatch.
        if (!SameVersion(FileVersionInfo.GetVersionInfo(result.Exe).FileVersion, version)) throw new InvalidDataException("file version");
        return result;
    }

    // Missing build or revision parts count as 0.
    public static bool SameVersion(string fileVersion, string version) =>
        Version.TryParse(fileVersion, out var actual) && Version.TryParse(version, out var expected)
        && actual.Major == expected.Major
        && actual.Minor == expected.Minor
        && Math.Max(0, actual.Build) == Math.Max(0, expected.Build)
        && Math.Max(0, actual.Revision) == Math.Max(0, expected.Revision);

    // Both files are written before either is moved. A failure after the loader has already been
    // replaced therefore puts it back instead of leaving one overwritten beside the other.
    public static void Apply(StagedLauncher staged, string exePath, string stamp)
    {
        var directory = Path.GetDirectoryName(exePath)!;
        // The loader comes first, so if moving the executable fails, the loader is already in the
        // rollback list.
        var pairs = new (string Source, string Destination)[]
        {
            (staged.Loader, Path.Combine(directory, LoaderName)),
            (staged.Exe, exePath)
        };
        // Records completed moves as (Path, Backup) pairs. Undoing them in reverse first moves the
        // new file back to its .new name, then moves the .old file back into place.
        var installed = new List<(string Path, string Backup)>();
        try
        {
            // Copies go to stamped .new names beside their targets, so the later swaps are renames
            // within one directory.
            foreach (var pair in pairs) File.Copy(pair.Source, pair.Destination + stamp + ".new", overwrite: true);
            foreach (var pair in pairs)
            {
                if (File.Exists(pair.Destination)) { File.Move(pair.Destination, pair.Destination + stamp + ".old"); installed.Add((pair.Destination, pair.Destination + stamp + ".old")); }
                File.Move(pair.Destination + stamp + ".new", pair.Destination);
                installed.Add((pair.Destination + stamp + ".new", pair.Destination));
            }
        }
        catch
        {
            for (var index = installed.Count - 1; index >= 0; index--)
            {
                // A rollback step that fails is skipped so the remaining steps still run.
                try { File.Move(installed[index].Backup, installed[index].Path); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
            foreach (var pair in pairs) TryDelete(pair.Destination + stamp + ".new");
            throw;
        }
        // Copied only after both swaps succeed, and its failure does not fail the update.
        if (staged.Readme is not null)
        {
            try { File.Copy(staged.Readme, Path.Combine(directory, ReadmeName), overwrite: true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Passes this process's id so that the new process's AfterUpdate can signal and wait for it.
    /// </summary>
    public static Process Restart(string exePath)
    {
        return Process.Start(new ProcessStartInfo(exePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exePath)!,
            ArgumentList = { "--after-update", Environment.ProcessId.ToString() }
        })!;
    }

    /// <summary>
    /// "Local\" keeps the event within the current session. The previous process id makes the name
    /// unique to one handover.
    /// </summary>
    public static string ReadySignal(int previous) => "Local\\SydeVanUpdated-" + previous;

    /// <summary>
    /// Returns true only when a valid "--after-update" id other than this process's own is present.
    /// It signals the old launcher and waits up to 30 seconds for it to exit.
    /// </summary>
    public static bool AfterUpdate(string[] args)
    {
        var index = Array.IndexOf(args, "--after-update");
        if (index < 0 || index + 1 >= args.Length) return false;
        if (!int.TryParse(args[index + 1], out var previous) || previous == Environment.ProcessId) return false;
        Process? parent = null;
        // Reading SafeHandle opens the process now, so WaitForExit can still work after the
        // process ends. If the process is already gone, parent stays null and only the signal is
        // sent.
        try { parent = Process.GetProcessById(previous); _ = parent.SafeHandle; }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception)
        {
            parent?.Dispose();
            parent = null;
        }
        // The event is set only if the previous launcher created it; otherwise this step is
        // skipped.
        if (EventWaitHandle.TryOpenExisting(ReadySignal(previous), out var ready))
            using (ready) ready.Set();
        using (parent)
        {
            try { parent?.WaitForExit(30_000); }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception) { }
        }
        return true;
    }

    public static void Cleanup(string exePath)
    {
        // A null gate means another launcher holds it, and this launch skips cleanup entirely.
        using var gate = UpdateGate.Take();
        if (gate is null) return;
        try
        {
            var directory = Path.GetDirectoryName(exePath)!;
            // An interrupted Apply can leave either file's .old or .new copy behind.
            foreach (var current in new[] { Path.GetFileName(exePath), LoaderName })
                foreach (var file in Directory.EnumerateFiles(directory, current + ".*"))
                    if (file.EndsWith(".old", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".new", StringComparison.OrdinalIgnoreCase)) TryDelete(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        ClearStaging();
    }

    public static void ClearStaging()
    {
        try { if (Directory.Exists(Staging)) Directory.Delete(Staging, recursive: true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Probes write access by creating a one-byte file with DeleteOnClose that goes away when
    /// disposed.
    /// </summary>
    public static bool Writable(string folder)
    {
        try
        {
            using var _ = File.Create(Path.Combine(folder, ".dalbelix-update-" + Environment.ProcessId), 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { /* retry on next launch */ }
    }
}

internal static class Program
{
    public const int MaxSlots = 2;
    public const string InstanceName = "SydeVan";

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Self-test mode runs the checks, writes any exception next to the executable, and exits
        // with 2 in that case.
        if (args.Contains("--self-test"))
        {
            int exit;
            try { exit = LauncherChecks.Run(); }
            catch (Exception error)
            {
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "launcher-checks-error.txt"), error.ToString());
                exit = 2;
            }
            Environment.Exit(exit);
            return;
        }
        if (args.Length > 0 && args[0] == "--pack-race-child")
        {
            Environment.Exit(LauncherChecks.PackRaceChild(args));
            return;
        }
        // Runs before TakeSlot, so waiting for the previous launcher to exit lets its slot free up
        // first.
        Updated = LauncherUpdate.AfterUpdate(args);
        // When both slots are taken, a message that includes MaxSlots is shown and the launcher
        // exits.
        if (TakeSlot("Local\\" + InstanceName) is not var (mine, slot))
        {
            MessageBox.Show($"calvotra 접속기는 최대 {MaxSlots}개까지 동시에 실행할 수 있습니다.", "calvotra");
            return;
        }
        Slot = slot;
        // Runs only after a slot is held. The gate inside keeps two launchers from cleaning up at
        // once.
        LauncherUpdate.Cleanup(Application.ExecutablePath);
        Application.ThreadException += (_, _) =>
            MessageBox.Show("화면 처리 중 오류가 발생했습니다. 접속기를 다시 시작해 주세요.", "calvotra");
        var captureHome = args.Contains("--capture-home");
        using var window = new LauncherWindow(captureHome);
        if (captureHome) window.CaptureOptions(args);
        Application.Run(window);
        // Keeps the slot mutex held until the window closes.
        GC.KeepAlive(mine);
        mine.Dispose();
    }

    /// <summary>
    /// The out value is true only when this call created the mutex, meaning no other launcher holds
    /// that slot name. Otherwise the handle is dropped and the next slot is tried. Returns null
    /// when every slot is taken.
    /// </summary>
    public static (Mutex Mutex, int Slot)? TakeSlot(string name)
    {
        for (var slot = 1; slot <= MaxSlots; slot++)
        {
            // Slot 1 uses the plain name and later slots add a suffix, for example
            // "Local\SydeVan-2".
            var mutex = new Mutex(true, slot == 1 ? name : $"{name}-{slot}", out var owned);
            if (owned) return (mutex, slot);
            mutex.Dispose();
        }
        return null;
    }

    public static bool Updated { get; private set; }

    public static int Slot { get; private set; } = 1;
    /// <summary>
    /// Slot 2 gives "WebView2-2", so two running launchers never share a browser data folder.
    /// </summary>
    public static string BrowserFolder => Slot == 1 ? "WebView2" : "WebView2-" + Slot;
}

// All origins the launcher will display.
internal static class Policy
{
    public const string Origin = "https://dalbelix.example";
    public const string DeploymentTarget = "HostHatch";
    public const string GameHost = "play.dalbelix.example";
    public const string GameOrigin = "https://" + GameHost;
    public const string Version = "0.2.1";
    public const string CommunityUrl = "https://open.kakao.com/o/g3H14bli";
    public const string ReleaseUrl = GameOrigin + "/launcher/release.json";
    public const string PresenceUrl = GameOrigin + "/launcher/presence.json";

    // SYDEVAN_ORIGIN (such as http://127.0.0.1:8765) points every address the launcher calls at
    // that one origin, at the same paths. Read from the environment, so a restarted launcher keeps
    // it; unset, nothing changes.
    public static Uri? TestOrigin =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("SYDEVAN_ORIGIN"), UriKind.Absolute, out var origin) ? origin : null;
    public static string Address(string address) =>
        TestOrigin is { } origin ? new Uri(origin, new Uri(address).PathAndQuery).AbsoluteUri : address;
    /// <summary>
    /// With a test origin, the root path turns into a trailing slash, which is trimmed here.
    /// </summary>
    public static string Game => Address(GameOrigin).TrimEnd('/');

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a TestGame match skips the https, host, port and
    /// user-info checks. If parsing fails, uri is null and TestGame returns false.
    /// </summary>
    public static bool Allowed(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == "https"
        && (uri.Host.Equals("dalbelix.example", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals("www.dalbelix.example", StringComparison.OrdinalIgnoreCase)
            || uri.Host.Equals(GameHost, StringComparison.OrdinalIgnoreCase))
        && uri.Port == 443 && uri.UserInfo.Length == 0
        || TestGame(uri);

    internal static bool TestGame(Uri? uri) => uri is not null && TestOrigin is { } origin
        && uri.Scheme == origin.Scheme && uri.Port == origin.Port
        && uri.Host.Equals(origin.Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a strictly greater version counts as newer, and an unparsable one never does.
    /// </summary>
    public static bool Newer(string version) =>
        System.Version.TryParse(version, out var remote) && remote > new System.Version(Policy.Version);

    public static bool DownloadAllowed(Uri uri) => Allowed(uri.AbsoluteUri);
}
