/*
 * Code-behind that takes a NetworkViewModel as the navigation parameter, binds it and loads it,
 * then sends selection changes from the source list and the combo box to it. Both handlers do
 * nothing until a view model has arrived.
 */
using System.Linq;
using MelleTec.Services;
using MelleTec.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace MelleTec.Views;

public sealed partial class NetworkPage : Page
{
    public NetworkViewModel ViewModel { get; private set; }

    public NetworkPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter leaves ViewModel null, so both selection handlers return early.
        if (e.Parameter is NetworkViewModel vm)
        {
            ViewModel = vm;
            DataContext = vm;
            vm.Load();
            // Auto-select the active source in the list
            var active = vm.Sources.FirstOrDefault(s => s.IsSelected);
            if (active != null)
                SourceList.SelectedItem = active;
        }
    }

    private void SourceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewModel == null) return;
        if (SourceList.SelectedItem is DownloadSourceItem item)
            ViewModel.SelectSource(item);
    }

    private void VanillaSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewModel == null) return;
        // Only combo items whose Tag is a string id reach the view model; others are ignored.
        if (VanillaSourceBox?.SelectedItem is ComboBoxItem item && item.Tag is string id)
            ViewModel.SelectVanillaSource(id);
    }
}
