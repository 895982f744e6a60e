using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using MelleTec.ViewModels;
using MelleTec.Services;

namespace MelleTec.Views
{
    public sealed partial class VersionDownloadPage : Page
    {
        /// <summary>
        /// Stays null until OnNavigatedTo receives a view model, so the handlers below check for
        /// null before using it.
        /// </summary>
        public VersionDownloadViewModel ViewModel { get; private set; } = null!;
        /// <summary>
        /// Keys must match the string Tag of each nav button, because Nav_Click passes that Tag to
        /// SetActiveNav, which looks it up here.
        /// </summary>
        private readonly Dictionary<string, Button> _navButtons = new();
        /// <summary>
        /// Non-null only while a download is running; StartDownloadAsync creates it, then disposes
        /// and clears it when the download ends.
        /// </summary>
        private CancellationTokenSource? _downloadCts;
        /// <summary>
        /// _lastBytes and _lastTimestamp (Stopwatch ticks) are the baseline of the last speed
        /// sample, and _lastSpeed is in bytes per second.
        /// </summary>
        private long _lastBytes;
        private long _lastTimestamp;
        private double _lastSpeed;
        private Button? _activeNav;

        public VersionDownloadPage()
        {
            InitializeComponent();
            _navButtons["Game"] = NavGame;
            _navButtons["Pack"] = NavPack;
            _navButtons["Mod"] = NavMod;
            _navButtons["Resourcepack"] = NavResourcepack;
            _navButtons["Shader"] = NavShader;
        }

        /// <summary>
        /// Turns a nullable Uri into a BitmapImage, so a missing URI gives no image rather than an
        /// error.
        /// </summary>
        public static ImageSource? UrlToImage(Uri? uri)
        {
            if (uri is null) return null;
            return new BitmapImage(uri);
        }

        /// <summary>
        /// Acts only when the parameter is a VersionDownloadViewModel; any other parameter leaves
        /// ViewModel unset. Bindings.Update runs after LoadAsync so that compiled bindings show the
        /// loaded data.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.Parameter is VersionDownloadViewModel vm)
            {
                ViewModel = vm;
                DataContext = vm;
                SetActiveNav("Game");
                await vm.LoadAsync();
                Bindings.Update();
            }
        }

