using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelleTec.Models;

/// <summary>Minecraft 版本 JSON（versions/&lt;id&gt;/&lt;id&gt;.json）。</summary>
public class VersionJson
{
    public string Id { get; set; } = "";
    public string? Type { get; set; }
    public string? InheritsFrom { get; set; }
    public string? MainClass { get; set; }
    public string? MinecraftArguments { get; set; }
    public Arguments? Arguments { get; set; }
    public List<MinecraftLibrary>? Libraries { get; set; }
    public string? Assets { get; set; }
    public AssetIndexInfo? AssetIndex { get; set; }
    public VersionDownloads? Downloads { get; set; }
    public JavaVersionInfo? JavaVersion { get; set; }
    public string? Jar { get; set; }

    /// <summary>实际读取的 JSON 文件路径（解析时填写，不保存）。</summary>
    [JsonIgnore]
    public string ResolvedJsonPath { get; set; } = "";

    /// <summary>版本目录（解析时填写，不保存）。</summary>
    [JsonIgnore]
    public string ResolvedVersionDir { get; set; } = "";
}

/// <summary>新式启动参数（1.13+）：字符串或带 rules 的对象。</summary>
public class Arguments
{
    public List<JsonElement>? Game { get; set; }
    public List<JsonElement>? Jvm { get; set; }

    [JsonPropertyName("default-user-jvm")]
    public List<JsonElement>? DefaultUserJvm { get; set; }
}

/// <summary>一条启动参数及其生效条件。</summary>
public class ArgumentItem
{
    public List<string> Values { get; } = new();
    public List<LibraryRule> Rules { get; } = new();
}

public class MinecraftLibrary
{
    public string Name { get; set; } = "";
    /// <summary>Maven 仓库地址（Fabric / Quilt 等加载器的库只给出名称与仓库）。</summary>
    public string? Url { get; set; }
    public LibraryDownloads? Downloads { get; set; }
    public List<LibraryRule>? Rules { get; set; }
    /// <summary>系统名 → classifier（如 "natives-windows"，可含 ${arch}）。</summary>
    public Dictionary<string, string>? Natives { get; set; }
}

public class LibraryDownloads
{
    public DownloadArtifact? Artifact { get; set; }
    public Dictionary<string, DownloadArtifact>? Classifiers { get; set; }
}

public class DownloadArtifact
{
    public string? Path { get; set; }
    public string? Url { get; set; }
    public string? Sha1 { get; set; }
    public long Size { get; set; }
}

public class AssetIndexInfo
{
    public string Id { get; set; } = "";
    public string? Url { get; set; }
    public string? Sha1 { get; set; }
    public long Size { get; set; }
}

public class VersionDownloads
{
    public DownloadArtifact? Client { get; set; }
}

public class JavaVersionInfo
{
    public string? Component { get; set; }
    public int MajorVersion { get; set; }
}

/// <summary>库或参数的启用规则。</summary>
public class LibraryRule
{
    public string? Action { get; set; }
    public OsRule? Os { get; set; }
    public Dictionary<string, bool>? Features { get; set; }

    /// <summary>当前系统是否满足本条规则的条件（要求任何启动特性的规则都不满足）。</summary>
    public bool IsMatch()
    {
        if (Features is { Count: > 0 }) return false;
        if (Os == null) return true;
        if (!string.IsNullOrEmpty(Os.Name) && Os.Name != OsRule.CurrentName) return false;
        if (!string.IsNullOrEmpty(Os.Arch) && Os.Arch != OsRule.CurrentArch) return false;
        return true;
    }
}

public class OsRule
{
    public string? Name { get; set; }
    public string? Arch { get; set; }

    /// <summary>版本 JSON 中本系统的名称：windows / osx / linux。</summary>
    public static string CurrentName =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    /// <summary>版本 JSON 中本机的架构：x86 / x64 / arm64。</summary>
    public static string CurrentArch => RuntimeInformation.OSArchitecture switch
    {
        Architecture.X86 => "x86",
        Architecture.Arm64 => "arm64",
        _ => "x64"
    };
}
