using System.IO;
using System.Net.Http;
using System.Text.Json;
using MelleTec.Models;

namespace MelleTec.Services;

/// <summary>
/// Downloads and installs game version packages from built-in and user-configured download URLs.
/// </summary>
public class VersionDownloadService
{
    /// <summary>
    /// Built-in hardcoded downloadable versions — shown to every user.
    /// </summary>
    private static readonly BuiltInDownloadEntry[] BuiltInDownloadUrls =
    [
        new("https://downloads.example/releases/0.0.0.0.0.0.0.1/26.2_By_PackAuthor.zip",
            "PackAuthor的整合包 (26.2)", "26.2", "26.2-fabric-0.19.5", false, "由 PackAuthor 制作与维护。"),
        new(Url: "", Title: "1.20.1", Id: "1.20.1", IsVanilla: true, Note: "Mojang 官方原版。"),
        new(Url: "", Title: "1.20.4", Id: "1.20.4", IsVanilla: true, Note: "Mojang 官方原版。"),
        new(Url: "", Title: "1.21.11", Id: "1.21.11", IsVanilla: true, Note: "Mojang 官方原版。"),
        new(Url: "", Title: "26.2", Id: "26.2", IsVanilla: true, Note: "Mojang 官方原版。"),
        new(Url: "", Title: "26.3", Id: "26.3", IsVanilla: true, Note: "Mojang 官方原版。")
    ];

    /// <summary>
    /// Placeholder entries shown when no download URLs are configured.
    /// </summary>
    private static readonly (string Id, string Build)[] PlaceholderVersions =
        [("1.20.1", ""), ("26.2", ""), ("1.21.11", "")];

