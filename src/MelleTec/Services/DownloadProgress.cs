namespace MelleTec.Services;

/// <summary>下载进度（字节）。</summary>
public record DownloadProgress(long ReceivedBytes, long TotalBytes)
{
    /// <summary>百分比（0–100）；总大小未知时为 0。</summary>
    public double Percent => TotalBytes > 0 ? Math.Min(100, ReceivedBytes * 100.0 / TotalBytes) : 0;
}
