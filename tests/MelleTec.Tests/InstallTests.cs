/*
 * Runs whole installs through VersionDownloadService, PackInstallService and LoaderService against
 * TestEnv.Web's hosts, then checks the files, version JSONs and config that result. The vanilla
 * tests check every listed file against its SHA-1 and use the request log to see which download
 * source was used. The later tests cover the built-in pack, a plain archive, loader version lists,
 * and Fabric, Quilt, Forge and NeoForge installs. CurrentVersion reads the config's GameVersion,
 * which a finished install sets. RequestsSince returns the log entries after a saved count, so
 * each check sees only the requests of the step under test.
 */
using System.Security.Cryptography;
using MelleTec.Models;
using MelleTec.Services;
using MelleTec.Stubs;
using Xunit;

namespace MelleTec.Tests;

public class InstallTests
{
    private static readonly VersionDownloadService Downloads = VersionDownloadService.Instance;
    private static string McDir => TestEnv.McDir;

    private static async Task<string?> CurrentVersion() => (await ConfigService.Instance.LoadAsync()).GameVersion;

    private static List<string> RequestsSince(int start) => TestEnv.Web.RequestLog.Skip(start).ToList();

    [Fact]
    public async Task VanillaInstallPlacesEveryFileWithItsHashAndBecomesCurrent()
    {
        // The Mojang source is chosen, which is why no request may reach bmclapi at the end.
        TestEnv.Reset(s => s.VanillaDownloadSource = "mojang");
        var start = TestEnv.Web.RequestLog.Count;
        var entry = (await Downloads.GetVersionListAsync()).Single(v => v.Id == "1.20.1");
        var status = new List<string>();
        // Status messages are collected so the test can check that the game-file download stage
        // was reported.
        await Downloads.DownloadVersionAsync(entry, null, null, status.Add);

        Assert.Equal("1.20.1", await CurrentVersion());
        Assert.Contains(status, s => s.Contains("正在下载游戏文件"));
        var version = await VersionParserService.Instance.ParseAsync("1.20.1");
        // The file list covers the client jar, libraries and asset objects, each with its expected
        // SHA-1. Reading every listed file also fails the test if any file is missing, and the
        // hash comparison ignores letter case.
        var files = await PackInstallService.Instance.GetVersionFilesAsync(version, McDir, "mojang");
        Assert.Contains(files, f => f.LocalPath == Path.Combine(McDir, "versions", "1.20.1", "1.20.1.jar"));
        Assert.Contains(files, f => f.LocalPath.StartsWith(Path.Combine(McDir, "libraries")));
        Assert.Contains(files, f => f.LocalPath.StartsWith(Path.Combine(McDir, "assets", "objects")));
        foreach (var file in files)
            Assert.Equal(file.ExpectedSha1, Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(file.LocalPath))), ignoreCase: true);
        Assert.DoesNotContain(RequestsSince(start), r => r.StartsWith("bmclapi2.bangbang93.com"));
    }

    [Fact]
    public async Task VanillaInstallUsesBmclapiPathsWhenChosenAndStopsWhenCancelled()
    {
        TestEnv.Reset(s => s.VanillaDownloadSource = "bmclapi");
        var start = TestEnv.Web.RequestLog.Count;
        // With bmclapi chosen, every request goes to that host, including libraries under /maven/
        // and assets under /assets/.
        await PackInstallService.Instance.InstallVanillaVersionAsync("1.20.1", null, null);
        var requests = RequestsSince(start);
        Assert.All(requests, r => Assert.StartsWith("bmclapi2.bangbang93.com ", r));
        Assert.Contains(requests, r => r.Contains(" /maven/"));
        Assert.Contains(requests, r => r.Contains(" /assets/"));

        TestEnv.Reset();
        using var cts = new CancellationTokenSource();
        var entry = new DownloadableVersion { Id = "1.20.1", DownloadUrl = "vanilla://1.20.1" };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Downloads.DownloadVersionAsync(entry, new SyncProgress(p => { if (p.ReceivedBytes > 0) cts.Cancel(); }), cts.Token));
        Assert.False(Directory.Exists(Path.Combine(McDir, "versions", "1.20.1")));
        Assert.Null(await CurrentVersion());
    }

    [Fact]
    public async Task BuiltInPackInstallsAsItsOwnVersionWithItsContentAndMarker()
    {
        TestEnv.Reset(s => s.VanillaDownloadSource = "mojang");
        // The built-in pack is the one list entry whose URL ends with PackStub.PackPath.
        var entry = (await Downloads.GetVersionListAsync()).Single(v => v.DownloadUrl.EndsWith(PackStub.PackPath));
        Assert.False(entry.Installed);
        await Downloads.DownloadVersionAsync(entry);

        // The version id comes from the pack's own contents, not from the entry, and it becomes
        // the current version.
        const string id = "26.2-fabric-0.19.5";
        var dir = Path.Combine(McDir, "versions", id);
        Assert.Equal(id, await CurrentVersion());
        Assert.True(PackInstallService.HasPackMarker(McDir, id));
        Assert.True(File.Exists(Path.Combine(dir, "mods", "examplemod.jar")));
        Assert.True(File.Exists(Path.Combine(dir, "config", "x.txt")));
        // The pack's mods and config go into its own version folder. No mods folder is created at
        // the .minecraft root.
        Assert.False(Directory.Exists(Path.Combine(McDir, "mods")));
        Assert.True(File.Exists(Path.Combine(McDir, "libraries", "net", "fabricmc", "fabric-loader", "0.19.5", "fabric-loader-0.19.5.jar")));
        // The vanilla version it inherits was installed with it.
        Assert.True(File.Exists(Path.Combine(McDir, "versions", "26.2", "26.2.jar")));
        Assert.Equal("net.minecraft.client.main.Main", (await VersionParserService.Instance.ParseAsync("26.2")).MainClass);
        // The entry is matched again by title. After the install it shows as installed.
        Assert.True((await Downloads.GetVersionListAsync()).Single(v => v.Title == entry.Title).Installed);
    }

    [Fact]
    public async Task ArchiveThatIsNotAPackIsMergedAndItsVersionDetected()
    {
        // VersionDownloadUrls points at the plain archive, which adds it to the version list with
        // the id "plain".
        TestEnv.Reset(s => { s.VanillaDownloadSource = "mojang"; s.VersionDownloadUrls = "https://downloads.example" + PackStub.PlainPath; });
        await PackInstallService.Instance.InstallVanillaVersionAsync("1.20.1", null, null);
        var entry = (await Downloads.GetVersionListAsync()).Single(v => v.Id == "plain");
        await Downloads.DownloadVersionAsync(entry);

        // 1.20.1 was installed first. The archive's version is detected as plain-1.20.1 and gets
        // the pack marker, while vanilla 1.20.1 does not.
        Assert.Equal("plain-1.20.1", await CurrentVersion());
        Assert.True(File.Exists(Path.Combine(McDir, "versions", "plain-1.20.1", "plain-1.20.1.json")));
        Assert.True(PackInstallService.HasPackMarker(McDir, "plain-1.20.1"));
        Assert.False(PackInstallService.HasPackMarker(McDir, "1.20.1"));
    }

    [Fact]
    public async Task LoaderListsAreNewestFirstAndEmptyForAnUnknownGameVersion()
    {
        // No Reset is needed here, because this test only reads the loader lists.
        var loaders = LoaderService.Instance;
        // 0.16.14 is expected before 0.16.9, an order a plain text sort would reverse.
        Assert.Equal(["0.19.5", "0.16.14", "0.16.9", "0.15.11"], await loaders.GetLoaderVersionsAsync("1.20.1", "fabric"));
        Assert.Equal(["0.29.2", "0.26.4"], await loaders.GetLoaderVersionsAsync("1.20.1", "quilt"));
        Assert.Equal(["47.3.0", "47.2.20", "47.2.3"], await loaders.GetLoaderVersionsAsync("1.20.1", "forge"));
        Assert.Equal(["20.4.237", "20.4.190"], await loaders.GetLoaderVersionsAsync("1.20.4", "neoforge"));
        Assert.Equal(["21.0.167"], await loaders.GetLoaderVersionsAsync("1.21", "neoforge"));
        foreach (var kind in new[] { "fabric", "quilt", "forge", "neoforge" })
            Assert.Empty(await loaders.GetLoaderVersionsAsync("9.9.9", kind));
    }

    [Fact]
    public async Task FabricInstallWritesAVersionInheritingTheGameWithItsLibraries()
    {
        TestEnv.Reset(s => s.VanillaDownloadSource = "mojang");
        var id = await LoaderService.Instance.InstallAsync("1.20.1", "fabric", "0.16.14");

        // The Fabric id is "fabric-loader-" plus the loader version, a dash, and the game version.
        Assert.Equal("fabric-loader-0.16.14-1.20.1", id);
        var version = await VersionParserService.Instance.ParseAsync(id);
        Assert.Equal(("1.20.1", "net.fabricmc.loader.impl.launch.knot.KnotClient"), (version.InheritsFrom, version.MainClass));
        // Parsing merges in the parent's libraries, so the loader jar and the inherited lwjgl both
        // appear. The loader jar and the parent client jar are downloaded as well.
        Assert.Contains(version.Libraries!, l => l.Name == "net.fabricmc:fabric-loader:0.16.14");
        Assert.Contains(version.Libraries!, l => l.Name.StartsWith("org.lwjgl:lwjgl:"));
        Assert.True(File.Exists(Path.Combine(McDir, "libraries", "net", "fabricmc", "fabric-loader", "0.16.14", "fabric-loader-0.16.14.jar")));
        Assert.True(File.Exists(Path.Combine(McDir, "versions", "1.20.1", "1.20.1.jar")));
        // A Quilt install returns an id that ConfigService labels as "Quilt".
        Assert.Equal("Quilt", ConfigService.Instance.GetVersionLoaderLabel(await LoaderService.Instance.InstallAsync("1.20.1", "quilt", "0.29.2")));
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task ForgeInstallerRunsWithTheConfiguredJavaAndItsVersionIsReturned()
    {
        // LoaderStub's script acts as java for the Forge installer. 0b111_101_101 is mode 755: the
        // owner may read, write and run it, everyone else may read and run it.
        var java = Path.Combine(AppContext.BaseDirectory, "installer-java.sh");
        File.WriteAllText(java, LoaderStub.InstallerJavaScript());
        File.SetUnixFileMode(java, (UnixFileMode)0b111_101_101);
        TestEnv.Reset(s => { s.VanillaDownloadSource = "mojang"; s.JavaPath = java; });

        var id = await LoaderService.Instance.InstallAsync("1.20.1", "forge", "47.3.0");
        Assert.Equal("1.20.1-forge-47.3.0", id);
        // The install also leaves a launcher_profiles.json in the game folder.
        Assert.True(File.Exists(Path.Combine(McDir, "launcher_profiles.json")));
        Assert.Equal("1.20.1", (await VersionParserService.Instance.ParseAsync(id)).InheritsFrom);
        // Installed again, no new folder appears: the id comes from the installer's version.json.
        Assert.Equal(id, await LoaderService.Instance.InstallAsync("1.20.1", "forge", "47.3.0"));
        // A year-numbered NeoForge build, found by the game version it is for, installs with that game.
        var neoForge = (await LoaderService.Instance.GetLoaderVersionsAsync("26.2", "neoforge")).Single();
        // The NeoForge id is "neoforge-" plus the build, and the 26.2 client jar is installed with
        // it.
        Assert.Equal("neoforge-" + neoForge, await LoaderService.Instance.InstallAsync("26.2", "neoforge", neoForge));
        Assert.True(File.Exists(Path.Combine(McDir, "versions", "26.2", "26.2.jar")));

        // /bin/false exits with a failure code, so running the installer fails and InstallAsync
        // throws InvalidOperationException.
        TestEnv.Reset(s => { s.VanillaDownloadSource = "mojang"; s.JavaPath = "/bin/false"; });
        await Assert.ThrowsAsync<InvalidOperationException>(() => LoaderService.Instance.InstallAsync("1.20.1", "forge", "47.3.0"));
    }
}