    /// <summary>
    /// Gets the list of versions that can be downloaded.
    /// Parses configured URLs and derives version IDs; detects already-installed versions.
    /// </summary>
    public async Task<List<DownloadableVersion>> GetVersionListAsync()
    {
        var result = new List<DownloadableVersion>();

        var mcDir = ConfigService.Instance.MinecraftDirectory;
        var versionsDir = Path.Combine(mcDir, "versions");
        var installed = Directory.Exists(versionsDir)
            ? Directory.GetDirectories(versionsDir).Select(d => Path.GetFileName(d) ?? "").ToHashSet()
            : new HashSet<string>();

        // Attempt to parse configured URLs
        var urls = ParseDownloadUrls();

        if (urls.Count == 0)
        {
            // No URLs configured — show placeholders
            foreach (var (id, build) in PlaceholderVersions)
            {
                result.Add(new DownloadableVersion
                {
                    Id = id,
                    Build = build,
                    Note = "等待配置下载地址",
                    Installed = installed.Contains(id)
                });
            }
            return result;

        }
        // First add the non-vanilla entries
        foreach (var entry in urls.Where(e => !e.IsVanilla))
        {
            var id = string.IsNullOrEmpty(entry.Id) ? DeriveVersionId(entry.Url) : entry.Id;
            result.Add(new DownloadableVersion
            {
                Id = id,
                Title = entry.Title,
                DownloadUrl = entry.Url,
                Note = entry.Note,
                Installed = IsEntryInstalled(mcDir, installed, id, entry.InstalledVersionId)
            });
        }

        // Determine vanilla manifest source: user override or default BMCLAPI
        var userSettings = SettingsService.Instance.Load();
        // Any value other than "mojang", including null, selects bmclapi.
        var vanillaSource = userSettings.VanillaDownloadSource == "mojang" ? "mojang" : "bmclapi";

        // Then fetch and add vanilla versions from the version manifest
        try
        {
            // Any failure here, whether network, bad JSON or a missing "versions" property from
            // GetProperty, falls into the catch. The built-in vanilla entries are listed only in
            // that case.
            var manifestJson = await VanillaSourceService.GetStringWithFallbackAsync(
                VanillaSourceService.GetManifestUrls(vanillaSource));
            using var doc = JsonDocument.Parse(manifestJson);
            var versionsElement = doc.RootElement.GetProperty("versions");
            foreach (var v in versionsElement.EnumerateArray())
            {
                var vid = v.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                if (string.IsNullOrEmpty(vid)) continue;
                var type = v.TryGetProperty("type", out var typeEl) ? typeEl.GetString() ?? "" : "";
                var note = "";
                // If releaseTime is missing or unparseable, the note stays empty and the version
                // is still listed.
                if (v.TryGetProperty("releaseTime", out var releaseTimeEl) &&
                    DateTime.TryParse(releaseTimeEl.GetString(), out var releaseTime))
                {
                    note = releaseTime.ToString("yyyy-MM-dd");
                }
                result.Add(new DownloadableVersion
                {
                    Id = vid,
                    Title = vid,
                    DownloadUrl = $"vanilla://{vid}",
                    VersionType = type,
                    Note = note,
                    Installed = installed.Contains(vid)
                });
            }
        }
        catch (Exception ex)
        {
            LogService.Instance.Log($"获取官方版本清单失败，使用内置版本列表：{ex.Message}");
            foreach (var entry in urls.Where(e => e.IsVanilla))
            {
                // Built-in vanilla entries without an Id are skipped.
                var vanillaId = entry.Id ?? "";
                if (!string.IsNullOrEmpty(vanillaId))
                {
                    result.Add(new DownloadableVersion
                    {
                        Id = vanillaId,
                        Title = entry.Title,
                        DownloadUrl = $"vanilla://{vanillaId}",
                        Note = entry.Note,
                        Installed = installed.Contains(vanillaId)
                    });
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Checks if a downloadable entry is installed (marker-aware).
    /// </summary>
    private static bool IsEntryInstalled(string mcDir, HashSet<string> installedDirs, string baseId, string? installedVersionId)
    {
        // Check known installed version ID
        if (PackInstallService.HasPackMarker(mcDir, installedVersionId ?? ""))
            return true;

        // Check versions/{baseId}-* with marker
        var prefix = baseId + "-";
        // A pack counts as installed only when a pack marker exists. A bare directory is not
        // enough. With baseId "26.2", the folder "26.2-fabric-0.19.5" matches only if it carries a
        // marker.
        return installedDirs.Any(d =>
            d.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
            PackInstallService.HasPackMarker(mcDir, d));
    }

    /// <summary>
    /// Downloads and installs the specified version package.
    /// </summary>
    public async Task DownloadVersionAsync(DownloadableVersion version,
        IProgress<DownloadProgress>? progress = null, CancellationToken? cancellationToken = default,
        Action<string>? onStatus = null)
    {
        if (!version.CanDownload)
            throw new InvalidOperationException("该版本暂不可下载。");

        // Vanilla branch: route to PackInstallService for official manifest install
        if (version.DownloadUrl.StartsWith("vanilla://", StringComparison.OrdinalIgnoreCase))
        {
            await PackInstallService.Instance.InstallVanillaVersionAsync(version.Id, onStatus, progress, cancellationToken ?? default);
            // The installed version becomes the current version in the saved config.
            var vanillaCfg = await ConfigService.Instance.LoadAsync();
            vanillaCfg.GameVersion = version.Id;
            await ConfigService.Instance.SaveAsync(vanillaCfg);
            LogService.Instance.Log($"原版 {version.Id} 安装完成，已设为当前版本。");
            return;
        }

        // Apply mirror to download URLs
        var settings = SettingsService.Instance.Load();
        var mirroredUrl = NetworkService.ApplyMirror(version.DownloadUrl, settings.DownloadSource);

        var mcDir = ConfigService.Instance.MinecraftDirectory;
        Directory.CreateDirectory(mcDir);

        // Determine file name from URL
        var fileName = GetUrlFileName(version.DownloadUrl);
        if (string.IsNullOrEmpty(fileName))
            fileName = version.Id + ".zip";
        if (!fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            fileName += ".zip";

        // Both the download cache and the extraction folder live inside the game directory.
        var downloadDir = Path.Combine(mcDir, ".melletec_cache");
        var zipPath = Path.Combine(downloadDir, fileName);
        Directory.CreateDirectory(downloadDir);

        // Download (use mirrored URL for actual download)
        LogService.Instance.Log($"开始下载：{mirroredUrl}");
        // The mirrored URL is listed before the original one.
        var task = new DownloadTask
        {
            Urls = [mirroredUrl, version.DownloadUrl],
            LocalPath = zipPath,
            DisplayName = fileName
        };
        var ok = await DownloadService.Instance.DownloadOneAsync(task, progress, cancellationToken);
        if (!ok)
            throw new InvalidOperationException($"下载失败：{fileName}");

        // Extract to a temp dir
        var extractDir = Path.Combine(mcDir, ".melletec_install");
        // Wiped before every install so that leftovers from an earlier package are not installed
        // along with this one.
        if (Directory.Exists(extractDir))
            Directory.Delete(extractDir, true);
        Directory.CreateDirectory(extractDir);

        var method = await SevenZipService.Instance.ExtractAsync(zipPath, extractDir);
        // The archive is removed right after extraction and any error is ignored. The cache
        // directory is deleted only when empty.
        try { File.Delete(zipPath); } catch { }
        try
        {
            if (Directory.Exists(downloadDir) &&
                !Directory.EnumerateFileSystemEntries(downloadDir).Any())
                Directory.Delete(downloadDir);
        }
        catch { }

        // Try pack-style install first (isolated versions dir + mods)
        var packVersion = await PackInstallService.Instance.TryInstallPackAsync(
            extractDir, version.Title);
        // A pack install takes precedence. An empty result means the archive is not a pack and is
        // merged into .minecraft instead.
        if (!string.IsNullOrEmpty(packVersion))
        {
            try { Directory.Delete(extractDir, true); } catch { }
            var packCfg = await ConfigService.Instance.LoadAsync();
            packCfg.GameVersion = packVersion;
            await ConfigService.Instance.SaveAsync(packCfg);
            LogService.Instance.Log($"整合包安装完成，已设为当前版本：{packVersion}");
            return;
        }

        // Otherwise merge extracted content into .minecraft
        MergeIntoMinecraft(extractDir, mcDir);
        try { Directory.Delete(extractDir, true); } catch { }

        LogService.Instance.Log($"版本包解压完成（{method}），文件已合并到 .minecraft。");

        // Detection runs after the merge. The marker is written so the detected version is
        // recognised as an installed pack.
        var auto = ConfigService.Instance.AutoDetectVersion();
        var cfg = await ConfigService.Instance.LoadAsync();
        if (auto != null)
        {
            cfg.GameVersion = auto;
            await ConfigService.Instance.SaveAsync(cfg);
            PackInstallService.WritePackMarker(mcDir, auto, version.Title);
            LogService.Instance.Log($"已自动识别版本：{auto}");
        }
        else
        {
            LogService.Instance.Log("警告：未在 versions 目录识别到版本，请检查压缩包内容。");
        }
    }

    /// <summary>
    /// Parses download URLs from configured settings and appends the built-in entries.
    /// The config format is a list of URLs separated by semicolons, commas or line breaks.
    /// </summary>
    private static List<BuiltInDownloadEntry> ParseDownloadUrls()
    {
        var entries = new List<BuiltInDownloadEntry>();

        // User-configured URLs
        var rawUrls = SettingsService.Instance.Load().VersionDownloadUrls ?? "";
        if (!string.IsNullOrWhiteSpace(rawUrls))
        {
            entries.AddRange(rawUrls
                .Split([';', '；', ',', '，', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                             s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                .Select(u => new BuiltInDownloadEntry(u, "")));
        }

        // Always include built-in entries
        entries.AddRange(BuiltInDownloadUrls);

        return entries.DistinctBy(e => e.IsVanilla ? $"vanilla://{e.Id}" : e.Url).ToList();
    }

    /// <summary>
    /// Derives a version ID from a download URL's filename.
    /// e.g. "https://example.com/MyPack-1.20.1.zip" → "MyPack-1.20.1"
    /// </summary>
    private static string DeriveVersionId(string url)
    {
        var filename = GetUrlFileName(url);
        if (!string.IsNullOrEmpty(filename))
            return Path.GetFileNameWithoutExtension(filename);

        var lastPart = url.TrimEnd('/').Split('/').Last();
        if (!string.IsNullOrWhiteSpace(lastPart))
            return lastPart;
        return "未知版本";
    }

    /// <summary>
    /// Extracts the filename from a URL, stripping query parameters.
    /// </summary>
    private static string? GetUrlFileName(string url)
    {
        try
        {
            var path = url;
            var q = path.IndexOf('?');
            // The query is stripped before taking the last path segment, so "a.zip?t=1" yields
            // "a.zip".
            if (q >= 0) path = path[..q];
            var fragment = path.TrimEnd('/').Split('/').LastOrDefault();
            // Percent-escapes are decoded, so "%20" becomes a space. Any exception results in
            // null.
            return string.IsNullOrWhiteSpace(fragment) ? null : Uri.UnescapeDataString(fragment);
        }
        catch { return null; }
    }

    /// <summary>
    /// Merges extracted version content into the .minecraft directory,
    /// looking for a .minecraft subfolder inside the extracted content.
    /// </summary>
    private static void MergeIntoMinecraft(string sourceDir, string mcDir)
    {
        // If source contains .minecraft subfolder, use that as root
        var sourceMc = sourceDir;
        var innerMc = Path.Combine(sourceDir, ".minecraft");
        // When the archive wraps its content in a .minecraft folder, that folder's contents are
        // merged, not the folder itself. For example, "x/.minecraft/versions/a" lands in
        // "{mcDir}/versions/a".
        if (Directory.Exists(innerMc))
            sourceMc = innerMc;

        // Create directories first, then copy files with overwrite
        foreach (var dir in Directory.GetDirectories(sourceMc, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceMc, dir);
            // Directories are created first so that empty directories in the package are
            // reproduced too.
            Directory.CreateDirectory(Path.Combine(mcDir, relative));
        }

        foreach (var file in Directory.GetFiles(sourceMc, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceMc, file);
            var destFile = Path.Combine(mcDir, relative);
            var destDir = Path.GetDirectoryName(destFile);
            if (!string.IsNullOrEmpty(destDir))
                Directory.CreateDirectory(destDir);
            // Existing files in the game folder are overwritten.
            File.Copy(file, destFile, overwrite: true);
        }
    }

    public static VersionDownloadService Instance { get; } = new();

    private sealed record BuiltInDownloadEntry(
        string Url,
        string Title,
        string? Id = null,
        string? InstalledVersionId = null,
        bool IsVanilla = false,
        string Note = "");
}
