namespace MelleTec.Models;

/// <summary>一次游戏启动的参数。</summary>
public class LaunchOptions
{
    public string Version { get; set; } = "";
    public Account Account { get; set; } = new();
    public string JavaPath { get; set; } = "";
    public int MinMemoryMB { get; set; }
    public int MaxMemoryMB { get; set; }
    public string ExtraJvmArgs { get; set; } = "";
    public string ExtraGameArgs { get; set; } = "";
    public string GamePriority { get; set; } = "普通";
    public bool CheckResources { get; set; }
}
