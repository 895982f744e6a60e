using System.Text.Json.Serialization;
using MelleTec.ViewModels;

namespace MelleTec.Services;

/// <summary>Modrinth 搜索结果中的一个项目；可叠加中文翻译显示。</summary>
public class ModrinthProjectItem : ViewModelBase
{
    private string? _translatedTitle;
    private string? _translatedDescription;

    [JsonPropertyName("project_id")]
    public string ProjectId { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("downloads")]
    public long Downloads { get; set; }

    [JsonPropertyName("icon_url")]
    public string? IconUrl { get; set; }

    /// <summary>显示用标题：有翻译时显示翻译，否则显示原文。</summary>
    public string DisplayTitle => _translatedTitle ?? Title;

    /// <summary>显示用描述：有翻译时显示翻译，否则显示原文。</summary>
    public string DisplayDescription => _translatedDescription ?? Description;

    /// <summary>下载量文字（如“下载 1.2 万次”）。</summary>
    public string DownloadsText => Downloads switch
    {
        >= 100_000_000 => $"下载 {Downloads / 100_000_000.0:0.#} 亿次",
        >= 10_000 => $"下载 {Downloads / 10_000.0:0.#} 万次",
        _ => $"下载 {Downloads} 次"
    };

    /// <summary>图标地址；没有或无效时为 null。</summary>
    public Uri? IconUri => Uri.TryCreate(IconUrl, UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>应用翻译后的标题与描述；传 null 则恢复原文。</summary>
    public void ApplyTranslation(string? title, string? description)
    {
        _translatedTitle = title;
        _translatedDescription = description;
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(DisplayDescription));
    }
}
