/*
 * Code-behind for a page that shows account cards and passes user actions to an AccountViewModel
 * received as the navigation parameter. Navigation stores that view model, binds it as DataContext
 * and starts its initialization. Each click handler then calls a view-model method, and the
 * handlers do nothing until the view model has been set. Deleting an account first asks the user
 * to confirm in a dialog.
 */
using System;
using System.Runtime.CompilerServices;
using MelleTec.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;

namespace MelleTec.Views;

public sealed partial class AccountPage : Page
{
    /// <summary>
    /// These brushes are static, so every card shares them, and GetCardBorder picks between them.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush SelectedBorder =
        new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange);
    /// <summary>
    /// Alpha 0x33 over black gives a faint dark outline.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush NormalBorder =
        new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0x33, 0x00, 0x00, 0x00));

    public MelleTec.ViewModels.AccountViewModel? ViewModel { get; private set; }

    public AccountPage()
    {
        this.InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter, including null, leaves ViewModel null, so the click handlers return
        // without acting.
        if (e.Parameter is MelleTec.ViewModels.AccountViewModel vm)
        {
            ViewModel = vm;
            DataContext = vm;
            // This call is not awaited, so navigation finishes while initialization is still
            // running.
            vm.InitializeAsync();
        }
    }

    public static Microsoft.UI.Xaml.Media.Brush GetCardBorder(bool isSelected) =>
        isSelected ? SelectedBorder : NormalBorder;

    private void AccountCard_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        // The clicked element's DataContext must be an Account, or the click is ignored.
        var account = (sender as Microsoft.UI.Xaml.FrameworkElement)?.DataContext as MelleTec.Models.Account;
        if (account is not null)
        {
            ViewModel.SelectCard(account);
        }
    }

    private async void AddMicrosoft_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        // XamlRoot is passed so the view model can show its dialogs on this page's window.
        await ViewModel.AddMicrosoftAccountAsync(this.XamlRoot);
    }

    private async void AddOffline_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        await ViewModel.AddOfflineAccountAsync(this.XamlRoot);
    }

    private void Switch_Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.SwitchSelected();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        var target = ViewModel?.SelectedAccount;
        // The confirmation prompt names this account.
        if (target is null) return;

        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "删除账户",
            Content = $"确定要删除账户“{target.PlayerName}”吗？",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
            XamlRoot = this.XamlRoot,
        };
        // Close is the default button, so pressing Enter cancels, and only the Primary result
        // deletes.
        var result = await dialog.ShowAsync();
        if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
        {
            // The `!` holds because ViewModel was non-null when target was read.
            ViewModel!.DeleteSelected();
        }
    }
}