        /// <summary>
        /// Highlights the clicked button first, then waits for the view model to enter the section,
        /// then rewrites the context line. An empty current version shows a placeholder, and the
        /// Mod section adds a note about loader filtering.
        /// </summary>
        private async void Nav_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b || b.Tag is not string section) return;
            SetActiveNav(section);
            if (ViewModel != null)
                await ViewModel.EnterSectionAsync(section);
            if (ViewModel != null && ContentContextText != null)
            {
                var cur = string.IsNullOrEmpty(ViewModel.CurrentGameVersion) ? "未设置" : ViewModel.CurrentGameVersion;
                ContentContextText.Text = section == "Mod" ? $"当前版本：{cur}（按加载器过滤）" : $"当前版本：{cur}";
            }
        }

        /// <summary>
        /// If the section is unknown, _activeNav keeps its previous button and the loop repaints
        /// that one again. ClearValue returns the foreground to the style's value instead of fixing
        /// a colour.
        /// </summary>
        private void SetActiveNav(string section)
        {
            if (_navButtons.TryGetValue(section, out var b)) _activeNav = b;
            foreach (var (tag, btn) in _navButtons)
            {
                if (btn == _activeNav)
                {
                    btn.Background = (Brush)Application.Current.Resources["McOrangeFaintBrush"];
                    btn.Foreground = (Brush)Application.Current.Resources["McOrangeDeepBrush"];
                }
                else
                {
                    btn.Background = new SolidColorBrush(Colors.Transparent);
                    btn.ClearValue(Button.ForegroundProperty);
                }
            }
        }

        private void VanillaCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModel is null) return;
            // Index 1 and 2 pick their own category; any other index, including -1 when nothing is
            // selected, falls back to the default category.
            ViewModel.SetVanillaCategory(VanillaCategoryBox.SelectedIndex switch { 1 => "快照", 2 => "旧版", _ => "正式版" });
        }

        private void VanillaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModel is null) return;
            // The as cast yields null when the selection is cleared, which clears the view model's
            // choice too.
            ViewModel.SelectedVanillaVersion = VanillaList.SelectedItem as DownloadableVersion;
        }

        private void PackList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModel is null) return;
            ViewModel.SelectedPack = PackList.SelectedItem as DownloadableVersion;
        }

        private async void DownloadPack_Click(object sender, RoutedEventArgs e)
        {
            await StartDownloadAsync(ViewModel?.SelectedPack);
        }

        private async void DownloadVanilla_Click(object sender, RoutedEventArgs e)
        {
            await StartDownloadAsync(ViewModel?.SelectedVanillaVersion);
        }

        /// <summary>
        /// Rejects a missing or non-downloadable version with a status message and never opens the
        /// dialog in that case.
        /// </summary>
        private async Task StartDownloadAsync(DownloadableVersion? version)
        {
            var vm = ViewModel;
            if (vm is null) return;
            if (version is null || !version.CanDownload)
            {
                vm.SetStatus("请先选择一个可下载的版本。");
                return;
            }

            // The dialog needs this page's XamlRoot before ShowAsync can place it.
            DownloadDialog.XamlRoot = XamlRoot;
            DialogFileName.Text = version.MainText;
            DialogProgress.IsIndeterminate = true; DialogProgress.Value = 0;
            var stageText = "正在连接下载源...";
            DialogProgressText.Text = stageText;
            // Resets the speed baseline so a previous download's numbers don't bleed into this
            // one.
            _lastBytes = 0; _lastSpeed = 0; _lastTimestamp = Stopwatch.GetTimestamp();

            // Created on the UI thread, so its reports run there; stageText is kept so that later
            // byte reports print under the current stage.
            IProgress<string> stage = new Progress<string>(s => { stageText = s; DialogProgressText.Text = s; });

            _downloadCts = new CancellationTokenSource();
            var progress = new Progress<DownloadProgress>(p =>
            {
                // The bar stays indeterminate until the download reports a known total size.
                if (p.TotalBytes > 0)
                {
                    DialogProgress.IsIndeterminate = false;
                    DialogProgress.Value = p.Percent;
                }
                var now = Stopwatch.GetTimestamp();
                var seconds = (now - _lastTimestamp) / (double)Stopwatch.Frequency;
                // Speed is measured from the last report at least 50 ms back; a report sooner than
                // that keeps the last speed and baseline. Example: 2 MB more after 0.5 s gives
                // 4.0 MB/s.
                if (seconds > 0.05) { _lastSpeed = (p.ReceivedBytes - _lastBytes) / seconds; _lastBytes = p.ReceivedBytes; _lastTimestamp = now; }
                // Example: 52428800 of 104857600 bytes at 5242880 B/s gives "50.0 MB / 100.0 MB ·
                // 5.0 MB/s" plus a remaining time of 10 seconds.
                var mb = p.ReceivedBytes / 1024.0 / 1024.0;
                string line = p.TotalBytes > 0
                    ? $"{mb:F1} MB / {p.TotalBytes / 1024.0 / 1024.0:F1} MB"
                    : $"{mb:F1} MB";
                if (_lastSpeed > 0)
                {
                    line += $" · {_lastSpeed / 1024.0 / 1024.0:F1} MB/s";
                    if (p.TotalBytes > 0 && p.ReceivedBytes < p.TotalBytes)
                    {
                        // Remaining time is computed only while bytes are still due and a speed is
                        // known, which avoids dividing by zero.
                        var remaining = (p.TotalBytes - p.ReceivedBytes) / _lastSpeed;
                        line += " · 预计剩余 " + FormatRemaining(remaining);
                    }
                }
                DialogProgressText.Text = stageText + "\n" + line;
            });

            // The dialog and the download run at the same time; Task.WhenAny reports which one
            // settled first.
            var dialogTask = DownloadDialog.ShowAsync().AsTask();
            var downloadTask = vm.DownloadAsync(version, progress, _downloadCts.Token, s => stage.Report(s));
            bool ok;
            if (await Task.WhenAny(dialogTask, downloadTask) == dialogTask)
            {
                // The primary button is the cancel request. Any other result, or a failed
                // ShowAsync, leaves the download running, and it is still awaited below.
                var result = dialogTask.IsCompletedSuccessfully ? await dialogTask : ContentDialogResult.None;
                if (result == ContentDialogResult.Primary)
                {
                    DialogProgressText.Text = "正在取消...";
                    _downloadCts?.Cancel();
                }
                // A cancelled or faulted download counts as not ok, so the installer prompt is
                // skipped.
                try { ok = await downloadTask; } catch { ok = false; }
            }
            else
            {
                // The download finished first, so the dialog is closed from code and its task is
                // awaited with errors ignored.
                DownloadDialog.Hide();
                try { await dialogTask; } catch { }
                try { ok = await downloadTask; } catch { ok = false; }
            }
            _downloadCts?.Dispose();
            _downloadCts = null;

            if (ok && version.DownloadUrl.StartsWith("vanilla://", StringComparison.OrdinalIgnoreCase))
            {
                await PromptInstallerAsync(version.Id);
            }
        }

        /// <summary>
        /// Under 60 s it shows whole seconds with a floor of 1 (0.4 s shows as 1). Under an hour it
        /// shows truncated minutes (150 s shows as 2). Longer times show hours to one decimal (5400
        /// s shows as 1.5).
        /// </summary>
        private static string FormatRemaining(double seconds)
        {
            if (seconds < 60) return $"{Math.Max(1, (int)seconds)} 秒";
            if (seconds < 3600) return $"{Math.Max(1, (int)(seconds / 60))} 分钟";
            return $"{seconds / 3600:F1} 小时";
        }

        /// <summary>
        /// Needs a selected project version; the chosen folder path is handed to
        /// InstallSelectedVersionToFolderAsync.
        /// </summary>
        private async void BrowseInstall_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;
            if (vm.SelectedProjectVersion == null)
            {
                vm.SetStatus("请先选择一个版本。");
                return;
            }
            try
            {
                var picker = new FolderPicker();
                picker.FileTypeFilter.Add("*");
                picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
                picker.SettingsIdentifier = "MelleTecDownloadFolder";
                var defaultFolder = vm.GetDefaultTargetFolder();
                // In a desktop WinUI app the picker must be tied to the main window's handle
                // before it is shown.
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                if (Directory.Exists(defaultFolder)) picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
                var folder = await picker.PickSingleFolderAsync();
                // A null folder means the picker was dismissed, so nothing is installed.
                if (folder is null) return;
                await vm.InstallSelectedVersionToFolderAsync(folder.Path);
            }
            catch (Exception ex)
            {
                LogService.Instance.Log($"选择保存位置失败：{ex.Message}");
                vm.SetStatus($"选择保存位置失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Shows up to three dialogs in sequence: pick a loader, pick a loader version, then a busy
        /// dialog during the install. Each dialog is awaited before the next opens, since only one
        /// ContentDialog can be open at a time.
        /// </summary>
        private async Task PromptInstallerAsync(string gameVersion)
        {
            try
            {
                var loaderCombo = new ComboBox { MinWidth = 260, SelectedIndex = 0, IsEditable = false, ItemsSource = new[] { "不安装", "Fabric", "Forge", "NeoForge", "Quilt" } };
                var panel = new StackPanel { Spacing = 10 };
                panel.Children.Add(new TextBlock { Text = "安装加载器后才能使用对应平台的模组。也可以稍后安装。", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] });
                panel.Children.Add(loaderCombo);
                var ask = new ContentDialog
                {
                    Title = $"为 {gameVersion} 安装模组加载器？",
                    Content = panel,
                    PrimaryButtonText = "安装", CloseButtonText = "跳过",
                    DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot
                };
                if (await ask.ShowAsync() != ContentDialogResult.Primary) return;
                // Index 0, the first entry, maps to null and ends the prompt without installing
                // anything.
                var kind = loaderCombo.SelectedIndex switch { 1 => "fabric", 2 => "forge", 3 => "neoforge", 4 => "quilt", _ => null };
                if (kind is null) return;
                var loaderName = kind switch { "fabric" => "Fabric", "forge" => "Forge", "quilt" => "Quilt", _ => "NeoForge" };
                ViewModel?.SetStatus($"正在获取 {loaderName} 版本列表...");
                var versions = await LoaderService.Instance.GetLoaderVersionsAsync(gameVersion, kind);
                // An empty version list means the loader has nothing for this game version; the
                // user is told and no further dialog appears.
                if (versions.Count == 0)
                {
                    ViewModel?.SetStatus($"{gameVersion} 暂不支持 {loaderName}，请稍后再试。");
                    return;
                }
                // The first entry is preselected; the second dialog's text calls it the newest.
                var combo = new ComboBox { MinWidth = 260, ItemsSource = versions, SelectedIndex = 0, IsEditable = false };
                var versionPanel = new StackPanel { Spacing = 10 };
                versionPanel.Children.Add(new TextBlock { Text = $"将安装到 Minecraft {gameVersion}。默认选择最新版，也可指定其他版本。", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] });
                versionPanel.Children.Add(combo);
                var askVersion = new ContentDialog
                {
                    Title = $"选择 {loaderName} 版本",
                    Content = versionPanel,
                    PrimaryButtonText = "安装", CloseButtonText = "取消",
                    DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot
                };
                if (await askVersion.ShowAsync() != ContentDialogResult.Primary) return;
                var loaderVersion = combo.SelectedItem as string;
                if (string.IsNullOrEmpty(loaderVersion)) return;
                var busyText = new TextBlock { Text = $"正在安装 {loaderName} {loaderVersion}...", TextWrapping = TextWrapping.Wrap };
                var busyPanel = new StackPanel { Spacing = 12, MinWidth = 340 };
                busyPanel.Children.Add(new ProgressRing { IsActive = true, Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Center });
                busyPanel.Children.Add(busyText);
                // Empty CloseButtonText leaves the dialog with no button, so the user cannot close
                // it during the install. Its ShowAsync is not awaited, so the install runs while
                // it is visible.
                var busy = new ContentDialog { Title = $"安装 {loaderName}", Content = busyPanel, CloseButtonText = "", XamlRoot = XamlRoot };
                var busyTask = busy.ShowAsync();
                try
                {
                    try
                    {
                        ViewModel?.SetStatus($"正在安装 {loaderName} {loaderVersion}...");
                        // The returned profile name becomes the configured game version, and
                        // RefreshCurrentVersionAsync brings the view model in line with it.
                        var profile = await LoaderService.Instance.InstallAsync(gameVersion, kind, loaderVersion);
                        var cfg = await ConfigService.Instance.LoadAsync();
                        cfg.GameVersion = profile;
                        await ConfigService.Instance.SaveAsync(cfg);
                        ViewModel?.SetStatus($"已安装并入当前版本：{profile}");
                        await ViewModel!.RefreshCurrentVersionAsync();
                        LogService.Instance.Log($"已安装 {loaderName} {loaderVersion}，当前版本：{profile}");
                    }
                    catch (Exception ex)
                    {
                        ViewModel?.SetStatus($"安装 {loaderName} 失败：{ex.Message}");
                        LogService.Instance.Log($"安装 {loaderName} 失败：{ex}");
                    }
                }
                finally
                {
                    // Runs whether the install succeeds or fails, so the busy dialog never stays
                    // open; its task is awaited to observe its completion.
                    busy.Hide();
                    try { await busyTask; } catch { }
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.Log($"加载器询问失败：{ex.Message}");
            }
        }

        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is null) return;
            await ViewModel.SearchModrinthAsync();
        }

        /// <summary>
        /// The Enter key runs the same search as the search button.
        /// </summary>
        private async void SearchBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter && ViewModel is not null)
                await ViewModel.SearchModrinthAsync();
        }

        private void ContentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModel is null) return;
            ViewModel.SelectedProject = ContentList.SelectedItem as ModrinthProjectItem;
        }

        /// <summary>
        /// Selects the clicked item first so the list selection and the opened details agree.
        /// </summary>
        private async void ContentList_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (ViewModel is null || e.ClickedItem is not ModrinthProjectItem item) return;
            ContentList.SelectedItem = item;
            await ViewModel.OpenDetailsAsync(item);
        }

        private async void Translate_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is null) return;
            await ViewModel.TranslateSearchResultsAsync();
        }

        /// <summary>
        /// The paging buttons are refreshed only after the page change finishes, so their state
        /// reflects the new page.
        /// </summary>
        private async void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is null) return;
            await ViewModel.PrevPageAsync();
            UpdatePagingButtons();
        }

        private async void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel is null) return;
            await ViewModel.NextPageAsync();
            UpdatePagingButtons();
        }

        private void UpdatePagingButtons()
        {
            if (ViewModel is null) return;
            PrevPageButton.IsEnabled = ViewModel.CanPrevPage;
            NextPageButton.IsEnabled = ViewModel.CanNextPage;
        }

        /// <summary>
        /// The source comes from the selected ComboBoxItem's Tag; an item without a string Tag is
        /// ignored.
        /// </summary>
        private void PackSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModel is null) return;
            if (PackSourceBox.SelectedItem is ComboBoxItem i && i.Tag is string tag)
                ViewModel.SetPackSource(tag);
        }

        private void BackToResults_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.CloseDetails();
        }

        /// <summary>
        /// The version chosen here is what BrowseInstall_Click later installs.
        /// </summary>
        private void VersionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModel is null) return;
            ViewModel.SelectedProjectVersion = VersionList.SelectedItem as ModrinthVersionItem;
        }
    }
}
