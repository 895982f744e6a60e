/*
 * Launches installed versions through GameLaunchService, using a shell script as java. The script
 * writes its arguments to the file named by MELLETEC_GAME_RECORD and, as the waits here require,
 * prints the player line and keeps running until the exit file appears or it is killed. The
 * constructor subscribes to the service's running and status events and Dispose removes them, so
 * each test's lists hold only its own launches. RunAsync launches, waits for the player line in
 * LogService, checks that a second launch is refused, reads the recorded arguments, ends the game
 * and waits for the running-false event. The tests then check the classpath, arguments, natives,
 * resource checking, inherited versions, Java detection, the runtime download and cancellation.
 */
using System.Security.Cryptography;
using MelleTec.Models;
using MelleTec.Services;
using MelleTec.Stubs;
using Xunit;

namespace MelleTec.Tests;

// The game stand-in's java is a shell script.
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class LaunchTests : IDisposable
{
    private static readonly GameLaunchService Launcher = GameLaunchService.Instance;
    /// <summary>
    /// Both files sit outside .minecraft, so nothing the launcher does to the game folder touches
    /// them.
    /// </summary>
    private static readonly string Record = Path.Combine(AppContext.BaseDirectory, "launch-record.txt");
    private static readonly string ExitFile = Path.Combine(AppContext.BaseDirectory, "launch-exit");
    /// <summary>
    /// The handlers add to these lists under a lock, so reports from the launcher do not interleave
    /// with each other.
    /// </summary>
    private readonly List<bool> _running = new();
    private readonly List<string> _statuses = new();
    /// <summary>
    /// The running-false event completes this. RunAsync replaces it before each launch, so an
    /// earlier exit cannot satisfy a later wait.
    /// </summary>
    private TaskCompletionSource _exited = new();

    public LaunchTests()
    {
        Launcher.GameRunningChanged += OnRunning;
        Launcher.StatusChanged += OnStatus;
    }

    public void Dispose()
    {
        Launcher.KillGame(); // a failed test must not leave the game running
        Launcher.GameRunningChanged -= OnRunning;
        Launcher.StatusChanged -= OnStatus;
    }

    private void OnRunning(bool running)
    {
        lock (_running) _running.Add(running);
        if (!running) _exited.TrySetResult();
    }

    private void OnStatus(string status) { lock (_statuses) _statuses.Add(status); }

    /// <summary>Writes an executable script outside .minecraft and returns its path.</summary>
    private static string Script(string name, string text)
    {
        // Each script is placed at <name>/bin/java, so its home folder is two levels up. The Java
        // detection test relies on this for JAVA_HOME.
        var path = Path.Combine(AppContext.BaseDirectory, "launch-java", name, "bin", "java");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
    }

    /// <summary>
    /// The folder is named after the version the script reports, for example 17.0.8.
    /// </summary>
    private static string StandInJava(string version) => Script(version, MojangStub.GameStandInScript(version));

    /// <summary>Installs a version from the Mojang stand-in: its JSON, then its files.</summary>
    private static async Task InstallAsync(string id)
    {
        // Only the Mojang source's URLs are used, and the version is assumed to be in the
        // manifest. Config is not changed here, unlike a full install.
        var manifest = await VanillaSourceService.GetStringWithFallbackAsync(VanillaSourceService.GetManifestUrls("mojang"));
        var json = await VanillaSourceService.GetStringWithFallbackAsync(new[] { VanillaSourceService.FindVersionUrl(manifest, id)! });
        Directory.CreateDirectory(Path.Combine(TestEnv.McDir, "versions", id));
        await File.WriteAllTextAsync(Path.Combine(TestEnv.McDir, "versions", id, id + ".json"), json);
        await PackInstallService.Instance.DownloadVersionFilesAsync(await VersionParserService.Instance.ParseAsync(id), null, null);
    }

    /// <summary>
    /// These memory values show up as -Xms512M and -Xmx2048M on the recorded command line.
    /// </summary>
    private static LaunchOptions Options(string version, string java, bool checkResources = false) => new()
    {
        Version = version,
        Account = new Account { Type = AccountType.Offline, PlayerName = "Steve", Uuid = AuthService.GetOfflineUuid("Steve") },
        JavaPath = java, MinMemoryMB = 512, MaxMemoryMB = 2048, GamePriority = "普通", CheckResources = checkResources
    };

    /// <summary>
    /// Launches, waits until the game has printed its lines into the log, checks that no second game starts
    /// meanwhile, ends it; returns its command line.
    /// </summary>
    private async Task<string[]> RunAsync(LaunchOptions options, bool kill = false)
    {
        File.Delete(Record);
        File.Delete(ExitFile);
        // The launched process inherits the test process's environment, so these variables tell
        // the script where to record and which file ends it.
        Environment.SetEnvironmentVariable("MELLETEC_GAME_RECORD", Record);
        Environment.SetEnvironmentVariable("MELLETEC_GAME_EXIT", ExitFile);
        var printed = new TaskCompletionSource();
        // Waiting for this line shows that the process started and that its output reached
        // LogService.
        Action<string> onLine = line => { if (line.Contains("Setting user: Steve")) printed.TrySetResult(); };
        LogService.Instance.LineAdded += onLine;
        try
        {
            _exited = new TaskCompletionSource();
            Assert.True(await Launcher.LaunchAsync(options, CancellationToken.None));
            await printed.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // While the game runs, a second launch returns false and the last status is the
            // game-running message.
            Assert.False(await Launcher.LaunchAsync(options, CancellationToken.None));
            Assert.Equal("游戏正在运行", _statuses[^1]);
        }
        finally { LogService.Instance.LineAdded -= onLine; }
        // The arguments are read before the game ends. kill chooses between KillGame and the exit
        // file that ends the script normally.
        var args = File.ReadAllLines(Record);
        if (kill) Launcher.KillGame(); else File.WriteAllText(ExitFile, "");
        await _exited.Task.WaitAsync(TimeSpan.FromSeconds(30));
        return args;
    }

    /// <summary>Runs <paramref name="body"/> with JAVA_HOME and PATH, where Java detection looks, set as given.</summary>
    private static async Task WithJavaEnvironmentAsync(string? javaHome, string path, Func<Task> body)
    {
        // The old values are restored in finally, so later tests see the usual PATH and JAVA_HOME
        // even if the body fails.
        var (oldHome, oldPath) = (Environment.GetEnvironmentVariable("JAVA_HOME"), Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("JAVA_HOME", javaHome);
        Environment.SetEnvironmentVariable("PATH", path);
        try { await body(); }
        finally
        {
            Environment.SetEnvironmentVariable("JAVA_HOME", oldHome);
            Environment.SetEnvironmentVariable("PATH", oldPath);
        }
    }

    /// <summary>
    /// If the option is absent, IndexOf gives -1 and this returns the first argument.
    /// </summary>
    private static string After(string[] args, string option) => args[Array.IndexOf(args, option) + 1];

    /// <summary>
    /// Turns a Maven-style path into a path under .minecraft/libraries.
    /// </summary>
    private static string Lib(string path) => Path.Combine(TestEnv.McDir, "libraries", path.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// The -cp value is split on the platform separator, which is ':' here.
    /// </summary>
    private static string[] Classpath(string[] args) => After(args, "-cp").Split(Path.PathSeparator);

    [Fact]
    public async Task LaunchesInstalledVersionWithOfflineAccount()
    {
        TestEnv.Reset();
        await InstallAsync("1.20.1");
        var args = await RunAsync(Options("1.20.1", StandInJava("17.0.8")));

        // The order is -Xms, -Xmx, the main class, then the game arguments starting with
        // --username.
        Assert.Equal(("-Xmx2048M", "net.minecraft.client.main.Main", "--username"),
            (After(args, "-Xms512M"), After(args, "-Xmx2048M"), After(args, "net.minecraft.client.main.Main")));
        // The libraries appear in the version's order, including the Linux natives jar, with the
        // client jar last.
        Assert.Equal(new[]
        {
            "com/mojang/logging/1.1.1/logging-1.1.1.jar", "com/mojang/brigadier/1.1.8/brigadier-1.1.8.jar",
            "org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1.jar", "org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1-natives-linux.jar",
            "com/mojang/text2speech/1.16.7/text2speech-1.16.7.jar"
        }.Select(Lib).Append(Path.Combine(TestEnv.McDir, "versions", "1.20.1", "1.20.1.jar")), Classpath(args));
        // An offline account passes an empty access token and the user type legacy.
        Assert.Equal(("Steve", AuthService.GetOfflineUuid("Steve"), "", "legacy"),
            (After(args, "--username"), After(args, "--uuid"), After(args, "--accessToken"), After(args, "--userType")));
        // This version has no mods folder of its own, so the game folder is .minecraft itself.
        Assert.Equal(("1.20.1", "release", TestEnv.McDir, "5"),
            (After(args, "--version"), After(args, "--versionType"), After(args, "--gameDir"), After(args, "--assetIndex")));
        var natives = Path.Combine(TestEnv.McDir, "versions", "1.20.1", "natives");
        Assert.Contains("-Djava.library.path=" + natives, args);
        Assert.Contains("-Dminecraft.launcher.brand=MelleTec", args);
        // Feature-gated and other-OS items are left out, and every placeholder used is filled.
        Assert.DoesNotContain(args, a => a is "--demo" or "--width" or "-XstartOnFirstThread" || a.Contains("${"));
        // The natives are unpacked into the version's natives folder, and META-INF is not
        // extracted.
        Assert.True(File.Exists(Path.Combine(natives, "liblwjgl.so")));
        Assert.False(Directory.Exists(Path.Combine(natives, "META-INF")));
        // Exactly one start and one stop were reported, and the last status carries exit code 0.
        Assert.Equal(new[] { true, false }, _running);
        Assert.Contains("游戏已启动", _statuses);
        Assert.Equal("游戏已退出（代码 0）", _statuses[^1]);
    }

    [Fact]
    public async Task CheckResourcesFetchesMissingAndDamagedFilesOnlyForThisOs()
    {
        TestEnv.Reset(s => s.VanillaDownloadSource = VanillaSourceService.SourceMojang);
        await InstallAsync("1.20.1");
        var library = Lib("com/mojang/logging/1.1.1/logging-1.1.1.jar");
        // The first asset file is overwritten with other bytes. Each asset file is named by its
        // own SHA-1, which is how the restore is checked below.
        var asset = Directory.GetFiles(Path.Combine(TestEnv.McDir, "assets", "objects"), "*", SearchOption.AllDirectories)[0];
        File.Delete(library);
        File.WriteAllText(asset, "damaged");
        var java = StandInJava("17.0.8");

        // Off: nothing is checked, the game starts with what is there.
        await RunAsync(Options("1.20.1", java));
        Assert.False(File.Exists(library));

        var before = TestEnv.Web.RequestLog.Count;
        // With checking on, the deleted library is fetched again and the damaged asset is
        // restored.
        var args = await RunAsync(Options("1.20.1", java, checkResources: true));
        Assert.True(File.Exists(library));
        Assert.Equal(Path.GetFileName(asset), Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(asset))));
        var fetched = TestEnv.Web.RequestLog.Skip(before).ToList();
        Assert.Contains(fetched, r => r.StartsWith("libraries.minecraft.net") && r.EndsWith("logging-1.1.1.jar"));
        // Windows-only libraries are never fetched, and neither is brigadier, which is present and
        // intact.
        Assert.DoesNotContain(fetched, r => r.Contains("winpipe") || r.Contains("natives-windows") || r.Contains("brigadier"));
        Assert.DoesNotContain("winpipe", After(args, "-cp"));
    }

    [Fact]
    public async Task InheritedAndOldStyleVersionsLaunchWithTheirOwnParts()
    {
        TestEnv.Reset();
        await InstallAsync("1.20.1");
        var childDir = Path.Combine(TestEnv.McDir, "versions", "1.20.1-child");
        Directory.CreateDirectory(Path.Combine(childDir, "mods")); // isolated: the game runs in its own folder
        // The child adds a library, its own main class and one game argument on top of 1.20.1.
        File.WriteAllText(Path.Combine(childDir, "1.20.1-child.json"), """
            {"id":"1.20.1-child","inheritsFrom":"1.20.1","mainClass":"child.Main",
             "libraries":[{"name":"com.example:child-lib:1.0"}],"arguments":{"game":["--child"]}}
            """);
        var args = await RunAsync(Options("1.20.1-child", StandInJava("17.0.8")));
        var classpath = Classpath(args);
        // The child's library comes first, the parent's libraries follow, and the parent's client
        // jar is last.
        Assert.Equal(Lib("com/example/child-lib/1.0/child-lib-1.0.jar"), classpath[0]);
        Assert.Contains(Lib("com/mojang/brigadier/1.1.8/brigadier-1.1.8.jar"), classpath);
        Assert.Equal(Path.Combine(TestEnv.McDir, "versions", "1.20.1", "1.20.1.jar"), classpath[^1]);
        // The main class follows -Xmx, the version and game folder are the child's own, and the
        // child's game argument comes last.
        Assert.Equal(("child.Main", "1.20.1-child", childDir, "--child"),
            (After(args, "-Xmx2048M"), After(args, "--version"), After(args, "--gameDir"), args[^1]));

        await InstallAsync("1.12.2");
        // The old-style version runs with a Java that reports 1.8.0_51.
        args = await RunAsync(Options("1.12.2", StandInJava("1.8.0_51")));
        var natives = Path.Combine(TestEnv.McDir, "versions", "1.12.2", "natives");
        // Here the library path and -cp open the command line.
        Assert.Equal(new[] { "-Djava.library.path=" + natives, "-cp" }, args[..2]);
        classpath = Classpath(args);
        Assert.Equal(3, classpath.Length); // patchy, lwjgl and the client jar: no natives, no twitch on Linux
        Assert.DoesNotContain(classpath, p => p.Contains("natives") || p.Contains("twitch"));
        // Its asset index is 1.12, not the version id.
        Assert.Equal(("Steve", "1.12.2", "1.12", "legacy"),
            (After(args, "--username"), After(args, "--version"), After(args, "--assetIndex"), After(args, "--userType")));
        Assert.DoesNotContain(args, a => a.Contains("${"));
        Assert.True(File.Exists(Path.Combine(natives, "liblwjgl.so")));

        // A child with JVM arguments of its own on an old-style parent still gets the classpath.
        var legacyDir = Path.Combine(TestEnv.McDir, "versions", "legacy-child");
        Directory.CreateDirectory(legacyDir);
        // The child has only JVM arguments of its own and no libraries.
        File.WriteAllText(Path.Combine(legacyDir, "legacy-child.json"), """
            {"id":"legacy-child","inheritsFrom":"1.12.2","mainClass":"net.fabricmc.loader.impl.launch.knot.KnotClient",
             "arguments":{"jvm":["-DFabricMcEmu= net.minecraft.client.main.Main "]}}
            """);
        args = await RunAsync(Options("legacy-child", StandInJava("1.8.0_51")));
        Assert.StartsWith("-Djava.library.path=", args[0]);
        // Positions 0 to 2 are the library path, -cp and its value, and the child's own argument
        // follows at position 3.
        Assert.Equal(("-cp", 3, "-DFabricMcEmu= net.minecraft.client.main.Main "), (args[1], Classpath(args).Length, args[3]));
    }

    [Fact]
    public async Task MissingJavaFetchesTheRuntimeAndLaunchCanBeCancelledOrKilled()
    {
        TestEnv.Reset();
        await InstallAsync("1.20.1");
        // Java 8 answers -version but is below the version's 17, and it cannot run the game.
        var java8 = Script("old", "#!/bin/sh\necho 'java version \"1.8.0_51\"' >&2\n");
        // No Java is detected on PATH or JAVA_HOME either.
        await WithJavaEnvironmentAsync(null, "", async () =>
        {
            var before = TestEnv.Web.RequestLog.Count;
            // The old Java is rejected, the java-runtime-gamma runtime is fetched through an
            // all.json request with its java made executable, and this game is ended by kill.
            await RunAsync(Options("1.20.1", java8), kill: true);
            var runtimeJava = Path.Combine(TestEnv.McDir, "runtime", "java-runtime-gamma", "bin", "java");
            Assert.True(File.GetUnixFileMode(runtimeJava).HasFlag(UnixFileMode.UserExecute));
            Assert.Contains(TestEnv.Web.RequestLog.Skip(before), r => r.Contains("java-runtime") && r.EndsWith("all.json"));
            // The one start and stop reported belong to the runtime Java. The rejected Java 8
            // never ran the game.
            Assert.Equal(new[] { true, false }, _running);

            // A runtime already in place is reused; a Java that is not there at all takes the same way.
            before = TestEnv.Web.RequestLog.Count;
            // The runtime folder from the step before is reused, so no all.json is requested.
            await RunAsync(Options("1.20.1", Path.Combine(TestEnv.McDir, "no-java", "java")));
            Assert.DoesNotContain(TestEnv.Web.RequestLog.Skip(before), r => r.EndsWith("all.json"));

            // A detected Java that meets the version comes before the runtime folder and a download.
            Directory.Delete(Path.Combine(TestEnv.McDir, "runtime"), true);
            // PATH now holds only a folder with a Java 17 script. It is picked ahead of any
            // runtime, so no runtime folder is created.
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(StandInJava("17.0.8")));
            before = TestEnv.Web.RequestLog.Count;
            await RunAsync(Options("1.20.1", java8));
            Assert.DoesNotContain(TestEnv.Web.RequestLog.Skip(before), r => r.EndsWith("all.json"));
            Assert.False(Directory.Exists(Path.Combine(TestEnv.McDir, "runtime")));
        });

        // Cancelled before the game starts: false, no process.
        _running.Clear();
        // CancelLaunch runs right after the call starts, while resources are being checked, and
        // the launch returns false.
        var launch = Launcher.LaunchAsync(Options("1.20.1", StandInJava("17.0.8"), checkResources: true), CancellationToken.None);
        Launcher.CancelLaunch();
        Assert.False(await launch);
        // A token cancelled before the call also returns false instead of throwing, and no running
        // event is raised.
        Assert.False(await Launcher.LaunchAsync(Options("1.20.1", java8), new CancellationToken(true)));
        Assert.Equal("启动已取消", _statuses[^1]);
        Assert.Empty(_running);
    }

    [Fact]
    public async Task JavaServiceFindsJavaHomeAndRuntimesWithTheirVersions()
    {
        TestEnv.Reset();
        // home is the folder two levels above the 1.8.0_51 script's bin/java.
        var home = Path.GetDirectoryName(Path.GetDirectoryName(StandInJava("1.8.0_51")))!;
        var runtime = Path.Combine(TestEnv.McDir, "runtime", "java-runtime-gamma", "bin");
        // The broken java exits 1 without printing a version.
        var broken = Path.Combine(TestEnv.McDir, "runtime", "broken", "bin");
        Directory.CreateDirectory(runtime);
        Directory.CreateDirectory(broken);
        File.Copy(StandInJava("17.0.8"), Path.Combine(runtime, "java"));
        File.Copy(Script("broken", "#!/bin/sh\nexit 1\n"), Path.Combine(broken, "java"));
        // JAVA_HOME points at home, and the runtime's bin folder is put first on PATH.
        await WithJavaEnvironmentAsync(home, runtime + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"), async () =>
        {
            var found = await JavaService.Instance.DetectAsync();
            // The reported version 1.8.0_51 is listed as 8.0.51.
            Assert.Contains(found, j => j.Path == Path.Combine(home, "bin", "java") && j.Version == "8.0.51");
            // The runtime Java can be found both on PATH and in the runtime folder, yet it is
            // listed once.
            Assert.Single(found, j => j.Path == Path.Combine(runtime, "java") && j.Version == "17.0.8");
            // A Java that fails when asked for its version is left out.
            Assert.DoesNotContain(found, j => j.Path.StartsWith(broken));
        });
    }
}
