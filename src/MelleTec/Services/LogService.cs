using System.IO;

namespace MelleTec.Services;

/// <summary>启动器日志：保存在内存中供“日志”页与首页预览显示，同时追加写入日志文件。</summary>
public class LogService
{
    public static LogService Instance { get; } = new();

    private readonly object _lock = new();
    private readonly List<string> _lines = new();

    /// <summary>日志文件路径（程序目录下 logs/launcher.log）。</summary>
    public string LogFilePath { get; } = Path.Combine(AppContext.BaseDirectory, "logs", "launcher.log");

    /// <summary>新日志行（可能在后台线程触发）。</summary>
    public event Action<string>? LineAdded;

    /// <summary>到目前为止的全部日志行（副本）。</summary>
    public IReadOnlyList<string> Lines
    {
        get { lock (_lock) return _lines.ToList(); }
    }

    public void Log(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        lock (_lock)
        {
            _lines.Add(line);
            // A log file that cannot be written must not break the caller.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            catch { }
        }
        LineAdded?.Invoke(line);
    }
}
