/*
 * Sets the main view model as the window's data context and asks it to load the module whose tab
 * is selected in the navigation control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalveVex.App.ViewModels;
using Wpf.Ui.Controls;

namespace GalveVex.App;

public partial class MainWindow : FluentWindow
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private async void OnNavigationChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors, so only changes raised by Navigation
        // itself start a load.
        if (!ReferenceEquals(e.Source, Navigation)) return;
        if (DataContext is not MainViewModel viewModel || Navigation.SelectedItem is not TabItem tab) return;
        try
        {
            await viewModel.LoadModuleAsync(tab.Uid);
        }
        catch (Exception ex)
        {
            // Logged here because an exception escaping this async void handler would reach the
            // dispatcher handler and close the app.
            Serilog.Log.Error(ex, "Falha ao trocar para o módulo {Module}", tab.Uid);
        }
    }
}
