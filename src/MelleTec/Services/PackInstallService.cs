using System.IO;
using System.Text.Json;
using MelleTec.Helpers;
using MelleTec.Models;

namespace MelleTec.Services;

/// <summary>安装原版版本与整合包，并补全版本所需的游戏文件。</summary>
public class PackInstallService
{
    public static PackInstallService Instance { get; } = new();

    /// <summary>Maven 坐标 "group:artifact:version[:classifier][@ext]" 对应的相对路径。</summary>
    public static string GetMavenPath(string name)
    {
        var ext = "jar";
        var at = name.IndexOf('@');
        if (at >= 0) { ext = name[(at + 1)..]; name = name[..at]; }
        var parts = name.Split(':');
        var file = parts[1] + "-" + parts[2] + (parts.Length > 3 ? "-" + parts[3] : "") + "." + ext;
        return string.Join('/', parts[0].Replace('.', '/'), parts[1], parts[2], file);
    }

    /// <summary>
    /// 本机适用的库文件（规则允许的库本体与本系统的 natives），IsNative 表示需解压的 natives 包。
    /// </summary>
    public static List<(DownloadTask Task, bool IsNative)> GetLibraryFiles(VersionJson version, string mcDir, string source)
    {
        var result = new List<(DownloadTask, bool)>();
        var libDir = Path.Combine(mcDir, "libraries");
        foreach (var lib in version.Libraries ?? new List<MinecraftLibrary>())
        {
            // A library without rules always applies; RulesMatch answers false for an empty list.
            if (lib.Rules is { Count: > 0 } && !VersionParserService.RulesMatch(lib.Rules)) continue;
            var artifact = lib.Downloads?.Artifact;
            if (artifact != null && !string.IsNullOrEmpty(artifact.Path))
                result.Add((ToTask(artifact, libDir, source), false));
            else if (artifact == null && lib.Natives == null && !string.IsNullOrEmpty(lib.Name))
            {
                var path = GetMavenPath(lib.Name);
                var baseUrl = string.IsNullOrEmpty(lib.Url) ? "https://libraries.minecraft.net/" : lib.Url;
                result.Add((ToTask(new DownloadArtifact { Path = path, Url = baseUrl.TrimEnd('/') + "/" + path }, libDir, source), false));
            }
            if (lib.Natives != null && lib.Natives.TryGetValue(OsRule.CurrentName, out var classifier))
            {
                classifier = classifier.Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32");
                if (lib.Downloads?.Classifiers != null && lib.Downloads.Classifiers.TryGetValue(classifier, out var native))
                    result.Add((ToTask(native, libDir, source), true));
            }
        }
        return result;
    }

