using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MelleTec.Helpers;

/// <summary>JSON 文件读写（属性名不区分大小写，写出时缩进并保留中文）。</summary>
public static class JsonHelper
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static async Task<T?> DeserializeFromFileAsync<T>(string path)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options);
    }

    /// <summary>先写入临时文件再替换，写到一半失败时原文件保持不变。</summary>
    public static async Task SerializeToFileAsync<T>(string path, T value)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await using (var stream = File.Create(temp))
            await JsonSerializer.SerializeAsync(stream, value, Options);
        File.Move(temp, path, overwrite: true);
    }
}
