using System.IO;
using System.Text.Json.Serialization;
using MelleTec.Helpers;

namespace MelleTec.Services;

/// <summary>启动器设置（settings.json）。</summary>
public class SettingsService
{
    public static SettingsService Instance { get; } = new();

    public string SettingsPath => Path.Combine(AppContext.BaseDirectory, "settings.json");

    /// <summary>每次从文件读取一份新的设置；文件不存在或损坏时返回默认值。</summary>
    public LauncherSettings Load()
    {
        try
        {
            // A file whose JSON is null also falls back to defaults; a read or parse failure is
            // logged and ends at the default return below.
            if (File.Exists(SettingsPath))
                return System.Text.Json.JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath), JsonHelper.Options) ?? new();
        }
        catch (Exception ex)
        {
            LogService.Instance.Log("读取设置失败，使用默认设置：" + ex.Message);
        }
        return new LauncherSettings();
    }

    public Task SaveAsync(LauncherSettings settings) => JsonHelper.SerializeToFileAsync(SettingsPath, settings);
}

/// <summary>全部设置项。</summary>
public class LauncherSettings
{
    /// <summary>自定义 Microsoft 登录 Client ID（留空用默认值）。</summary>
    public string MicrosoftClientId { get; set; } = "";
    /// <summary>原版文件下载源：mojang 或 bmclapi。</summary>
    public string VanillaDownloadSource { get; set; } = VanillaSourceService.SourceBmclapi;
    /// <summary>用户配置的整合包下载地址（分号、逗号或换行分隔）。</summary>
    public string VersionDownloadUrls { get; set; } = "";
    /// <summary>GitHub 加速镜像前缀（空为直连）。</summary>
    public string DownloadSource { get; set; } = "";
    public int DownloadThreads { get; set; } = 8;
    /// <summary>启动前检查并补全游戏资源。</summary>
    public bool CheckResources { get; set; } = true;
    public string JavaPath { get; set; } = "";
    public double MinMemoryMB { get; set; } = 1024;
    public double MaxMemoryMB { get; set; } = 4096;
    public bool AutoMemory { get; set; }
    public string Theme { get; set; } = "跟随系统";
    public string GamePriority { get; set; } = "普通";
    /// <summary>首页显示状态的服务器地址与端口。</summary>
    public string ServerHost { get; set; } = "203.0.113.10";
    public int ServerPort { get; set; } = 30411;

    /// <summary>
    /// 启动使用的 Java：未配置时交给 PATH 中的 java，启动服务发现它不满足版本要求时会自动下载运行时。
    /// </summary>
    [JsonIgnore]
    public string EffectiveJavaPath => string.IsNullOrWhiteSpace(JavaPath) ? "java" : JavaPath.Trim();

    /// <summary>自动内存：物理内存的一半，上限 16 GB。</summary>
    [JsonIgnore]
    public double AutoMaxMemoryMB =>
        Math.Min(16 * 1024, Math.Floor(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024.0 / 1024.0 / 2));

    /// <summary>
    /// The maximum never drops below 256 MB. Example: with 16 GB available, AutoMemory gives 8192;
    /// with 40 GB it gives the 16384 cap. The minimum is then at least 128 and never above this, so
    /// MinMemoryMB 8192 with a 4096 maximum gives 4096.
    /// </summary>
    [JsonIgnore]
    public int EffectiveMaxMemoryMB => (int)Math.Max(256, AutoMemory ? AutoMaxMemoryMB : MaxMemoryMB);

    /// <summary>最小内存不超过最大内存。</summary>
    [JsonIgnore]
    public int EffectiveMinMemoryMB => (int)Math.Min(Math.Max(128, MinMemoryMB), EffectiveMaxMemoryMB);
}
