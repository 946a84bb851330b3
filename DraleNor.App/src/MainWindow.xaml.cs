namespace DraleNor.App;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// The settings screen over MainViewModel; the licence buttons and the learning switch call the
/// view model's asynchronous methods.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source == Tabs && Tabs.SelectedItem == UpdatesTab) _ = _viewModel.UpdateTabOpenedAsync();
    }

    private async void Learning_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.SetLearningFromUserEnabledAsync(((CheckBox)sender).IsChecked == true);
        }
        catch (Exception error)
        {
            _viewModel.Status = error.Message;
        }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (await _viewModel.ActivateLicenseAsync(_viewModel.LicenseEmail, LicenseKey.Password)) LicenseKey.Clear();
    }

    private async void Validate_Click(object sender, RoutedEventArgs e) => await _viewModel.ValidateLicenseAsync();

    private async void Deactivate_Click(object sender, RoutedEventArgs e) => await _viewModel.DeactivateLicenseAsync();

    private void ChangeLicense_Click(object sender, RoutedEventArgs e) => _viewModel.BeginChangeLicense();

    private void CancelChange_Click(object sender, RoutedEventArgs e)
    {
        LicenseKey.Clear();
        _viewModel.CancelChangeLicense();
    }
}
