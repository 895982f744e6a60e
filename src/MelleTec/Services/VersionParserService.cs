/*
 * Loads a Minecraft version JSON from the versions folder under the configured game directory and
 * resolves its inheritsFrom chain into one merged object. ParseAsync starts LoadMergedAsync with
 * an empty visited set. Each level reads its own file through LoadRawAsync, recurses into the
 * parent first, then folds the fully merged parent into the child through MergeVersion and
 * MergeArguments, so values the child already sets win. ParseArgumentItem and RulesMatch are
 * standalone helpers that turn argument entries into values and rule lists into an on/off
 * decision.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using MelleTec.Helpers;
using MelleTec.Models;

namespace MelleTec.Services;

/// <summary>
/// 解析 Minecraft 版本 JSON 文件（兼容原版 / 组合版），返回结构化的 <see cref="VersionJson"/>。
/// </summary>
public class VersionParserService
{
  /// <summary>
  /// Shared instance; the class keeps no fields, so one instance serves every caller.
  /// </summary>
  public static VersionParserService Instance { get; } = new();

  /// <summary>
  /// 解析指定版本的 JSON 文件，返回合并后的 <see cref="VersionJson"/>。
  /// 如果版本通过 inheritsFrom 继承自其他版本，会递归合并父版本信息。
  /// </summary>
  /// <param name="version">版本目录名，如 "1.20.1"、"1.20.1-forge"、"fabric-loader-0.15.11-1.20.1"</param>
  /// <returns>解析后的 VersionJson 对象（已合并所有继承链）</returns>
  /// <exception cref="DirectoryNotFoundException">找不到 .minecraft 目录或版本目录</exception>
  /// <exception cref="FileNotFoundException">版本目录下找不到 JSON 文件 / 缺少父版本</exception>
  /// <exception cref="FormatException">JSON 格式不是有效的 Minecraft 版本格式 / 存在继承循环</exception>
  public async Task<VersionJson> ParseAsync(string version)
  {
    // A fresh case-insensitive set per call, so loop detection covers only this parse's chain.
    return await LoadMergedAsync(version, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
  }

  private async Task<VersionJson> LoadMergedAsync(string version, HashSet<string> visited)
  {
    // Add returns false when a name, ignoring case, was already visited, e.g. A → B → a throws on
    // reaching a.
    if (!visited.Add(version))
      throw new FormatException($"版本继承出现循环：{string.Join(" → ", visited)}");

    var child = await LoadRawAsync(version);
    // A version naming itself as its parent is treated as having no parent rather than as a loop.
    if (string.IsNullOrWhiteSpace(child.InheritsFrom)
        || string.Equals(child.InheritsFrom, version, StringComparison.OrdinalIgnoreCase))
      return child;

    var parentVersion = child.InheritsFrom.Trim();
    var parentDir = Path.Combine(ConfigService.Instance.MinecraftDirectory, "versions", parentVersion);
    // Checked here so a missing parent gives an install hint instead of LoadRawAsync's generic
    // missing-directory error.
    if (!Directory.Exists(parentDir))
      throw new FileNotFoundException(
          $"版本 \"{version}\" 依赖基础版本 \"{parentVersion}\"，但本地未安装。\n" +
          $"请重新安装该整合包，或先安装原版 {parentVersion}。\n" +
          $"缺失目录：{parentDir}");

    LogService.Instance.Log($"版本 \"{version}\" 继承自 \"{parentVersion}\"，正在合并版本信息...");
    // The parent is merged fully before this level, so fallbacks come from the whole chain;
    // recursion depth equals chain length.
    var parent = await LoadMergedAsync(parentVersion, visited);
    // The child is changed in place and returned as the merged result.
    MergeVersion(parent, child);
    return child;
  }

  private static void MergeVersion(VersionJson parent, VersionJson child)
  {
    // libraries：子版本库在前（同名库以子版本为准），父版本库在后
    if (parent.Libraries is { Count: > 0 })
    {
      // Child libraries go in first, so a parent library with the same key is dropped; if the
      // parent has none, the child list is left as is.
      var merged = new List<MinecraftLibrary>();
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      void AddLibs(IEnumerable<MinecraftLibrary> libs)
      {
        foreach (var lib in libs)
        {
          // A nameless library is keyed by its artifact path; with no path, a new GUID makes the
          // key unique, so it is always kept.
          var key = string.IsNullOrWhiteSpace(lib.Name)
              ? lib.Downloads?.Artifact?.Path ?? Guid.NewGuid().ToString("N")
              : lib.Name;
          if (seen.Add(key))
            merged.Add(lib);
        }
      }
      if (child.Libraries is { Count: > 0 })
        AddLibs(child.Libraries);
      AddLibs(parent.Libraries);
      child.Libraries = merged;
    }

    // Needed before MergeArguments: its own ??= replaces only its local parameter, so its lists
    // reach the version only if child.Arguments already exists.
    if (parent.Arguments != null)
      child.Arguments ??= new Arguments();
    MergeArguments(parent.Arguments, child.Arguments);

    if (string.IsNullOrWhiteSpace(child.MainClass))
      child.MainClass = parent.MainClass;
    if (string.IsNullOrWhiteSpace(child.MinecraftArguments))
      child.MinecraftArguments = parent.MinecraftArguments;
    if (string.IsNullOrWhiteSpace(child.Assets))
      child.Assets = parent.Assets;
    if (child.AssetIndex == null)
      child.AssetIndex = parent.AssetIndex;
    if (child.Downloads == null)
      child.Downloads = parent.Downloads;
    if (child.JavaVersion == null)
      child.JavaVersion = parent.JavaVersion;
    // With no jar of its own, the child runs the parent's jar, or the parent's Id, e.g. a loader
    // version inheriting "1.20.1" gets "1.20.1".
    if (string.IsNullOrWhiteSpace(child.Jar))
      child.Jar = string.IsNullOrWhiteSpace(parent.Jar) ? parent.Id : parent.Jar;
  }

  private static void MergeArguments(Arguments? parent, Arguments? child)
  {
    if (parent == null)
      return;

    child ??= new Arguments();
    if (parent.Jvm is { Count: > 0 })
    {
      child.Jvm ??= new List<JsonElement>();
      // Parent entries come first, then the child's, with no removal of duplicates: parent [a, b]
      // and child [c] give [a, b, c].
      child.Jvm = parent.Jvm.Concat(child.Jvm).ToList();
    }
    if (parent.Game is { Count: > 0 })
    {
      child.Game ??= new List<JsonElement>();
      child.Game = parent.Game.Concat(child.Game).ToList();
    }
    if (parent.DefaultUserJvm is { Count: > 0 })
    {
      child.DefaultUserJvm ??= new List<JsonElement>();
      child.DefaultUserJvm = parent.DefaultUserJvm.Concat(child.DefaultUserJvm).ToList();
    }
  }

  /// <summary>
  /// Reads one version's file without following inheritsFrom, throwing at the first missing
  /// directory or file or invalid content.
  /// </summary>
  private async Task<VersionJson> LoadRawAsync(string version)
  {
    var minecraftDir = ConfigService.Instance.MinecraftDirectory;

    if (!Directory.Exists(minecraftDir))
      throw new DirectoryNotFoundException($"未找到 .minecraft 目录：{minecraftDir}");

    var versionDir = Path.Combine(minecraftDir, "versions", version);

    if (!Directory.Exists(versionDir))
      throw new DirectoryNotFoundException($"未找到版本目录：{versionDir}");

    // 优先使用同名 JSON（version/version.json）
    var jsonPath = Path.Combine(versionDir, version + ".json");
    if (!File.Exists(jsonPath))
    {
      // 回退：扫描目录下所有 .json 文件，取第一个含 mainClass 或 inheritsFrom 字段的
      var candidates = Directory.GetFiles(versionDir, "*.json", SearchOption.TopDirectoryOnly);
      if (candidates.Length == 0)
        throw new FileNotFoundException($"版本目录下未找到任何 JSON 文件：{versionDir}");

      jsonPath = "";
      foreach (var candidate in candidates)
      {
        // Parse errors are swallowed so one broken file does not stop the scan.
        try
        {
          var probe = await JsonHelper.DeserializeFromFileAsync<VersionJson>(candidate);
          if (probe != null && (!string.IsNullOrWhiteSpace(probe.MainClass)
                                || !string.IsNullOrWhiteSpace(probe.InheritsFrom)))
          {
            jsonPath = candidate;
            LogService.Instance.Log($"未找到 {version}.json，自动识别版本文件：{Path.GetFileName(candidate)}");
            break;
          }
        }
        catch (Exception)
        {
          // 无法解析的候选文件跳过
        }
      }

      if (string.IsNullOrEmpty(jsonPath))
        throw new FileNotFoundException($"版本目录下未找到有效的版本 JSON（含 mainClass 字段）：{versionDir}");
    }

    VersionJson versionJson;
    try
    {
      // The chosen file is read again even if it was probed; any failure becomes a FormatException
      // holding the original as inner exception.
      versionJson = await JsonHelper.DeserializeFromFileAsync<VersionJson>(jsonPath);
    }
    catch (Exception ex)
    {
      throw new FormatException($"版本文件解析失败：{jsonPath}\n{ex.Message}", ex);
    }

    if (versionJson == null)
      throw new FormatException($"版本文件内容为空：{jsonPath}");

    // 继承版本由上层 MergeVersion 补全 mainClass
    if (string.IsNullOrWhiteSpace(versionJson.MainClass)
        && string.IsNullOrWhiteSpace(versionJson.InheritsFrom))
      throw new FormatException($"版本文件缺少 mainClass 字段：{jsonPath}");

    // Records where the file was actually found, which may differ from version.json after the
    // fallback scan.
    versionJson.ResolvedJsonPath = jsonPath;
    versionJson.ResolvedVersionDir = versionDir;
    return versionJson;
  }

  // ─────────────────────────────────────────
  //  工具方法
  // ─────────────────────────────────────────

  /// <summary>
  /// 解析单条 Arguments 项（可能是字符串，也可能是带 rules 的对象）
  /// </summary>
  public static ArgumentItem ParseArgumentItem(JsonElement element)
  {
    // A string element gives one value and no rules; an object gives its rules and value; any
    // other kind returns an empty item.
    var item = new ArgumentItem();

    if (element.ValueKind == JsonValueKind.String)
    {
      item.Values.Add(element.GetString() ?? "");
      return item;
    }

    if (element.ValueKind != JsonValueKind.Object)
      return item;

    // 解析 rules
    if (element.TryGetProperty("rules", out var rulesEl) && rulesEl.ValueKind == JsonValueKind.Array)
    {
      foreach (var ruleEl in rulesEl.EnumerateArray())
      {
        // Each rule is deserialized from its raw text with case-insensitive property names.
        var rule = JsonSerializer.Deserialize<LibraryRule>(
            ruleEl.GetRawText(),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (rule != null)
          item.Rules.Add(rule);
      }
    }

    // 解析 value（可能是字符串或数组）
    if (element.TryGetProperty("value", out var valueEl))
    {
      if (valueEl.ValueKind == JsonValueKind.String)
      {
        item.Values.Add(valueEl.GetString() ?? "");
      }
      else if (valueEl.ValueKind == JsonValueKind.Array)
      {
        foreach (var v in valueEl.EnumerateArray())
        {
          // Non-string entries inside a value array are skipped.
          if (v.ValueKind == JsonValueKind.String)
            item.Values.Add(v.GetString() ?? "");
        }
      }
    }

    return item;
  }

  /// <summary>
  /// 判断一组 rules 是否允许当前平台（决定某个库/参数是否启用）
  /// </summary>
  public static bool RulesMatch(IEnumerable<LibraryRule> rules)
  {
    // A null list means no restriction; an empty list returns false, because hasRule stays false.
    if (rules == null)
      return true;

    bool allowed = false;
    bool hasRule = false;

    foreach (var rule in rules)
    {
      // Each matching rule overwrites the result, so the last match decides: allow then disallow,
      // both matching, give false.
      if (rule.IsMatch())
      {
        hasRule = true;
        // A null action or anything but "allow" counts as disallow.
        allowed = rule.Action?.Equals("allow", StringComparison.OrdinalIgnoreCase) == true;
      }
    }

    return hasRule && allowed;
  }
}
