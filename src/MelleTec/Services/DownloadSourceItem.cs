using MelleTec.ViewModels;

namespace MelleTec.Services;

/// <summary>网络页中的一个 GitHub 加速源及其测速结果。</summary>
public class DownloadSourceItem : ViewModelBase
{
    private string _state = "未测试";
    private double _latencyMs = -1;
    private bool _isSelected;

    /// <summary>显示名称。</summary>
    public string Name { get; set; } = "";

    /// <summary>加速前缀（空为直连）。</summary>
    public string Url { get; set; } = "";

    /// <summary>测速状态：未测试、测试中、可用、超时。</summary>
    public string State { get => _state; set => SetProperty(ref _state, value); }

    /// <summary>延迟（毫秒，失败或未测为 -1）。</summary>
    public double LatencyMs
    {
        get => _latencyMs;
        set { if (SetProperty(ref _latencyMs, value)) OnPropertyChanged(nameof(LatencyText)); }
    }

    /// <summary>延迟文字。</summary>
    public string LatencyText => LatencyMs >= 0 ? $"{LatencyMs:0} ms" : "--";

    /// <summary>是否为当前使用的加速源。</summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}
