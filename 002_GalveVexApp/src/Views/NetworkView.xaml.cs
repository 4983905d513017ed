/*
 * On load, the view asks its network view model to initialize; on unload, it cancels that model's
 * scan. Any other data context is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using GalveVex.App.ViewModels;

namespace GalveVex.App.Views;

public partial class NetworkView : UserControl
{
    public NetworkView()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is NetworkViewModel viewModel)
        {
            await viewModel.InitializeAsync();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is NetworkViewModel viewModel)
        {
            viewModel.CancelScan();
        }
    }
}
