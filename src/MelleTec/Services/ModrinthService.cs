/*
 * Talks to the Modrinth v2 HTTP API through one shared HttpClient to search projects, list a
 * project's versions, and download or install their files. Search builds a facet filter from the
 * type, game version, loader and category, then returns the cleaned hits with the reported total.
 * Version listing and the latest-version lookup both pick each version's primary file, or else its
 * first file, and skip versions without a URL or file name. Every download goes through
 * DownloadService with the expected SHA-1 and a target path checked to stay inside the folder.
 * Installation walks required dependencies recursively, sharing one visited set and summing the
 * files it downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelleTec.Services;

/// <summary>
/// Modrinth 公共 API（api.modrinth.com）访问层：搜索项目、
/// 获取项目的版本列表、下载文件。
/// </summary>
public class ModrinthService
{
    /// <summary>
    /// Shared singleton; the class keeps no per-instance state, so all callers use the same static
    /// HttpClient.
    /// </summary>
    public static ModrinthService Instance { get; } = new();

    /// <summary>
    /// One static client is reused for every request instead of creating one per call.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // The 20-second timeout covers each whole request, including reading the body, and
        // surfaces as a cancellation-style exception rather than an HTTP error.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MelleTec/0.99.1 (Minecraft launcher)");
        return client;
    }

    /// <summary>搜索项目（旧的兼容包装，内部调用分页版本）。</summary>
    public async Task<List<ModrinthProjectItem>> SearchAsync(string query, string projectType,
        string gameVersion, string loader, int limit = 20, CancellationToken ct = default)
    {
        // The total hit count is discarded; callers that page through results need
        // SearchPagedAsync instead.
        var (items, _) = await SearchPagedAsync(query, projectType, gameVersion, loader, 0, limit, null, ct);
        return items;
    }

    /// <summary>搜索项目，支持分页，返回项目列表和总结果数。category 可选，按子分类筛选
    /// （如 "decoration"=装饰、"origins"=起源）。</summary>
    public async Task<(List<ModrinthProjectItem> Items, int TotalHits)> SearchPagedAsync(string query,
        string projectType, string gameVersion, string loader, int offset, int limit = 20,
        string? category = null, CancellationToken ct = default)
    {
        // Each filter is put in its own inner array, so all of them must match. For example, type
        // "mod", version "1.20.1" and loader "fabric" with no category give
        // [["project_type:mod"],["versions:1.20.1"],["categories:fabric"]], which is then
        // URL-escaped as a whole.
        var facet = new List<string> { $"[\"project_type:{projectType}\"]" };
        if (!string.IsNullOrWhiteSpace(gameVersion))
            facet.Add($"[\"versions:{gameVersion}\"]");
        // 加载器筛选只对 mod 有意义（整合包/资源包不分加载器）
        if (projectType == "mod" && !string.IsNullOrWhiteSpace(loader))
            facet.Add($"[\"categories:{loader}\"]");
        // 子分类：按项目的 categories 筛选
        if (!string.IsNullOrWhiteSpace(category))
            facet.Add($"[\"categories:{category}\"]");

        // The query is escaped, so an empty query still forms a valid URL; limit and offset are
        // inserted unchecked and results are ranked by relevance.
        var url = "https://api.modrinth.com/v2/search?query=" + Uri.EscapeDataString(query)
            + $"&limit={limit}&offset={offset}&index=relevance"
            + "&facets=" + Uri.EscapeDataString("[" + string.Join(",", facet) + "]");
        using var resp = await Http.GetAsync(url, ct);
        // Any non-success status throws HttpRequestException here, before parsing, so callers
        // never get a partial list from an error page.
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);

        var list = new List<ModrinthProjectItem>();
        int totalHits = 0;
        using var doc = JsonDocument.Parse(json);
        // If total_hits is missing or not a 32-bit integer, the total stays 0 even when hits are
        // returned.
        if (doc.RootElement.TryGetProperty("total_hits", out var totalEl) && totalEl.TryGetInt32(out var total))
            totalHits = total;

        if (doc.RootElement.TryGetProperty("hits", out var hits))
        {
            foreach (var el in hits.EnumerateArray())
            {
                // Each hit is deserialized separately from its raw JSON; hits that give null or
                // lack a project id are dropped, so the list can be shorter than the page size.
                var item = JsonSerializer.Deserialize<ModrinthProjectItem>(el.GetRawText());
                if (item != null && !string.IsNullOrEmpty(item.ProjectId))
                {
                    item.Title = SanitizeText(item.Title);
                    item.Description = SanitizeText(item.Description);
                    list.Add(item);
                }
            }
        }
        return (list, totalHits);
    }

    /// <summary>清理文本内容，去除 HTML 标签、颜色代码等不规则内容，并 trim 空白。</summary>
    private static string? SanitizeText(string? text)
    {
        // Null and empty input come back unchanged, so callers get null rather than an empty
        // string.
        if (string.IsNullOrEmpty(text)) return text;
        // 移除 HTML 标签
        text = System.Text.RegularExpressions.Regex.Replace(text, @"<[^>]*>", "");
        // 移除 Minecraft 颜色代码（§ 符号后跟字符）
        text = System.Text.RegularExpressions.Regex.Replace(text, @"§.", "");
        // trim 首尾空白
        return text.Trim();
    }

    /// <summary>获取某项目的全部版本（已在 API 侧按 game_versions/loaders 过滤会更窄，
    /// 这里拉项目下全部版本后由调用方筛选，便于用户看到自己版本可下载的所有版本）。</summary>
    public async Task<List<ModrinthVersionItem>> GetVersionsAsync(string projectId,
        CancellationToken ct = default)
    {
        // No game version or loader filter is sent here; the caller receives every version of the
        // project and filters it.
        var url = $"https://api.modrinth.com/v2/project/{projectId}/version";
        using var resp = await Http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);

        var list = new List<ModrinthVersionItem>();
        using var doc = JsonDocument.Parse(json);
        // A non-array body, such as an error object, yields an empty list instead of an exception.
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return list;

        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // 优先 primary 文件；没有 primary 则取第一个文件。
            if (!el.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
                continue;
            // Primary-file choice: for files [A, B(primary)] B is chosen and the loop stops; for
            // [A, B] with no primary, A is kept through ??= because later files never replace it.
            JsonElement? chosen = null;
            foreach (var f in files.EnumerateArray())
            {
                if (f.TryGetProperty("primary", out var p) && p.ValueKind == JsonValueKind.True)
                {
                    chosen = f;
                    break;
                }
                chosen ??= f;
            }
            if (chosen == null) continue;

            var fileUrl = chosen.Value.TryGetProperty("url", out var u) ? u.GetString() : null;
            var fileName = chosen.Value.TryGetProperty("filename", out var n) ? n.GetString() : null;
            // Versions whose chosen file lacks a URL or file name are skipped outright, since
            // nothing could be downloaded for them.
            if (string.IsNullOrEmpty(fileUrl) || string.IsNullOrEmpty(fileName))
                continue;
            string? sha1 = null;
            if (chosen.Value.TryGetProperty("hashes", out var hashes) && hashes.TryGetProperty("sha1", out var s))
                sha1 = s.GetString();

            var gameVersions = new List<string>();
            if (el.TryGetProperty("game_versions", out var gv) && gv.ValueKind == JsonValueKind.Array)
            {
                foreach (var g in gv.EnumerateArray())
                {
                    var gameVersion = g.GetString();
                    if (!string.IsNullOrEmpty(gameVersion))
                        gameVersions.Add(gameVersion);
                }
            }

            // Missing id or version_number become empty strings, while Sha1 can stay null, in
            // which case no hash is passed on for checking.
            list.Add(new ModrinthVersionItem
            {
                Id = el.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                VersionNumber = el.TryGetProperty("version_number", out var vn) ? vn.GetString() ?? "" : "",
                GameVersions = gameVersions,
                FileName = fileName,
                FileUrl = fileUrl,
                Sha1 = sha1
            });
        }
        return list;
    }

    /// <summary>下载指定版本文件到目标文件夹（目标目录不存在则建立）。</summary>
    public async Task DownloadVersionFileAsync(ModrinthVersionItem version, string targetFolder,
        IProgress<string>? status = null, CancellationToken ct = default)
    {
        // CreateDirectory does nothing if the folder exists, so repeated downloads into the same
        // folder are fine.
        Directory.CreateDirectory(targetFolder);
        status?.Report($"正在下载 {version.FileName}...");
        var task = new DownloadTask
        {
            Urls = new List<string> { version.FileUrl },
            LocalPath = CombineInFolder(targetFolder, version.FileName),
            ExpectedSha1 = version.Sha1,
            DisplayName = version.FileName
        };
        // DownloadOneAsync reports failure by returning false, which is turned into an IOException
        // so callers only need to handle exceptions.
        var ok = await DownloadService.Instance.DownloadOneAsync(task, null, ct);
        if (!ok)
            throw new IOException($"{version.FileName} 下载失败。");
    }

    /// <summary>挑选适用当前游戏版本/加载器的最新版本并下载它的 primary 文件，
    /// 递归下载该版本声明的所有必需依赖项目，返回实际下载文件数（含依赖）。
    /// 无匹配版本时抛 InvalidOperationException。</summary>
    public async Task<int> InstallLatestAsync(ModrinthProjectItem project, string projectType,
        string targetDir, string gameVersion, string loader, IProgress<string>? status = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(targetDir);
        // The visited set is shared by the whole recursion and ignores case, so a project id
        // reached through several dependency paths is downloaded once.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return await InstallProjectRecursiveAsync(project.ProjectId, project.Title, projectType,
            targetDir, gameVersion, loader, visited, status, ct);
    }

    /// <summary>安装单个项目及其所有必需依赖（递归，visited 防环依赖）。</summary>
    private async Task<int> InstallProjectRecursiveAsync(string projectId, string displayName,
        string projectType, string targetDir, string gameVersion, string loader,
        HashSet<string> visited, IProgress<string>? status, CancellationToken ct)
    {
        // The id is recorded before any network call, so a dependency cycle back to a project
        // already in progress returns 0. Example: A requires B and C, and B requires A, giving A 1
        // + B 1 + (A 0) + C 1 = 3.
        if (!visited.Add(projectId))
            return 0; // 已处理过，跳过（防环依赖）

        // The loader filter is only applied to mods; other project types are matched on game
        // version alone.
        var version = await GetLatestVersionAsync(projectId, gameVersion, projectType == "mod" ? loader : null, ct);
        if (version == null)
            throw new InvalidOperationException($"{displayName} 没有适配 {gameVersion} 的版本。");

        status?.Report($"正在安装 {displayName}（{version.FileName}）...");
        var task = new DownloadTask
        {
            Urls = new List<string> { version.FileUrl },
            LocalPath = CombineInFolder(targetDir, version.FileName),
            ExpectedSha1 = version.Sha1,
            DisplayName = version.FileName
        };
        var ok = await DownloadService.Instance.DownloadOneAsync(task, null, ct);
        if (!ok)
            throw new IOException($"{displayName} 下载失败。");

        // Counts this project's own file; each dependency call adds its own subtree's count.
        int installed = 1;

        // 递归安装必需依赖（只装 required，optional 不装）
        foreach (var depId in version.RequiredDependencies)
        {
            // A failing dependency is logged and skipped, so the returned count can be lower than
            // the number of required dependencies; only the top-level project's failure, or a
            // cancellation, reaches the caller.
            try
            {
                // Dependencies get a short display name from the first eight characters of their
                // id, or the whole id if it is shorter; they inherit the parent's project type,
                // folder, game version and loader.
                installed += await InstallProjectRecursiveAsync(depId, "依赖 " + depId.Substring(0, Math.Min(8, depId.Length)),
                    projectType, targetDir, gameVersion, loader, visited, status, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // 单个依赖安装失败不中断主项目安装，记日志后继续
                LogService.Instance.Log($"依赖安装失败（{depId}）：{ex.Message}");
            }
        }

        return installed;
    }

    /// <summary>查询项目在某游戏版本/加载器下的最新 primary 版本信息。</summary>
    private static async Task<VersionFile?> GetLatestVersionAsync(string projectId,
        string gameVersion, string? loader, CancellationToken ct)
    {
        // Same endpoint as GetVersionsAsync, but filtered server-side by game version and loader
        // passed as URL-escaped JSON arrays, e.g. game_versions=%5B%221.20.1%22%5D.
        var url = $"https://api.modrinth.com/v2/project/{projectId}/version";
        var filters = new List<string>();
        if (!string.IsNullOrWhiteSpace(gameVersion))
            filters.Add("game_versions=" + Uri.EscapeDataString($"[\"{gameVersion}\"]"));
        if (!string.IsNullOrWhiteSpace(loader))
            filters.Add("loaders=" + Uri.EscapeDataString($"[\"{loader}\"]"));
        // With neither filter set, no query string is added and every version is considered.
        if (filters.Count > 0)
            url += "?" + string.Join("&", filters);

        using var resp = await Http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);

        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return null;

        // Returns the first version, in response order, that has a usable file; that entry is what
        // the installer treats as the latest.
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            if (!el.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
                continue;
            JsonElement? chosen = null;
            foreach (var f in files.EnumerateArray())
            {
                if (f.TryGetProperty("primary", out var p) && p.ValueKind == JsonValueKind.True)
                {
                    chosen = f;
                    break;
                }
                chosen ??= f;
            }
            if (chosen == null) continue;

            var fileUrl = chosen.Value.TryGetProperty("url", out var u) ? u.GetString() : null;
            var fileName = chosen.Value.TryGetProperty("filename", out var n) ? n.GetString() : null;
            if (string.IsNullOrEmpty(fileUrl) || string.IsNullOrEmpty(fileName))
                continue;
            string? sha1 = null;
            if (chosen.Value.TryGetProperty("hashes", out var hashes) && hashes.TryGetProperty("sha1", out var s))
                sha1 = s.GetString();

            // 解析必需依赖（dependencies 数组中 dependency_type == "required"）
            var requiredDeps = new List<string>();
            // Only entries marked required that name a project_id are kept; optional, incompatible
            // or version-only dependencies are not installed.
            if (el.TryGetProperty("dependencies", out var deps) && deps.ValueKind == JsonValueKind.Array)
            {
                foreach (var dep in deps.EnumerateArray())
                {
                    if (dep.TryGetProperty("dependency_type", out var dt) && dt.GetString() == "required"
                        && dep.TryGetProperty("project_id", out var projEl))
                    {
                        var dProjId = projEl.GetString();
                        if (!string.IsNullOrEmpty(dProjId))
                            requiredDeps.Add(dProjId);
                    }
                }
            }

            return new VersionFile(fileUrl, fileName, sha1, requiredDeps);
        }
        // Reached when the body is not an array or no version has a usable file, which the
        // installer reports as having no matching version.
        return null;
    }

    /// <summary>拼接目标文件路径，并确认结果仍位于目标文件夹之内。</summary>
    private static string CombineInFolder(string folder, string fileName)
    {
        // An empty folder is resolved against the current directory, so the containment check
        // still has a real base.
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
        var full = Path.GetFullPath(Path.Combine(baseDir, fileName));
        // A trailing separator is required so a sibling such as "/game/mods2/a.jar" does not pass
        // as inside "/game/mods".
        var prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        // A file name such as "../x.jar" resolves outside the base folder and is rejected before
        // any download starts.
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"文件名无效：{fileName}");
        // The returned path keeps the folder as the caller gave it, possibly relative; the full
        // path is used only for the check.
        return Path.Combine(folder, fileName);
    }

    /// <summary>单版本的下载文件信息（内部用）。</summary>
    private sealed record VersionFile(string FileUrl, string FileName, string? Sha1,
        List<string> RequiredDependencies);
}
