using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace MelleTec.Services;

/// <summary>把文本翻译成简体中文（Google 翻译公开接口，无需密钥）。</summary>
public class TranslationService
{
    public static TranslationService Instance { get; } = new();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>逐条翻译成中文，结果与输入一一对应；空白条目不发送、结果为 null，失败的条目也为 null。</summary>
    public async Task<List<string?>> TranslateBatchToChineseAsync(IReadOnlyList<string?> texts,
        CancellationToken ct = default)
    {
        // Task.WhenAll keeps input order, so result i always belongs to texts[i].
        var results = await Task.WhenAll(texts.Select(t =>
            string.IsNullOrWhiteSpace(t) ? Task.FromResult<string?>(null) : TranslateAsync(t, ct)));
        return results.ToList();
    }

    private static async Task<string?> TranslateAsync(string text, CancellationToken ct)
    {
        // Any failure, a timeout or malformed JSON included, yields null; only cancellation
        // requested through ct propagates.
        try
        {
            var url = "https://translate.googleapis.com/translate_a/single?client=gtx&sl=auto&tl=zh-CN&dt=t&q="
                + Uri.EscapeDataString(text);
            var json = await Http.GetStringAsync(url, ct);
            // The answer is a nested array whose first element lists the translated sentences;
            // each sentence's first entry is its translation.
            using var doc = JsonDocument.Parse(json);
            var sb = new StringBuilder();
            foreach (var segment in doc.RootElement[0].EnumerateArray())
                sb.Append(segment[0].GetString());
            // An answer with no sentences counts as a failure.
            return sb.Length > 0 ? sb.ToString() : null;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            LogService.Instance.Log($"翻译失败：{ex.Message}");
            return null;
        }
    }
}
