using System.Runtime.CompilerServices;
using MelleTec.Services;
using MelleTec.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelleTec.Tests;

/// <summary>
/// One set of stand-ins for the whole run, started when the test assembly loads, before any service
/// sends a request. Tests share the app's files under the base directory, so each starts from a clean one.
/// </summary>
public static class TestEnv
{
    public static StubWeb Web { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        Web = StandIns.Start();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => StandIns.Stop();
    }

    public static string McDir => ConfigService.Instance.MinecraftDirectory;

    /// <summary>Removes the game folder, settings, config and accounts, and saves the given settings.</summary>
    public static void Reset(Action<LauncherSettings>? configure = null)
    {
        // AuthService saves accounts without awaiting, one after another; a save of its own waits its
        // turn, so the last test's saves land before the file goes.
        AuthService.Instance.SaveAsync().GetAwaiter().GetResult();
        if (Directory.Exists(McDir)) Directory.Delete(McDir, true);
        foreach (var file in new[] { ConfigService.Instance.ConfigPath, AuthService.Instance.AccountsPath })
            File.Delete(file);
        var settings = new LauncherSettings();
        configure?.Invoke(settings);
        SettingsService.Instance.SaveAsync(settings).GetAwaiter().GetResult();
        AuthService.Instance.LoadAsync().GetAwaiter().GetResult();
    }
}

/// <summary>Reports progress on the reporting thread, as it comes (Progress&lt;T&gt; would post it later).</summary>
internal sealed class SyncProgress(Action<DownloadProgress> report) : IProgress<DownloadProgress>
{
    public void Report(DownloadProgress value) => report(value);
}
