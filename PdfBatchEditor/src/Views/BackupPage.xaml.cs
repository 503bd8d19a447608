/*
 * Code-behind for the backup view; its constructor only loads the XAML-declared layout.
 */
using System.Windows.Controls;

namespace PdfBatchEditor.Views;

public partial class BackupPage : UserControl
{
    public BackupPage()
    {
        InitializeComponent();
    }
}
