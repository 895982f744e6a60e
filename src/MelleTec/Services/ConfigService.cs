using System.IO;
using System.Text.Json;
using MelleTec.Helpers;
using MelleTec.Models;

namespace MelleTec.Services;

/// <summary>游戏目录与启动器配置（config.json：当前版本）。</summary>
public class ConfigService
{
    public static ConfigService Instance { get; } = new();

    public string ConfigPath => Path.Combine(AppContext.BaseDirectory, "config.json");

    /// <summary>游戏目录：程序目录下的 .minecraft。</summary>
    public string MinecraftDirectory => Path.Combine(AppContext.BaseDirectory, ".minecraft");

    public string VersionsDirectory => Path.Combine(MinecraftDirectory, "versions");

    public async Task<Config> LoadAsync()
    {
        if (!File.Exists(ConfigPath)) return new Config();
        return await JsonHelper.DeserializeFromFileAsync<Config>(ConfigPath) ?? new Config();
    }

    public Task SaveAsync(Config config) => JsonHelper.SerializeToFileAsync(ConfigPath, config);

    public bool IsMinecraftDirectoryValid() => Directory.Exists(MinecraftDirectory);

    /// <summary>已安装的版本：versions 下含同名 JSON 的文件夹，按名称排序。</summary>
    public List<string> GetInstalledVersions()
    {
        if (!Directory.Exists(VersionsDirectory)) return new List<string>();
        return Directory.GetDirectories(VersionsDirectory)
            .Select(Path.GetFileName)
            .Where(id => !string.IsNullOrEmpty(id) && File.Exists(Path.Combine(VersionsDirectory, id, id + ".json")))
            .Select(id => id!)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>版本使用的加载器（Fabric / Forge / NeoForge / Quilt / 原版），由版本 JSON 的主类和库判断。</summary>
    public string GetVersionLoaderLabel(string version)
    {
        var text = ReadVersionJsonText(version).ToLowerInvariant();
        // NeoForge's libraries also mention forge, and Quilt's name Fabric's intermediary, so both are checked first.
        if (text.Contains("net.neoforged")) return "NeoForge";
        if (text.Contains("org.quiltmc")) return "Quilt";
        if (text.Contains("net.fabricmc")) return "Fabric";
        if (text.Contains("net.minecraftforge")) return "Forge";
        return "原版";
    }

    /// <summary>版本对应的 Minecraft 版本号：继承的基础版本，否则为 JSON 中的 id，读不到时为文件夹名。</summary>
    public string GetVersionMinecraftVersion(string version)
    {
        try
        {
            using var doc = JsonDocument.Parse(ReadVersionJsonText(version));
            foreach (var key in new[] { "inheritsFrom", "clientVersion", "id" })
                if (doc.RootElement.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(el.GetString()))
                    return el.GetString()!;
        }
        catch { }
        return version;
    }

    /// <summary>识别 versions 中最近写入的版本文件夹（合并整合包文件后使用）；没有版本时为 null。</summary>
    public string? AutoDetectVersion() =>
        // The folder's time, not the JSON's: a copied file keeps the archive's old timestamp.
        GetInstalledVersions()
            .OrderByDescending(id => Directory.GetLastWriteTimeUtc(Path.Combine(VersionsDirectory, id)))
            .FirstOrDefault();

    private string ReadVersionJsonText(string version)
    {
        var path = Path.Combine(VersionsDirectory, version, version + ".json");
        try { return File.Exists(path) ? File.ReadAllText(path) : "{}"; }
        catch { return "{}"; }
    }
}
