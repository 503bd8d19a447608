using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

/// <summary>
/// The shell: file list, one page per job, the messages panel, and the licence, support and
/// diagnostics windows, which are built from the service provider it holds.
/// </summary>
public partial class MainWindow : Window
{
    private readonly IServiceProvider _serviceProvider;

    public MainWindow(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _serviceProvider = serviceProvider;
    }

    private void OnLicenseClicked(object sender, RoutedEventArgs e)
    {
        new ActivationWindow(_serviceProvider) { Owner = this }.ShowDialog();
        // Activation or deactivation may have changed what the pages allow.
        (DataContext as MainViewModel)?.OnLicenseChanged();
    }

    private void OnSupportClicked(object sender, RoutedEventArgs e)
    {
        new SupportWindow(_serviceProvider) { Owner = this }.ShowDialog();
    }

    private void OnDiagnosticsClicked(object sender, RoutedEventArgs e)
    {
        var file = (DataContext as MainViewModel)?.HighlightedFile;
        if (file == null)
        {
            MessageBox.Show("Select a file in the file list first.", "Diagnostics",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new DiagnosticWindow(_serviceProvider.GetRequiredService<PdfInspectorService>(), file.FullPath) { Owner = this }.Show();
    }
}
