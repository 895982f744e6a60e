namespace MelleTec.Models;

/// <summary>本机找到的一个 Java 运行时。</summary>
public class JavaInfo
{
    /// <summary>java / javaw 可执行文件的完整路径。</summary>
    public string Path { get; set; } = "";

    /// <summary>版本字符串，开头的数字为主版本号（如 "17.0.8"）。</summary>
    public string Version { get; set; } = "";

    public override string ToString() => $"Java {Version}  ({Path})";
}
