namespace MelleTec.Models;

/// <summary>启动器配置（config.json）：当前选择的游戏版本。</summary>
public class Config
{
    public string? GameVersion { get; set; }
}
