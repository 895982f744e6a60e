using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using MelleTec.Models;

namespace MelleTec.Services;

/// <summary>一个待下载的文件：依次尝试的地址、保存位置与可选的 SHA-1 校验值。</summary>
public class DownloadTask
{
    public List<string> Urls { get; set; } = new();
    public string LocalPath { get; set; } = "";
    public string? ExpectedSha1 { get; set; }
    /// <summary>预计大小（字节，未知为 0），用于汇总进度。</summary>
    public long Size { get; set; }
    public string DisplayName { get; set; } = "";
}

/// <summary>文件下载：多地址回退、SHA-1 校验、进度汇报与并发下载。</summary>
public class DownloadService
{
    public static DownloadService Instance { get; } = new();

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MelleTec/1.0");
        return client;
    }

    /// <summary>
    /// 依次尝试每个地址下载到 LocalPath；给出 ExpectedSha1 时校验，不符的文件不保留。
    /// 全部失败返回 false；取消时抛出 OperationCanceledException。
    /// </summary>
    public async Task<bool> DownloadOneAsync(DownloadTask task, IProgress<DownloadProgress>? progress = null,
        CancellationToken? cancellationToken = null)
    {
        var ct = cancellationToken ?? CancellationToken.None;
        var dir = Path.GetDirectoryName(Path.GetFullPath(task.LocalPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var temp = task.LocalPath + ".part";
        foreach (var url in task.Urls.Where(u => !string.IsNullOrWhiteSpace(u)))
        {
            try
            {
                using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength ?? task.Size;
                using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
                await using (var src = await resp.Content.ReadAsStreamAsync(ct))
                await using (var dst = File.Create(temp))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await src.ReadAsync(buffer, ct)) > 0)
                    {
                        await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                        sha1.AppendData(buffer, 0, read);
                        received += read;
                        progress?.Report(new DownloadProgress(received, total));
                    }
                }
                var actual = Convert.ToHexString(sha1.GetHashAndReset());
                if (!string.IsNullOrEmpty(task.ExpectedSha1)
                    && !actual.Equals(task.ExpectedSha1, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temp);
                    LogService.Instance.Log($"校验失败：{task.DisplayName}（{url}）");
                    continue;
                }
                File.Move(temp, task.LocalPath, overwrite: true);
                return true;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                TryDelete(temp);
                LogService.Instance.Log($"下载失败：{url}（{ex.Message}）");
            }
            catch
            {
                TryDelete(temp);
                throw;
            }
        }
        ct.ThrowIfCancellationRequested();
        return false;
    }

    /// <summary>文件不存在，或给出了校验值而内容不符时需要下载。</summary>
    public static bool NeedsDownload(DownloadTask task)
    {
        if (!File.Exists(task.LocalPath)) return true;
        if (string.IsNullOrEmpty(task.ExpectedSha1)) return false;
        using var stream = File.OpenRead(task.LocalPath);
        return !Convert.ToHexString(SHA1.HashData(stream)).Equals(task.ExpectedSha1, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 下载缺失或损坏的文件，最多 maxParallel 个同时进行，汇报总进度；返回下载失败的任务。
    /// </summary>
    public async Task<List<DownloadTask>> DownloadAllAsync(IEnumerable<DownloadTask> tasks, int maxParallel,
        IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        var pending = tasks.Where(NeedsDownload).ToList();
        var failed = new List<DownloadTask>();
        long total = pending.Sum(t => t.Size), done = 0;
        progress?.Report(new DownloadProgress(0, total));
        await Parallel.ForEachAsync(pending,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxParallel), CancellationToken = ct },
            async (task, token) =>
            {
                var ok = await DownloadOneAsync(task, null, token);
                if (!ok) lock (failed) failed.Add(task);
                progress?.Report(new DownloadProgress(Interlocked.Add(ref done, Math.Max(task.Size, 1)), total));
            });
        return failed;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
