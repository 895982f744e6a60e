/*
 * Binds the log page to the LogViewModel passed as the navigation parameter. Any other parameter
 * leaves ViewModel and DataContext unchanged.
 */
using MelleTec.ViewModels;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace MelleTec.Views;

/// <summary>日志页：启动器的全部日志，实时追加。</summary>
public sealed partial class LogPage : Page
{
    public LogViewModel ViewModel { get; private set; }

    public LogPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is LogViewModel vm)
        {
            ViewModel = vm;
            DataContext = vm;
        }
    }
}
