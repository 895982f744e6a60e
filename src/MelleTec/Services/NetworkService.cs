/*
 * Builds download source items from a table of GitHub mirror prefixes and measures each source's
 * latency by timing the first chunk of a fixed archive download. It also rewrites GitHub URLs
 * through a chosen prefix. TestAllAsync runs TestLatencyAsync for every item with at most 12
 * running at once. It writes each item's latency and state and reports progress both before and
 * after the test.
 */
using System.Net.Http;

namespace MelleTec.Services;

public static class NetworkService
{
    private const string SpeedTestFile =
        "https://github.com/github/gitignore/archive/refs/heads/main.zip";

    public static readonly string[] GitHubMirrors =
    [
        "",
        "https://gh-proxy.org/",
    ];

    public static List<DownloadSourceItem> CreateSourceItems()
    {
        var list = new List<DownloadSourceItem>();
        for (int i = 0; i < GitHubMirrors.Length; i++)
        {
            var url = GitHubMirrors[i];
            // An empty prefix gets the fixed direct-connection label; any other prefix is named by
            // itself without trailing slashes.
            var name = string.IsNullOrEmpty(url) ? "GitHub 直连" : url.TrimEnd('/');
            list.Add(new DownloadSourceItem
            {
                Name = name,
                Url = url,
            });
        }
        return list;
    }

    public static async Task<double> TestLatencyAsync(string mirrorUrl)
    {
        // 拼接 url = mirror + github 路径（空前缀=直连）
        var url = string.IsNullOrEmpty(mirrorUrl)
            ? SpeedTestFile
            : mirrorUrl.TrimEnd('/') + "/" + SpeedTestFile;
        // Failed attempts (-1) are dropped before averaging, so samples of 120 and -1 give 120,
        // and two failures give -1.
        var samples = new List<double>();
        for (int i = 0; i < 2; i++) // 顺序执行，并发由外层调度器控制
        {
            var t = await TestOnceAsync(url);
            if (t >= 0) samples.Add(t);
        }
        return samples.Count == 0 ? -1 : samples.Average();
    }

    private static async Task<double> TestOnceAsync(string url)
    {
        // The stopwatch starts before the client is created, so the time covers connecting, the
        // response headers and the first read of up to 8192 bytes.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var client = CreateClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await client.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cts.Token);
            if (!response.IsSuccessStatusCode) return -1;
            await using var src = await response.Content.ReadAsStreamAsync(cts.Token);
            var buf = new byte[8192];
            var read = await src.ReadAsync(buf, cts.Token);
            // An empty body counts as a failure, like a non-success status.
            return read == 0 ? -1 : sw.Elapsed.TotalMilliseconds;
        }
        catch
        {
            // Any exception, including the 10-second cancellation, counts as a failed sample.
            return -1;
        }
    }

    public static async Task TestAllAsync(
        List<DownloadSourceItem> items,
        IProgress<DownloadSourceItem>? progress = null)
    {
        // Limits how many items are tested at the same moment.
        var semaphore = new SemaphoreSlim(12);
        await Task.WhenAll(items.Select(async item =>
        {
            await semaphore.WaitAsync();
            try
            {
                item.State = "测试中";
                progress?.Report(item);
                var latency = await TestLatencyAsync(item.Url);
                item.LatencyMs = latency;
                item.State = latency >= 0 ? "可用" : "超时";
            }
            finally
            {
                semaphore.Release();
            }
            // This second report carries the item's final latency and state.
            progress?.Report(item);
        }).ToList());
    }

    /// <summary>将 Mod 下载 URL 应用当前加速前缀。</summary>
    public static string ApplyMirror(string url, string mirrorUrl)
    {
        // Only URLs starting with the GitHub prefix are rewritten, and only when a non-blank
        // prefix is given. Prefix P becomes P without trailing slashes, then "/", then the full
        // original URL.
        if (string.IsNullOrWhiteSpace(mirrorUrl) ||
            !url.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }
        return mirrorUrl.TrimEnd('/') + "/" + url;
    }

    /// <summary>
    /// Each attempt gets a new client that follows redirects, decompresses gzip and deflate, and
    /// times out after 10 seconds.
    /// </summary>
    private static HttpClient CreateClient()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                     | System.Net.DecompressionMethods.Deflate,
        };
        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(10),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MelleTec/1.0");
        return client;
    }
}
