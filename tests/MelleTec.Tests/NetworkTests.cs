/*
 * Exercises NetworkViewModel, NetworkService.ApplyMirror, ServerStatusService and UpdateService
 * against hosts mapped in TestEnv.Web, local TCP listeners and ServerPingStub. Any test that
 * unmaps a host or changes UpdateStub's static fields restores them in a finally block, because
 * later tests share both. RunLatencyTest is how the tests know the latency run has ended: it
 * executes the test command and polls until the command can run again.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MelleTec.Services;
using MelleTec.Stubs;
using MelleTec.ViewModels;
using Xunit;

namespace MelleTec.Tests;

public class NetworkTests
{
    /// <summary>
    /// The second download source the page lists. It ends with a slash, the form ApplyMirror yields
    /// even when the mirror is given without one.
    /// </summary>
    private const string Mirror = "https://gh-proxy.org/";

    /// <summary>
    /// Execute returns while the measurement is still running, so the busy label is already shown
    /// on the next line. TestCommand cannot execute until the run ends, so polling it every 50 ms
    /// for up to 30 s waits for completion, and the final label check confirms the command is idle
    /// again.
    /// </summary>
    private static async Task RunLatencyTest(NetworkViewModel vm)
    {
        vm.TestCommand.Execute(null);
        Assert.Equal("测速中...", vm.TestButtonText);
        var sw = Stopwatch.StartNew();
        while (!vm.TestCommand.CanExecute(null) && sw.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(50);
        Assert.Equal("测试全部延迟", vm.TestButtonText);
    }

    [Fact]
    public async Task LatencyTest_MarksReachableSourcesAvailable_AndADownMirrorTimedOut()
    {
        TestEnv.Reset();
        var vm = new NetworkViewModel();
        vm.Load();
        Assert.Equal(["", Mirror], vm.Sources.Select(s => s.Url));

        await RunLatencyTest(vm);
        Assert.All(vm.Sources, s => Assert.Equal("可用", s.State));
        Assert.All(vm.Sources, s => Assert.True(s.LatencyMs >= 0));
        Assert.EndsWith(" ms", vm.Sources[1].LatencyText);
        // The mirror is measured by fetching an archive from GitHub through it. The request log
        // records host and path separated by a space.
        Assert.Contains("gh-proxy.org /https://github.com/github/gitignore/archive/refs/heads/main.zip", TestEnv.Web.RequestLog);

        // With the mirror host unmapped, its request fails and the source shows the timeout state
        // with LatencyMs -1 and "--". The direct source stays available.
        TestEnv.Web.Unmap(GitHubStub.MirrorHost);
        try
        {
            await RunLatencyTest(vm);
            Assert.Equal("可用", vm.Sources[0].State);
            Assert.Equal("超时", vm.Sources[1].State);
            Assert.Equal(-1, vm.Sources[1].LatencyMs);
            Assert.Equal("--", vm.Sources[1].LatencyText);
        }
        finally
        {
            GitHubStub.Register(TestEnv.Web);
        }
    }

    [Fact]
    public void ApplyMirror_PrefixesOnlyGitHubAddresses()
    {
        const string gh = "https://github.com/owner/mod/releases/download/v1/mod.jar";
        Assert.Equal(Mirror + gh, NetworkService.ApplyMirror(gh, Mirror));
        // A mirror given without a trailing slash produces the same result, so ApplyMirror
        // supplies the slash.
        Assert.Equal(Mirror + gh, NetworkService.ApplyMirror(gh, "https://gh-proxy.org"));
        Assert.Equal(gh, NetworkService.ApplyMirror(gh, ""));
        const string cdn = "https://cdn.modrinth.com/data/abc/versions/1/mod.jar";
        // Addresses not on GitHub, such as this CDN file, come back unchanged.
        Assert.Equal(cdn, NetworkService.ApplyMirror(cdn, Mirror));
    }

    [Fact]
    public async Task NetworkPage_SavesSourcesAtOnce_AndOtherFieldsAfterEditsSettle()
    {
        // A JavaPath set through Reset lets the test confirm that later saves keep fields this
        // page does not edit.
        TestEnv.Reset(s => s.JavaPath = "/opt/java/bin/java");
        var vm = new NetworkViewModel();
        vm.Load();
        Assert.True(vm.Sources[0].IsSelected);
        Assert.Equal(VanillaSourceService.SourceBmclapi, vm.VanillaSource);

        // Source choices are saved at once, so the settings read right after already show both.
        await vm.SelectSource(vm.Sources[1]);
        await vm.SelectVanillaSource(VanillaSourceService.SourceMojang);
        var saved = SettingsService.Instance.Load();
        Assert.Equal(Mirror, saved.DownloadSource);
        Assert.Equal(VanillaSourceService.SourceMojang, saved.VanillaDownloadSource);
        Assert.Equal("✓ 已自动保存", vm.SaveHint);
        Assert.Equal([false, true], vm.Sources.Select(s => s.IsSelected));
        Assert.Contains("gh-proxy.org", vm.CurrentSourceDisplay);

        // Threads and the resource check are saved once, after the edits stop; other settings survive.
        vm.DownloadThreads = 4;
        vm.DownloadThreads = 16;
        vm.CheckResources = false;
        // Right after the edits the stored value is still the earlier 8. The loop below waits up
        // to 5 s for the delayed save.
        Assert.Equal(8, SettingsService.Instance.Load().DownloadThreads);
        var sw = Stopwatch.StartNew();
        while (SettingsService.Instance.Load().DownloadThreads == 8 && sw.Elapsed < TimeSpan.FromSeconds(5)) await Task.Delay(50);
        saved = SettingsService.Instance.Load();
        // The single delayed save carries the last value, 16 rather than 4, together with the
        // CheckResources change from the same burst.
        Assert.Equal(16, saved.DownloadThreads);
        Assert.False(saved.CheckResources);
        Assert.Equal(Mirror, saved.DownloadSource);
        Assert.Equal("/opt/java/bin/java", saved.JavaPath);

        // A fresh view model reads the saved settings, so the source, vanilla choice and thread
        // count survive a reload.
        var reloaded = new NetworkViewModel();
        reloaded.Load();
        Assert.True(reloaded.Sources[1].IsSelected);
        Assert.Equal(VanillaSourceService.SourceMojang, reloaded.VanillaSource);
        Assert.Equal(16, reloaded.DownloadThreads);
    }

    [Fact]
    public async Task ServerStatus_ReadsPlayersVersionAndPlainMotd()
    {
        // The MOTD is a component with nested extra parts and § formatting codes. The expected
        // text is the parts joined in order with every code removed.
        var motd = new { text = "§a尖塔", extra = new object[] { " 欢迎", new { text = "§l你", bold = true } } };
        using var server = new ServerPingStub(3, 20, "1.20.1", motd);
        var status = await ServerStatusService.Instance.QueryAsync("127.0.0.1", server.Port);
        Assert.True(status.Online);
        Assert.True(status.LatencyMs >= 0);
        Assert.Equal((3, 20), (status.PlayersOnline, status.PlayersMax));
        Assert.Equal("尖塔 欢迎你", status.Motd);
        Assert.Equal("1.20.1", status.VersionName);

        // A plain string MOTD is read too, with §6 and §r stripped.
        using var plain = new ServerPingStub(0, 10, "Paper 1.21.1", "§6Hello §rWorld");
        Assert.Equal("Hello World", (await ServerStatusService.Instance.QueryAsync("localhost", plain.Port)).Motd);
    }

    [Fact]
    public async Task ServerStatus_ClosedPortWrongServerOrSilentServer_IsOffline()
    {
        // Port 0 lets the OS choose a free port. Stopping the listener straight away leaves that
        // port with nothing listening, so the connect is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Assert.False((await ServerStatusService.Instance.QueryAsync("127.0.0.1", closedPort)).Online);

        // A web server answers with text and hangs up; another accepts and never says a word.
        var other = new TcpListener(IPAddress.Loopback, 0);
        other.Start();
        var port = ((IPEndPoint)other.LocalEndpoint).Port;
        try
        {
            // The first connection gets an HTTP error reply and is closed, which QueryAsync must
            // treat as offline rather than as a server answer.
            var answer = Task.Run(async () =>
            {
                using var web = await other.AcceptTcpClientAsync();
                await web.GetStream().WriteAsync("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
            });
            Assert.False((await ServerStatusService.Instance.QueryAsync("127.0.0.1", port)).Online);
            // Awaiting the accept task surfaces any exception thrown on the server side.
            await answer;

            var sw = Stopwatch.StartNew();
            // The listener stays open, but no code accepts or reads this second connection, so the
            // query ends only on its own time limit. The 2 to 6 second range bounds that wait, and
            // PlayersOnline stays -1 for an offline result.
            var silent = await ServerStatusService.Instance.QueryAsync("127.0.0.1", port);
            Assert.False(silent.Online);
            Assert.Equal(-1, silent.PlayersOnline);
            Assert.InRange(sw.Elapsed.TotalSeconds, 2, 6);
        }
        finally
        {
            other.Stop();
        }
    }

    /// <summary>
    /// Collects every report in call order on the reporting thread, so the last entry is the final
    /// progress value.
    /// </summary>
    private sealed class Recorder : IProgress<(long received, long total)>
    {
        public readonly List<(long received, long total)> Reports = [];
        public void Report((long received, long total) value) => Reports.Add(value);
    }

    [Fact]
    public async Task Update_NewerVersionIsDownloadedVerifiedAndStarted()
    {
        // UpdateStub.LatestVersion is static and shared by all tests, so the old value is put back
        // in finally.
        var previous = UpdateStub.LatestVersion;
        UpdateStub.LatestVersion = "9.9.0";
        var mark = Path.Combine(AppContext.BaseDirectory, "installer-ran");
        File.Delete(mark);
        // The started installer is expected to create the file named by this variable. Deleting
        // the file first means only this run can make it appear.
        Environment.SetEnvironmentVariable("MELLETEC_INSTALLER_MARK", mark);
        try
        {
            var info = await UpdateService.Instance.CheckAsync();
            Assert.NotNull(info);
            Assert.Equal("9.9.0", info.Version);
            Assert.Contains("9.9.0", info.Notes);

            var progress = new Recorder();
            Assert.True(await UpdateService.Instance.DownloadAndRunAsync(info, progress));
            // The last report must show received equal to a positive total, meaning the whole file
            // arrived.
            var (received, total) = progress.Reports[^1];
            Assert.True(total > 0);
            Assert.Equal(total, received);
            // The file was fetched from the update path on the downloads host, named after the
            // last segment of info.Url.
            Assert.Contains("downloads.example /update/" + Path.GetFileName(new Uri(info.Url).LocalPath), TestEnv.Web.RequestLog);
            // The installer runs apart from the test, so the mark is polled for up to 100 × 50 ms
            // = 5 s.
            for (var i = 0; i < 100 && !File.Exists(mark); i++) await Task.Delay(50);
            Assert.True(File.Exists(mark)); // the installer was started
        }
        finally
        {
            UpdateStub.LatestVersion = previous;
        }
    }

    [Fact]
    public async Task Update_CurrentOrOlderGivesNull_AndAWrongHashIsRefused()
    {
        var previous = UpdateStub.LatestVersion;
        try
        {
            // Both the current version and an older one give null. Only a newer version yields
            // update info.
            UpdateStub.LatestVersion = UpdateService.Instance.CurrentVersion;
            Assert.Null(await UpdateService.Instance.CheckAsync());
            UpdateStub.LatestVersion = "0.9.5";
            Assert.Null(await UpdateService.Instance.CheckAsync());

            UpdateStub.LatestVersion = "1.0.10";
            UpdateStub.ServeWrongHash = true;
            var info = await UpdateService.Instance.CheckAsync();
            Assert.NotNull(info);
            // This is where the download would be saved. After a hash mismatch, neither it nor its
            // .part file may remain.
            var file = Path.Combine(Path.GetTempPath(), "MelleTec-update", Path.GetFileName(new Uri(info.Url).LocalPath));
            Assert.False(await UpdateService.Instance.DownloadAndRunAsync(info, new Recorder()));
            Assert.False(File.Exists(file));
            Assert.False(File.Exists(file + ".part"));
        }
        finally
        {
            UpdateStub.LatestVersion = previous;
            UpdateStub.ServeWrongHash = false;
        }
    }
}
