/*
 * Asks the user whether to install a newer version and, if they accept, downloads it while a
 * second dialog shows progress. On success it logs and ends the process; on failure it shows an
 * error dialog. The first dialog is awaited to completion before the progress dialog opens, since
 * a XamlRoot can show only one ContentDialog at a time. Each dialog is attached to the caller's
 * XamlRoot.
 */
using MelleTec.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelleTec.Views;

public static class UpdatePrompt
{
    public static async Task ShowAsync(XamlRoot xamlRoot, UpdateInfo info)
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            Text = $"新版本 {info.Version}（当前 {UpdateService.Instance.CurrentVersion}）",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });
        if (!string.IsNullOrWhiteSpace(info.Notes))
        {
            panel.Children.Add(new TextBlock
            {
                Text = info.Notes,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });
        }

        var prompt = new ContentDialog
        {
            Title = "发现新版本",
            Content = new ScrollViewer { Content = panel, MaxHeight = 320 },
            PrimaryButtonText = "立即更新",
            CloseButtonText = "稍后",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot
        };
        var result = await prompt.ShowAsync();
        // Any result other than the primary button, including pressing "稍后", returns without
        // downloading.
        if (result != ContentDialogResult.Primary) return;

        // 展示下载进度
        var progressBar = new ProgressBar
        {
            Maximum = 100,
            IsIndeterminate = true,
            MinWidth = 340
        };
        var statusText = new TextBlock
        {
            Text = "正在下载更新...",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
        // The empty close button text means the dialog shows no buttons, so the code below closes
        // it.
        var progressDialog = new ContentDialog
        {
            Title = "正在更新",
            Content = new StackPanel { Spacing = 12, Children = { statusText, progressBar } },
            CloseButtonText = "",
            XamlRoot = xamlRoot
        };
        // Left unawaited so the download can run while the dialog is open; the task is awaited
        // after Hide.
        var hideTask = progressDialog.ShowAsync();

        // Progress<T> posts reports to the context it was created on, here the UI thread, so the
        // controls can be changed directly.
        var progress = new Progress<(long received, long total)>(p =>
        {
            // A total of zero or less means the size is unknown, so the bar stays indeterminate
            // and only the received megabytes are shown.
            if (p.total > 0)
            {
                progressBar.IsIndeterminate = false;
                // For example, 5,242,880 of 20,971,520 bytes gives 25, and the text reads "5.0 /
                // 20.0 MB".
                progressBar.Value = p.received * 100.0 / p.total;
                statusText.Text = $"正在下载更新：{p.received / 1024.0 / 1024.0:F1} / {p.total / 1024.0 / 1024.0:F1} MB";
            }
            else
            {
                statusText.Text = $"正在下载更新：{p.received / 1024.0 / 1024.0:F1} MB";
            }
        });

        bool success = await UpdateService.Instance.DownloadAndRunAsync(info, progress);
        progressDialog.Hide();
        try { await hideTask; } catch { }  // 忽略对话框关闭异常

        if (success)
        {
            LogService.Instance.Log("更新包已下载并启动安装程序，启动器即将退出。");
            await Task.Delay(800);
            // Exit code 0 ends the process here, so control never returns to the caller.
            Environment.Exit(0);
        }
        else
        {
            var error = new ContentDialog
            {
                Title = "更新失败",
                Content = "更新包下载或校验失败，请检查网络后重试。",
                CloseButtonText = "确定",
                XamlRoot = xamlRoot
            };
            await error.ShowAsync();
        }
    }
}
