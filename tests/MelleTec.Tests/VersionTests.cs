/*
 * Builds version folders under the game directory with WriteVersion and checks
 * SelectVersionViewModel, VersionManageViewModel and LogViewModel against them. The current
 * version is read back through ConfigService. PrepareVersionsAsync resets the environment, writes
 * two vanilla versions and a Fabric version inheriting 1.20.1, and adds a folder with no json,
 * then saves the current version. UntilAsync waits on commands that finish in the background.
 * MarkingContext lets a test see on which context PropertyChanged was raised.
 */
using MelleTec.Models;
using MelleTec.Services;
using MelleTec.ViewModels;
using Microsoft.UI.Xaml;
using Xunit;

namespace MelleTec.Tests;

public class VersionTests
{
    private const string Fabric = "fabric-loader-0.15.0-1.20.1";

    /// <summary>
    /// Creates versions/id/id.json and a mods folder. Each mod file gets a few bytes, since only
    /// its name and presence matter here.
    /// </summary>
    private static void WriteVersion(string id, string json, params string[] mods)
    {
        var dir = Path.Combine(TestEnv.McDir, "versions", id);
        Directory.CreateDirectory(Path.Combine(dir, "mods"));
        File.WriteAllText(Path.Combine(dir, id + ".json"), json);
        foreach (var mod in mods) File.WriteAllText(Path.Combine(dir, "mods", mod), "mod");
    }

    /// <summary>A vanilla version, a Fabric one inheriting it with two mods, and an older vanilla one.</summary>
    private static async Task PrepareVersionsAsync(string current)
    {
        TestEnv.Reset();
        WriteVersion("1.20.1", """{"id":"1.20.1","mainClass":"net.minecraft.client.main.Main","javaVersion":{"majorVersion":17}}""");
        WriteVersion("1.19.4", """{"id":"1.19.4","mainClass":"net.minecraft.client.main.Main"}""");
        WriteVersion(Fabric, $$"""
            {"id":"{{Fabric}}","inheritsFrom":"1.20.1","mainClass":"net.fabricmc.loader.impl.launch.knot.KnotClient",
             "libraries":[{"name":"net.fabricmc:fabric-loader:0.15.0"}]}
            """, "a.jar", "b.jar", "notes.txt");
        // A folder without a json file; the listing test expects it to be left out.
        Directory.CreateDirectory(Path.Combine(TestEnv.McDir, "versions", "no-json"));
        await ConfigService.Instance.SaveAsync(new Config { GameVersion = current });
    }

