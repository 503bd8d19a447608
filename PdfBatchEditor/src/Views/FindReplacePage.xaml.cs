/*
 * Code-behind for a WPF user control whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace PdfBatchEditor.Views;

public partial class FindReplacePage : UserControl
{
    public FindReplacePage()
    {
        InitializeComponent();
    }
}
