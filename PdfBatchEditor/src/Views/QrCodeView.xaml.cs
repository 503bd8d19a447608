/*
 * Code-behind that forwards mouse clicks in the QR code view to its view model's commands and
 * properties, or to the window's main view model for log navigation; each handler does nothing
 * unless the expected DataContext type is present.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class QrCodeView : UserControl
{
    public QrCodeView()
    {
        InitializeComponent();
    }

    private void OverwriteRadio_PreviewClick(object sender, MouseButtonEventArgs e)
    {
        // Mark the event handled so the RadioButton does not change itself,
        // then drive the value through the command.
        e.Handled = true;
        if (DataContext is QrCodeViewModel vm)
            vm.TrySetOverwriteCommand.Execute(null);
    }

    private void Help_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is QrCodeViewModel vm)
            vm.ToggleHelpCommand.Execute(null);
    }

    private void HelpClose_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is QrCodeViewModel vm)
            vm.ShowHelp = false;
        // Marking the click handled stops it bubbling to enclosing elements, such as the backdrop,
        // if the close control sits inside it.
        e.Handled = true;
    }

    private void HelpOverlay_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking the dim backdrop closes the popup.
        if (DataContext is QrCodeViewModel vm)
            vm.ShowHelp = false;
    }

    private void ViewLog_Click(object sender, MouseButtonEventArgs e)
    {
        // Navigation comes from the hosting window's DataContext, not this view's; outside a
        // window, nothing happens.
        if (Window.GetWindow(this)?.DataContext is PdfBatchEditor.ViewModels.MainViewModel main)
            main.NavigateToCommand.Execute("logs");
    }
}
