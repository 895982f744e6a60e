using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MelleTec.Services;

/// <summary>模组加载器（Fabric、Forge、NeoForge、Quilt）的版本列表与安装。</summary>
public class LoaderService
{
    public static LoaderService Instance { get; } = new();

    private const string FabricMeta = "https://meta.fabricmc.net/v2";
    private const string QuiltMeta = "https://meta.quiltmc.org/v3";
    private const string ForgeMaven = "https://maven.minecraftforge.net/net/minecraftforge/forge";
    private const string NeoForgeMaven = "https://maven.neoforged.net/releases/net/neoforged/neoforge";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>某游戏版本可用的加载器版本，最新的在前；没有时为空列表。kind 为 fabric、forge、neoforge 或 quilt。</summary>
    public async Task<List<string>> GetLoaderVersionsAsync(string mc, string kind)
    {
        IEnumerable<string> versions;
        if (kind is "fabric" or "quilt")
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync($"{MetaBase(kind)}/versions/loader/{mc}"));
            versions = doc.RootElement.EnumerateArray().Select(e => e.GetProperty("loader").GetProperty("version").GetString()!).ToList();
        }
        else
        {
            var all = await GetMavenVersionsAsync(kind == "forge" ? ForgeMaven : NeoForgeMaven);
            // Forge lists "<mc>-<forge>"; NeoForge "20.4.190" is for 1.20.4 and "21.0.x" for 1.21.
            versions = kind == "forge"
                ? all.Where(v => v.StartsWith(mc + "-", StringComparison.Ordinal)).Select(v => v[(mc.Length + 1)..])
                : all.Where(v => NeoForgeGameVersion(v) == mc);
        }
        return versions.OrderByDescending(VersionNumbers, Comparer<long[]>.Create(CompareNumbers)).ToList();
    }

    /// <summary>为游戏版本 mc 安装加载器（缺少该原版时先安装），返回新版本的 ID。</summary>
    public async Task<string> InstallAsync(string mc, string kind, string loaderVersion)
    {
        var versionsDir = ConfigService.Instance.VersionsDirectory;
        if (!File.Exists(Path.Combine(versionsDir, mc, mc + ".json")))
        {
            LogService.Instance.Log($"安装加载器前先安装原版 {mc}...");
            await PackInstallService.Instance.InstallVanillaVersionAsync(mc, null, null);
        }
        var id = kind is "fabric" or "quilt"
            ? await InstallProfileAsync(mc, kind, loaderVersion)
            : await RunInstallerAsync(mc, kind, loaderVersion);
        LogService.Instance.Log($"加载器安装完成：{id}");
        return id;
    }

    /// <summary>Fabric / Quilt：保存元数据服务给出的版本 JSON（继承 mc），再下载它的库。</summary>
    private static async Task<string> InstallProfileAsync(string mc, string kind, string loaderVersion)
    {
        var json = await Http.GetStringAsync($"{MetaBase(kind)}/versions/loader/{mc}/{loaderVersion}/profile/json");
        string id;
        using (var doc = JsonDocument.Parse(json)) id = doc.RootElement.GetProperty("id").GetString()!;
        var dir = Path.Combine(ConfigService.Instance.VersionsDirectory, id);
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, id + ".json"), json);
        var version = await VersionParserService.Instance.ParseAsync(id);
        await PackInstallService.Instance.DownloadVersionFilesAsync(version, null, null);
        return id;
    }

    /// <summary>Forge / NeoForge：下载安装器，用设置中的 Java 以无界面方式安装到游戏目录，返回它写入的版本。</summary>
    private static async Task<string> RunInstallerAsync(string mc, string kind, string loaderVersion)
    {
        var url = kind == "forge"
            ? $"{ForgeMaven}/{mc}-{loaderVersion}/forge-{mc}-{loaderVersion}-installer.jar"
            : $"{NeoForgeMaven}/{loaderVersion}/neoforge-{loaderVersion}-installer.jar";
        var mcDir = ConfigService.Instance.MinecraftDirectory;
        var installer = Path.Combine(mcDir, ".melletec_cache", Path.GetFileName(url));
        if (!await DownloadService.Instance.DownloadOneAsync(new DownloadTask { Urls = [url], LocalPath = installer, DisplayName = Path.GetFileName(url) }))
            throw new IOException($"安装器下载失败：{url}");

        // The installers refuse to run without the official launcher's profile file.
        var profiles = Path.Combine(mcDir, "launcher_profiles.json");
        if (!File.Exists(profiles)) await File.WriteAllTextAsync(profiles, """{"profiles":{}}""");

        var versionsDir = ConfigService.Instance.VersionsDirectory;
        var before = Directory.GetDirectories(versionsDir).Select(Path.GetFileName).ToHashSet();
        var java = SettingsService.Instance.Load().EffectiveJavaPath;
        LogService.Instance.Log($"正在运行安装器：{java} -jar {Path.GetFileName(installer)} --installClient");
        var psi = new ProcessStartInfo(java)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = mcDir,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var arg in new[] { "-jar", installer, "--installClient", mcDir }) psi.ArgumentList.Add(arg);
        var output = new StringBuilder();
        using (var process = Process.Start(psi)!)
        {
            process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"安装器运行失败（退出码 {process.ExitCode}）：{output.ToString().Trim()}");
        }

        // A new folder under versions/ is the one the installer made; on a reinstall, the id its version.json names.
        var id = Directory.GetDirectories(versionsDir).Select(Path.GetFileName).FirstOrDefault(d => !before.Contains(d))
                 ?? ReadInstallerVersionId(installer);
        try { File.Delete(installer); } catch { }
        if (string.IsNullOrEmpty(id) || !File.Exists(Path.Combine(versionsDir, id, id + ".json")))
            throw new InvalidOperationException("安装器没有生成版本文件。");
        return id;
    }

    private static string? ReadInstallerVersionId(string installer)
    {
        try
        {
            using var zip = ZipFile.OpenRead(installer);
            using var stream = zip.GetEntry("version.json")?.Open();
            if (stream == null) return null;
            using var doc = JsonDocument.Parse(stream);
            return doc.RootElement.GetProperty("id").GetString();
        }
        catch { return null; }
    }

    private static string MetaBase(string kind) => kind == "quilt" ? QuiltMeta : FabricMeta;

    private static async Task<List<string>> GetMavenVersionsAsync(string artifactUrl)
    {
        var xml = XDocument.Parse(await Http.GetStringAsync(artifactUrl + "/maven-metadata.xml"));
        return xml.Descendants("version").Select(v => v.Value.Trim()).ToList();
    }

    /// <summary>NeoForge 版本对应的游戏版本："20.4.190" → "1.20.4"，"21.0.167" → "1.21"，"26.1.1.2-beta" → "26.1.1"，"26.2.0.3-beta" → "26.2"。</summary>
    private static string NeoForgeGameVersion(string version)
    {
        var parts = version.Split('.');
        if (parts.Length < 3) return "";
        // From Minecraft 26.1 on, builds have four numbers, "<year>.<drop>.<hotfix>.<build>".
        var (game, last) = parts.Length > 3 ? ($"{parts[0]}.{parts[1]}", parts[2]) : ($"1.{parts[0]}", parts[1]);
        return last == "0" ? game : $"{game}.{last}";
    }

    /// <summary>版本号中 "-" 或 "+" 之前的各段数字，用于排序。</summary>
    private static long[] VersionNumbers(string version) =>
        Regex.Matches(version.Split('-', '+')[0], @"\d+").Select(m => long.Parse(m.Value)).ToArray();

    private static int CompareNumbers(long[] a, long[] b)
    {
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
            if (a[i] != b[i]) return a[i].CompareTo(b[i]);
        return a.Length.CompareTo(b.Length);
    }
}
