/*
 * Asks the user to confirm before deleting the view model's selected version, adding a note when
 * that version is current. Deletion runs only on the primary button.
 */
using System;
using MelleTec.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelleTec.Views;

public sealed partial class SelectVersionPage
{
    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var versionItem = ViewModel?.SelectedVersion;
        if (versionItem is null) return;

        // When the selected version is current, this flag adds the note that deleting it switches
        // to a remaining version.
        var wasCurrent = versionItem.IsCurrent;
        var dialog = new ContentDialog
        {
            Title = "删除版本",
            Content = $"确定要删除版本「{versionItem.Id}」吗？\n\n该版本的文件将从磁盘删除；共享的库与资源文件不受影响，其他版本仍可正常启动。"
                      + (wasCurrent ? "\n\n这是当前版本，删除后会自动切换到剩余的版本。" : ""),
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            await ViewModel!.DeleteAsync();
    }
}
