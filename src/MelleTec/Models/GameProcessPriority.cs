using System.Diagnostics;

namespace MelleTec.Models;

/// <summary>游戏进程优先级选项。</summary>
public static class GameProcessPriority
{
    public static IReadOnlyList<string> Options { get; } = new[] { "低", "低于普通", "普通", "高于普通", "高" };

    /// <summary>将选项文字换算为进程优先级；未知文字按“普通”处理。</summary>
    public static ProcessPriorityClass ToPriorityClass(string? option) => option switch
    {
        "低" => ProcessPriorityClass.Idle,
        "低于普通" => ProcessPriorityClass.BelowNormal,
        "高于普通" => ProcessPriorityClass.AboveNormal,
        "高" => ProcessPriorityClass.High,
        _ => ProcessPriorityClass.Normal
    };
}
