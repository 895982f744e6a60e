/*
 * Hosts the version selection page and takes its view model from navigation, reusing one passed as
 * the parameter or creating a new one, then starts loading.
 */
namespace MelleTec.Views;

public sealed partial class SelectVersionPage : global::Microsoft.UI.Xaml.Controls.Page
{
    public MelleTec.ViewModels.SelectVersionViewModel ViewModel { get; private set; }

    public SelectVersionPage()
    {
        this.InitializeComponent();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is ViewModels.SelectVersionViewModel existing)
        {
            ViewModel = existing;
            DataContext = existing;
            existing.LoadAsync();
            return;
        }

        // Any other parameter type leaves ViewModel and DataContext unchanged.
        if (e.Parameter is null)
        {
            ViewModel = new ViewModels.SelectVersionViewModel();
            DataContext = ViewModel;
            ViewModel.LoadAsync();
        }
    }
}
