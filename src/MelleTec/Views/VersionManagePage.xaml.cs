/*
 * A page for managing one version, which creates its view model and binds it as the data context
 * so the view model holds all state and does the work. Navigating here with a non-blank string
 * loads that version. The folder buttons open directories in Explorer, creating the mods and saves
 * folders first. Delete asks for confirmation, calls the view model, and returns to the selection
 * page only if deletion succeeds.
 */
using MelleTec.Services;
using MelleTec.ViewModels;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Diagnostics;
using System.IO;
using Windows.ApplicationModel.DataTransfer;

namespace MelleTec.Views
{
    public sealed partial class VersionManagePage : Page
    {
        public VersionManageViewModel ViewModel { get; } = new VersionManageViewModel();

        public VersionManagePage()
        {
            this.InitializeComponent();
            this.DataContext = ViewModel;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Null, empty or whitespace parameters skip loading and leave the view model as
            // constructed. The load task is not awaited, so navigation finishes before loading
            // does.
            if (e.Parameter is string value && !string.IsNullOrWhiteSpace(value))
            {
                ViewModel.LoadAsync(value);
            }
        }

        private void Back_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The main window's named navigation is used whenever it is available; the frame's
            // back stack is used only when the app window is not a MainWindow.
            if (App.MainWindow is MainWindow mainWindow)
            {
                mainWindow.NavigateTo("Select");
            }
            else if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }

        private void OpenVersionFolder_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            OpenFolder(ViewModel.VersionDir);
        }

        private void OpenModsFolder_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The mods folder may not exist yet, so it is created first; otherwise OpenFolder
            // would silently do nothing.
            Directory.CreateDirectory(ViewModel.ModsDir);
            OpenFolder(ViewModel.ModsDir);
        }

        private void OpenSavesFolder_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            Directory.CreateDirectory(ViewModel.SavesDir);
            OpenFolder(ViewModel.SavesDir);
        }

        private void CopyPath_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                DataPackage package = new DataPackage();
                package.SetText(ViewModel.VersionDir);
                // Clipboard errors are logged here instead of escaping the event handler.
                Clipboard.SetContent(package);
            }
            catch (Exception ex)
            {
                LogService.Instance.Log("复制路径失败：" + ex.Message);
            }
        }

        private async void SetCurrent_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            await ViewModel.SetCurrentAsync();
        }

        private async void Delete_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            ContentDialog dialog = new ContentDialog();
            dialog.Title = "删除版本";
            dialog.Content = "确定要删除版本「" + ViewModel.VersionName + "」吗？\n\n" + "该版本的文件将从磁盘删除；共享的库与资源文件不受影响，其他版本仍可正常启动。";
            dialog.PrimaryButtonText = "删除";
            dialog.CloseButtonText = "取消";
            // Making Cancel the default means pressing Enter does not delete.
            dialog.DefaultButton = ContentDialogButton.Close;
            // WinUI 3 requires a XamlRoot on ContentDialog before ShowAsync can display it.
            dialog.XamlRoot = XamlRoot;

            ContentDialogResult result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            bool deleted = await ViewModel.DeleteAsync();
            // If deletion reports failure, the page stays open on the same version.
            if (deleted && App.MainWindow is MainWindow mainWindow)
            {
                mainWindow.NavigateTo("Select");
            }
        }

        private static void OpenFolder(string path)
        {
            try
            {
                // A missing folder is ignored without logging.
                if (!Directory.Exists(path))
                {
                    return;
                }
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = "explorer.exe";
                // ArgumentList passes the path as a single argument, so spaces in it do not split
                // it.
                startInfo.ArgumentList.Add(path);
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                LogService.Instance.Log("打开文件夹失败：" + ex.Message);
            }
        }
    }
}
