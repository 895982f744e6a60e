/*
 * Settings page that takes its SettingsViewModel from the navigation parameter and reloads it on
 * each navigation. It sends a typed or browsed Java executable path on to that view model.
 */
using MelleTec.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;

namespace MelleTec.Views;

/// <summary>设置页：Java、内存、主题与进程优先级，修改后自动保存。</summary>
public sealed partial class SettingsPage : Page
{
    public SettingsViewModel ViewModel { get; private set; }

    public SettingsPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is SettingsViewModel vm)
        {
            ViewModel = vm;
            DataContext = vm;
            // This runs on every arrival at the page, not once per page object.
            vm.Load();
        }
    }

    private void ApplyJavaPath_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed text goes through as it is, so an empty box still reaches SetManualJavaPath.
        ViewModel?.SetManualJavaPath(ManualJavaPathBox.Text.Trim());
    }

    private async void BrowseJava_Click(object sender, RoutedEventArgs e)
    {
        // ViewModel stays null until a navigation brings one, so until then a click does nothing.
        if (ViewModel is null) return;
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
        picker.FileTypeFilter.Add(".exe");
        // An unpackaged WinUI app must hand the picker its window handle before showing it.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        var file = await picker.PickSingleFileAsync();
        // A cancelled picker gives null, and then the box and the setting stay as they were.
        if (file is null) return;
        // The box is filled as well, so it shows the same path the view model receives.
        ManualJavaPathBox.Text = file.Path;
        ViewModel.SetManualJavaPath(file.Path);
    }
}
