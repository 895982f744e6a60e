using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using MelleTec.Helpers;
using MelleTec.Models;

namespace MelleTec.Services;

/// <summary>更新源中的最新版本信息。</summary>
public class UpdateInfo
{
    public string Version { get; set; } = "";
    /// <summary>更新说明。</summary>
    public string Notes { get; set; } = "";
    /// <summary>安装程序下载地址。</summary>
    public string Url { get; set; } = "";
    /// <summary>安装程序的 SHA-1。</summary>
    public string Sha1 { get; set; } = "";
}

/// <summary>启动器自身的更新：检查更新源，下载、校验并启动安装程序。</summary>
public class UpdateService
{
    public static UpdateService Instance { get; } = new();

    private const string FeedUrl = "https://downloads.example/update/latest.json";

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MelleTec/1.0");
        return client;
    }

    /// <summary>
    /// An assembly without a version counts as 1.0.0.
    /// </summary>
    private static Version AssemblyVersion => typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>当前版本（如 1.0.0）。</summary>
    public string CurrentVersion => AssemblyVersion.ToString(3);

    /// <summary>读取更新源；有比当前更新的版本时返回其信息，否则返回 null。</summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        // Network and JSON errors are not caught here and reach the caller.
        var json = await Http.GetStringAsync(FeedUrl);
        // A feed version "1.2" is older than a current "1.2.0", since an absent part compares
        // below zero; "1.2.1" is newer.
        var info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonHelper.Options);
        // Compared as x.y.z, like CurrentVersion: a build number the assembly carries does not count.
        return info != null && System.Version.TryParse(info.Version, out var latest)
               && latest > System.Version.Parse(CurrentVersion)
            ? info
            : null;
    }

    /// <summary>
    /// 下载安装程序到临时目录（汇报已收/总字节），校验通过后启动它并返回 true；
    /// 下载或校验失败返回 false（文件不保留）。
    /// </summary>
    public async Task<bool> DownloadAndRunAsync(UpdateInfo info, IProgress<(long received, long total)> progress)
    {
        try
        {
            // A URL that is not absolute makes new Uri throw, which ends as false below.
            var path = Path.Combine(Path.GetTempPath(), "MelleTec-update", Path.GetFileName(new Uri(info.Url).LocalPath));
            var task = new DownloadTask { Urls = [info.Url], LocalPath = path, ExpectedSha1 = info.Sha1, DisplayName = "更新包 " + info.Version };
            // A feed without a hash would pass DownloadOneAsync's check unverified, so it is refused here.
            if (string.IsNullOrWhiteSpace(info.Sha1)
                || !await DownloadService.Instance.DownloadOneAsync(task, new ProgressAdapter(progress)))
                return false;

            // Outside Windows the file is started directly, not through a shell, so its owner must
            // be able to execute it.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // On Windows the shell starts it, so an installer that needs elevation can prompt for
            // it; the Process handle is disposed at once.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = OperatingSystem.IsWindows() })?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            LogService.Instance.Log("更新失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>Passes the download's progress on inline, in the (received, total) shape the prompt takes.</summary>
    private sealed class ProgressAdapter(IProgress<(long received, long total)> target) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => target.Report((value.ReceivedBytes, value.TotalBytes));
    }
}
