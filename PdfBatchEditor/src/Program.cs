/*
 * Runs Velopack's startup hooks, and on the first run after install shows a license agreement
 * dialog before the WPF app starts. If the agreement is declined, it shows a notice, tries to
 * launch the installer's Update.exe with --uninstall, and exits. Otherwise it creates App, loads
 * its XAML and runs the message loop.
 */
using System.IO;
using System.Windows;
using PdfBatchEditor.Views;
using Velopack;

namespace PdfBatchEditor;

public static class Program
{
    /// <summary>
    /// Only the first-run callback sets this, and it is read right after Run returns, so the
    /// callback has to fire during Run for the dialog to appear.
    /// </summary>
    private static bool _showEula;

    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build()
            .OnFirstRun((_) => _showEula = true)
            .Run();

        if (_showEula)
        {
            var eulaWindow = new EulaWindow();
            eulaWindow.ShowDialog();

            if (!eulaWindow.Accepted)
            {
                MessageBox.Show(
                    "The license agreement was not accepted.\n\n" +
                    "PDF Batch Editor will now be removed from your computer.",
                    "PDF Batch Editor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Any failure while finding or starting the uninstaller is swallowed, so the
                // process still exits below.
                try
                {
                    // Update.exe sits one directory above the "current" folder
                    var currentDir = System.IO.Path.GetDirectoryName(Environment.ProcessPath);
                    if (currentDir != null)
                    {
                        // The path is resolved relative to the executable's folder, so Update.exe
                        // is only found when the app runs from an installed layout.
                        var updateExe = System.IO.Path.Combine(currentDir, "..", "Update.exe");
                        if (System.IO.File.Exists(updateExe))
                        {
                            System.Diagnostics.Process.Start(updateExe, "--uninstall");
                        }
                    }
                }
                catch { }

                Environment.Exit(0);
                return;
            }
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