    private static async Task UntilAsync(Func<bool> condition)
    {
        // 200 tries of 25 ms give about 5 s. The final Assert fails the test if the condition
        // never became true.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    private static async Task<string?> CurrentAsync() => (await ConfigService.Instance.LoadAsync()).GameVersion;

    /// <summary>Runs each posted callback on the thread pool with Inside set, as a UI thread runs its own.</summary>
    private sealed class MarkingContext : SynchronizationContext
    {
        /// <summary>
        /// ThreadStatic gives each pool thread its own flag, true only while a posted callback runs
        /// on it.
        /// </summary>
        [ThreadStatic] public static bool Inside;

        public override void Post(SendOrPostCallback d, object? state) => ThreadPool.QueueUserWorkItem(_ =>
        {
            // Installing this context on the worker makes awaits inside the callback post their
            // continuations back through Post, so later steps also run with Inside set.
            SetSynchronizationContext(this);
            Inside = true;
            try { d(state); } finally { Inside = false; }
        });
    }

    [Fact]
    public async Task SelectPageListsInstalledVersionsWithLoaderGameVersionModsAndCurrentMark()
    {
        await PrepareVersionsAsync("1.20.1");
        var vm = new SelectVersionViewModel();
        await vm.LoadAsync();

        // The folder with no json is not listed.
        Assert.Equal(new[] { "1.19.4", "1.20.1", Fabric }, vm.Versions.Select(v => v.Id));
        var fabric = vm.Versions[2];
        // ModsText counts 2 because only the two jars count, not notes.txt.
        Assert.Equal(("Fabric", "1.20.1", "2 个 Mod", Visibility.Visible), (fabric.LoaderLabel, fabric.MinecraftVersion, fabric.ModsText, fabric.ModsVisibility));
        Assert.Equal(Visibility.Collapsed, fabric.CurrentVisibility);
        var vanilla = vm.Versions[1];
        // The vanilla card hides the mods line. Only 1.20.1 shows the current mark, as
        // PrepareVersionsAsync saved it.
        Assert.Equal(("原版", "1.20.1", Visibility.Collapsed, Visibility.Visible), (vanilla.LoaderLabel, vanilla.MinecraftVersion, vanilla.ModsVisibility, vanilla.CurrentVisibility));
        Assert.EndsWith(" MB", vanilla.SizeText);
    }

    [Fact]
    public async Task SetCurrentOnTheSelectPageSavesTheSelectedCardOnly()
    {
        await PrepareVersionsAsync("1.20.1");
        var vm = new SelectVersionViewModel();
        await vm.LoadAsync();

        // With no card selected, the command only sets a status and saves nothing.
        vm.SelectCommand.Execute(null);
        Assert.Equal("请先选择一个版本", vm.Status);

        var fabric = vm.Versions.Single(v => v.Id == Fabric);
        vm.SelectCard(vm.Versions[0]);
        vm.SelectCard(fabric);
        // Selecting a second card clears the first, so one IsSelected is true. Selecting alone
        // leaves the saved current version unchanged.
        Assert.Equal(new[] { false, false, true }, vm.Versions.Select(v => v.IsSelected));
        Assert.Equal("1.20.1", await CurrentAsync());

        vm.SelectCommand.Execute(null);
        // The save finishes in the background, hence the wait until the card turns current.
        await UntilAsync(() => fabric.IsCurrent);
        Assert.Equal(Fabric, await CurrentAsync());
        Assert.Equal(new[] { false, false, true }, vm.Versions.Select(v => v.IsCurrent));
    }

    [Fact]
    public async Task DeletingOnTheSelectPageKeepsOrReplacesTheCurrentVersion()
    {
        await PrepareVersionsAsync(Fabric);
        var vm = new SelectVersionViewModel();
        await vm.LoadAsync();

        vm.SelectCard(vm.Versions.Single(v => v.Id == "1.19.4"));
        // Deleting a version that is not current leaves the current one as it was.
        await vm.DeleteAsync();
        Assert.False(Directory.Exists(Path.Combine(TestEnv.McDir, "versions", "1.19.4")));
        Assert.Equal(Fabric, await CurrentAsync());
        Assert.Equal(new[] { "1.20.1", Fabric }, vm.Versions.Select(v => v.Id));

        vm.SelectCard(vm.Versions.Single(v => v.Id == Fabric));
        // Deleting the current version makes the remaining 1.20.1 current and clears the
        // selection.
        await vm.DeleteAsync();
        Assert.Equal("1.20.1", await CurrentAsync());
        Assert.True(vm.Versions.Single().IsCurrent);
        Assert.Null(vm.SelectedVersion);
    }

    [Fact]
    public async Task ManagePageShowsTheVersionSetsItCurrentAndDeletesItLast()
    {
        TestEnv.Reset();
        WriteVersion("1.20.1", """{"id":"1.20.1","mainClass":"m","javaVersion":{"majorVersion":17}}""", "a.jar", "b.jar");
        var vm = new VersionManageViewModel();
        // The page binds the view model, so every change of a load is raised in the context that started it.
        var outside = new List<string?>();
        // Records only changes raised outside the marking context. The list is locked because
        // handlers may run on different pool threads.
        vm.PropertyChanged += (_, e) => { if (!MarkingContext.Inside) lock (outside) outside.Add(e.PropertyName); };
        var load = new TaskCompletionSource<Task>();
        // LoadAsync starts inside a posted callback, so its awaits resume through MarkingContext.
        // The callback hands back the load task itself, hence the double await below.
        new MarkingContext().Post(_ => load.SetResult(vm.LoadAsync("1.20.1")), null);
        await await load.Task;
        Assert.Empty(outside);
        // ModsText counts the two jars, and JavaText comes from the json's
        // javaVersion.majorVersion of 17.
        Assert.Equal((false, "设为当前版本", "2 个", "Java 17+"), (vm.IsCurrent, vm.SetCurrentButtonText, vm.ModsText, vm.JavaText));

        Assert.True(await vm.SetCurrentAsync());
        Assert.Equal((true, false), (vm.IsCurrent, vm.SetCurrentEnabled));
        Assert.Equal("1.20.1", await CurrentAsync());

        // The only version is the current one: deleting it leaves no current version.
        Assert.True(await vm.DeleteAsync());
        Assert.Equal("", await CurrentAsync());
        // A second delete finds no folder, returns false and sets the missing-folder status.
        Assert.False(await vm.DeleteAsync());
        Assert.Equal("版本目录不存在", vm.Status);
    }

    [Fact]
    public async Task LogPageShowsLinesLoggedBeforeAndAfterItWasMade()
    {
        var before = "日志测试：之前 " + Guid.NewGuid();
        var after = "日志测试：之后 " + Guid.NewGuid();
        LogService.Instance.Log(before);
        var vm = new LogViewModel();
        // Lines logged before the view model was made are already in Lines.
        Assert.Contains(vm.Lines, l => l.EndsWith(before));

        // Other tests' lines may be added on other threads meanwhile, so the new line is watched for as it comes.
        var added = new TaskCompletionSource();
        // New items may arrive in batches mixed with other tests' lines, so any added line ending
        // with the marker completes the wait. TrySetResult tolerates a repeat.
        vm.Lines.CollectionChanged += (_, e) => { if (e.NewItems!.Cast<string>().Any(l => l.EndsWith(after))) added.TrySetResult(); };
        LogService.Instance.Log(after);
        // WaitAsync throws a TimeoutException after 5 s if the line never arrives, failing the
        // test.
        await added.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
