/*
 * Checks the basic services against a fresh .minecraft folder from TestEnv. Version JSONs are
 * merged with their parents, saved settings and config come back on load, the version list prefers
 * the chosen source and falls back to another, and a single download tries its URLs in turn and
 * rejects a wrong hash. WriteVersion puts a JSON at versions/<id>/<id>.json, which is where
 * VersionParserService.ParseAsync reads it.
 */
using System.Security.Cryptography;
using System.Text;
using MelleTec.Models;
using MelleTec.Services;
using MelleTec.Stubs;
using Xunit;

namespace MelleTec.Tests;

public class FoundationTests
{
    private static void WriteVersion(string id, string json)
    {
        var dir = Path.Combine(TestEnv.McDir, "versions", id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, id + ".json"), json);
    }

    [Fact]
    public async Task ChildVersionGetsParentPartsAndBrokenChainsFail()
    {
        TestEnv.Reset();
        WriteVersion("base", """
            {"id":"base","mainClass":"net.minecraft.client.main.Main","assets":"5",
             "libraries":[{"name":"a:shared:1"},{"name":"a:parent-only:1"}],
             "arguments":{"game":["--username","${auth_player_name}"],"jvm":["-cp","${classpath}"]}}
            """);
        // The child's mainClass is an empty string, yet the merged mainClass is the parent's, so
        // an empty value counts as not set.
        WriteVersion("child", """
            {"id":"child","inheritsFrom":"base","mainClass":"",
             "libraries":[{"name":"a:shared:1","url":"https://child/"},{"name":"a:child-only:1"}],
             "arguments":{"game":["--extra"]}}
            """);
        var merged = await VersionParserService.Instance.ParseAsync("child");
        Assert.Equal("net.minecraft.client.main.Main", merged.MainClass);
        Assert.Equal("5", merged.Assets);
        // Libraries are merged by name. The child's libraries come first, then the parent's
        // libraries that the child lacks. For "a:shared:1" the child's entry wins, along with its
        // url.
        Assert.Equal(new[] { "a:shared:1", "a:child-only:1", "a:parent-only:1" }, merged.Libraries!.Select(l => l.Name));
        Assert.Equal("https://child/", merged.Libraries![0].Url);
        // Game arguments join as parent first, then child. The child has no jvm list, so the two
        // jvm entries are the parent's.
        Assert.Equal(new[] { "--username", "${auth_player_name}", "--extra" }, merged.Arguments!.Game!.Select(e => e.GetString()));
        Assert.Equal(2, merged.Arguments.Jvm!.Count);

        WriteVersion("orphan", """{"id":"orphan","inheritsFrom":"missing"}""");
        // A missing parent fails with FileNotFoundException. A two-version cycle ends in
        // FormatException instead of recursing forever.
        await Assert.ThrowsAsync<FileNotFoundException>(() => VersionParserService.Instance.ParseAsync("orphan"));
        WriteVersion("loop-a", """{"id":"loop-a","inheritsFrom":"loop-b"}""");
        WriteVersion("loop-b", """{"id":"loop-b","inheritsFrom":"loop-a"}""");
        await Assert.ThrowsAsync<FormatException>(() => VersionParserService.Instance.ParseAsync("loop-a"));
    }

    [Fact]
    public async Task SavedSettingsAndConfigAreWhatTheNextLoadReturns()
    {
        TestEnv.Reset();
        var settings = SettingsService.Instance.Load();
        settings.MaxMemoryMB = 3000;
        settings.Theme = "暗色";
        settings.JavaPath = "/opt/java/bin/java";
        await SettingsService.Instance.SaveAsync(settings);
        var loaded = SettingsService.Instance.Load();
        // Load reads from disk again and returns a new object, not the instance that was saved.
        Assert.NotSame(settings, loaded);
        Assert.Equal((3000.0, "暗色", "/opt/java/bin/java"), (loaded.MaxMemoryMB, loaded.Theme, loaded.EffectiveJavaPath));

        loaded.AutoMemory = true;
        loaded.MinMemoryMB = 1e9;
        // With AutoMemory on, a minimum far above the maximum (1e9 MB) is cut down to the
        // effective maximum. The automatic maximum stays at or below 16 GiB.
        Assert.Equal(loaded.EffectiveMaxMemoryMB, loaded.EffectiveMinMemoryMB);
        Assert.True(loaded.AutoMaxMemoryMB <= 16 * 1024);

        await ConfigService.Instance.SaveAsync(new Config { GameVersion = "1.20.1" });
        Assert.Equal("1.20.1", (await ConfigService.Instance.LoadAsync()).GameVersion);
    }

    [Fact]
    public async Task VersionListComesFromTheChosenSourceFirstAndFallsBack()
    {
        TestEnv.Reset(s => s.VanillaDownloadSource = "bmclapi");
        WriteVersion("1.20.1", """{"id":"1.20.1","mainClass":"m"}""");
        var before = TestEnv.Web.RequestLog.Count;
        var list = await VersionDownloadService.Instance.GetVersionListAsync();
        var vanilla = list.Where(v => v.DownloadUrl.StartsWith("vanilla://")).ToList();
        Assert.Contains(vanilla, v => v.Id == "1.20.1" && v.Installed);
        Assert.Contains(vanilla, v => !v.Installed);
        Assert.Contains(list, v => v.DownloadUrl.StartsWith("https://downloads.example/"));
        // The first request after listing goes to bmclapi's manifest, so the chosen source is
        // asked before any other.
        Assert.StartsWith("bmclapi2.bangbang93.com /mc/game/version_manifest_v2.json", TestEnv.Web.RequestLog.Skip(before).First());

        // Requests to the removed host fail, so the second listing must come from piston-meta with
        // the same vanilla ids. The finally block maps the host again even if an assertion fails.
        TestEnv.Web.Unmap("bmclapi2.bangbang93.com");
        try
        {
            before = TestEnv.Web.RequestLog.Count;
            var fallback = await VersionDownloadService.Instance.GetVersionListAsync();
            Assert.Equal(vanilla.Select(v => v.Id), fallback.Where(v => v.DownloadUrl.StartsWith("vanilla://")).Select(v => v.Id));
            Assert.Contains(TestEnv.Web.RequestLog.Skip(before), r => r.StartsWith("piston-meta.mojang.com "));
        }
        finally { MojangStub.Register(TestEnv.Web); }
    }

    [Fact]
    public async Task DownloadFallsBackToTheNextUrlAndRejectsAWrongHash()
    {
        TestEnv.Reset();
        var bytes = Encoding.UTF8.GetBytes("payload of the test file");
        // Only files.example.test is mapped. The first URL therefore fails and the bytes come from
        // the second.
        TestEnv.Web.Map("files.example.test", ctx =>
        {
            ctx.Response.ContentLength = bytes.Length;
            return ctx.Response.Body.WriteAsync(bytes).AsTask();
        });
        var path = Path.Combine(TestEnv.McDir, "dl", "file.bin");
        var task = new DownloadTask
        {
            Urls = ["https://down.example.test/file.bin", "https://files.example.test/file.bin"],
            LocalPath = path,
            ExpectedSha1 = Convert.ToHexString(SHA1.HashData(bytes)),
        };
        DownloadProgress? last = null;
        Assert.True(await DownloadService.Instance.DownloadOneAsync(task, new SyncProgress(p => last = p)));
        Assert.Equal(bytes, File.ReadAllBytes(path));
        Assert.Equal(100, last!.Percent);

        File.Delete(path);
        // With a hash these bytes do not match, DownloadOneAsync returns false and leaves no file
        // in the folder, not even a partial one.
        task.ExpectedSha1 = new string('0', 40);
        Assert.False(await DownloadService.Instance.DownloadOneAsync(task));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!));

        using var cts = new CancellationTokenSource();
        // A token cancelled before the call makes it throw instead of returning false.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DownloadService.Instance.DownloadOneAsync(task, null, cts.Token));
    }
}