    /// <summary>
    /// 版本所需的全部文件：客户端 jar、库、资源索引与资源对象。资源索引缺失或损坏时先下载它以列出对象。
    /// </summary>
    public async Task<List<DownloadTask>> GetVersionFilesAsync(VersionJson version, string mcDir, string source,
        CancellationToken ct = default)
    {
        var tasks = new List<DownloadTask>();
        var jarId = string.IsNullOrWhiteSpace(version.Jar) ? version.Id : version.Jar;
        if (version.Downloads?.Client is { } client && !string.IsNullOrEmpty(client.Url))
        {
            client.Path = Path.Combine("versions", jarId, jarId + ".jar");
            tasks.Add(ToTask(client, mcDir, source));
        }
        tasks.AddRange(GetLibraryFiles(version, mcDir, source).Select(f => f.Task));

        if (version.AssetIndex is { } index && !string.IsNullOrEmpty(index.Url))
        {
            var indexTask = ToTask(new DownloadArtifact { Path = $"indexes/{index.Id}.json", Url = index.Url, Sha1 = index.Sha1, Size = index.Size },
                Path.Combine(mcDir, "assets"), source);
            if (DownloadService.NeedsDownload(indexTask) && !await DownloadService.Instance.DownloadOneAsync(indexTask, null, ct))
                throw new IOException($"资源索引下载失败：{index.Id}");
            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(indexTask.LocalPath, ct));
            foreach (var obj in doc.RootElement.GetProperty("objects").EnumerateObject())
            {
                var hash = obj.Value.GetProperty("hash").GetString()!;
                var sub = hash[..2] + "/" + hash;
                tasks.Add(ToTask(new DownloadArtifact
                {
                    Path = sub, Url = "https://resources.download.minecraft.net/" + sub, Sha1 = hash,
                    Size = obj.Value.TryGetProperty("size", out var size) ? size.GetInt64() : 0
                }, Path.Combine(mcDir, "assets", "objects"), source));
            }
        }
        return tasks;
    }

    /// <summary>
    /// 检查并下载版本缺失或校验不符的文件（下载源与并发数取自设置）；仍有失败时抛出 IOException。
    /// </summary>
    public async Task DownloadVersionFilesAsync(VersionJson version, Action<string>? onStatus,
        IProgress<DownloadProgress>? progress, CancellationToken ct = default)
    {
        var settings = SettingsService.Instance.Load();
        var mcDir = ConfigService.Instance.MinecraftDirectory;
        onStatus?.Invoke("正在检查游戏文件...");
        var files = await GetVersionFilesAsync(version, mcDir, settings.VanillaDownloadSource, ct);
        onStatus?.Invoke($"正在下载游戏文件（共 {files.Count} 个）...");
        var failed = await DownloadService.Instance.DownloadAllAsync(files, settings.DownloadThreads, progress, ct);
        if (failed.Count > 0)
            throw new IOException($"{failed.Count} 个文件下载失败，例如：{failed[0].DisplayName}");
    }

    /// <summary>
    /// 从版本清单（下载源取自设置）找到原版版本，保存 versions/&lt;id&gt;/&lt;id&gt;.json 并下载其全部游戏文件；
    /// 取消或下载失败时删除本次新建的版本文件夹，取消时抛出 OperationCanceledException。
    /// </summary>
    public async Task InstallVanillaVersionAsync(string id, Action<string>? onStatus,
        IProgress<DownloadProgress>? progress, CancellationToken ct = default)
    {
        var source = SettingsService.Instance.Load().VanillaDownloadSource;
        onStatus?.Invoke($"正在获取 {id} 的版本信息...");
        var manifest = await VanillaSourceService.GetStringWithFallbackAsync(VanillaSourceService.GetManifestUrls(source));
        var url = VanillaSourceService.FindVersionUrl(manifest, id)
                  ?? throw new InvalidOperationException($"版本清单中没有 {id}。");
        var json = await VanillaSourceService.GetStringWithFallbackAsync(VanillaSourceService.GetVersionJsonUrls(source, url));
        ct.ThrowIfCancellationRequested();
        var dir = Path.Combine(ConfigService.Instance.VersionsDirectory, id);
        var created = !Directory.Exists(dir);
        Directory.CreateDirectory(dir);
        try
        {
            await File.WriteAllTextAsync(Path.Combine(dir, id + ".json"), json, ct);
            var version = await VersionParserService.Instance.ParseAsync(id);
            await DownloadVersionFilesAsync(version, onStatus, progress, ct);
        }
        catch when (created)
        {
            Directory.Delete(dir, true);
            throw;
        }
        onStatus?.Invoke($"{id} 安装完成。");
        LogService.Instance.Log($"原版 {id} 的游戏文件已就绪。");
    }

    private const string PackMarkerFile = "melletec-pack.json";

    /// <summary>版本文件夹中有整合包标记（由整合包安装）。</summary>
    public static bool HasPackMarker(string mcDir, string versionId) =>
        !string.IsNullOrEmpty(versionId) && File.Exists(Path.Combine(mcDir, "versions", versionId, PackMarkerFile));

    /// <summary>在版本文件夹中写入整合包标记（记录整合包名称）。</summary>
    public static void WritePackMarker(string mcDir, string versionId, string title)
    {
        var dir = Path.Combine(mcDir, "versions", versionId);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, PackMarkerFile), JsonSerializer.Serialize(new { title }, JsonHelper.Options));
    }

    /// <summary>
    /// 解压目录（根目录或其中的 .minecraft）恰有一个版本文件夹且另有模组、配置等内容时，按整合包安装为独立版本：
    /// 版本文件夹复制到 versions/&lt;id&gt;，其余内容放进该版本文件夹，libraries 与 assets 合并到游戏目录，
    /// 缺少的原版基础版本随即安装；写入整合包标记并返回版本 ID。不是整合包时返回空串。
    /// </summary>
    public async Task<string> TryInstallPackAsync(string extractDir, string title)
    {
        var root = Directory.Exists(Path.Combine(extractDir, ".minecraft")) ? Path.Combine(extractDir, ".minecraft") : extractDir;
        var versionsDir = Path.Combine(root, "versions");
        var versionDirs = Directory.Exists(versionsDir)
            ? Directory.GetDirectories(versionsDir).Where(d => File.Exists(Path.Combine(d, Path.GetFileName(d) + ".json"))).ToList()
            : new List<string>();
        var shared = new[] { "versions", "libraries", "assets" };
        var content = Directory.EnumerateFileSystemEntries(root)
            .Where(e => !shared.Contains(Path.GetFileName(e), StringComparer.OrdinalIgnoreCase)).ToList();
        // Without content of its own to keep apart, an archive is simply merged into .minecraft by the caller.
        if (versionDirs.Count != 1 || content.Count == 0) return "";

        var id = Path.GetFileName(versionDirs[0]);
        var mcDir = ConfigService.Instance.MinecraftDirectory;
        var target = Path.Combine(mcDir, "versions", id);
        CopyInto(versionDirs[0], target);
        foreach (var entry in content)
            CopyInto(entry, Path.Combine(target, Path.GetFileName(entry)));
        foreach (var dir in shared.Skip(1).Select(d => Path.Combine(root, d)).Where(Directory.Exists))
            CopyInto(dir, Path.Combine(mcDir, Path.GetFileName(dir)));
        WritePackMarker(mcDir, id, title);
        LogService.Instance.Log($"整合包“{title}”已安装为独立版本：{id}");

        var parent = (await JsonHelper.DeserializeFromFileAsync<VersionJson>(Path.Combine(target, id + ".json")))?.InheritsFrom;
        if (!string.IsNullOrWhiteSpace(parent) && !File.Exists(Path.Combine(mcDir, "versions", parent, parent + ".json")))
        {
            LogService.Instance.Log($"整合包需要原版 {parent}，正在安装...");
            await InstallVanillaVersionAsync(parent, null, null);
        }
        return id;
    }

    /// <summary>复制文件或整个文件夹（覆盖同名文件）。</summary>
    private static void CopyInto(string source, string dest)
    {
        if (File.Exists(source))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(source, dest, true);
            return;
        }
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            CopyInto(file, Path.Combine(dest, Path.GetRelativePath(source, file)));
    }

    private static DownloadTask ToTask(DownloadArtifact artifact, string root, string source) => new()
    {
        Urls = VanillaSourceService.GetDownloadUrls(source, artifact.Url ?? ""),
        LocalPath = Path.Combine(root, artifact.Path!.Replace('/', Path.DirectorySeparatorChar)),
        ExpectedSha1 = artifact.Sha1,
        Size = artifact.Size,
        DisplayName = Path.GetFileName(artifact.Path!)
    };
}
