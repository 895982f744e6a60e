using MelleTec.ViewModels;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace MelleTec.Views;

/// <summary>首页：当前版本与启动、服务器状态、Java 概览、最近日志。</summary>
public sealed partial class MainPage : Page
{
    public MainViewModel ViewModel { get; private set; }

    public MainPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is MainViewModel vm)
        {
            ViewModel = vm;
            DataContext = vm;
            // Not awaited: the page shows at once and the bound values fill in as loading finishes.
            vm.InitializeAsync();
        }
    }
}
