/*
 * Displays the license text and records whether the user accepted it; the caller reads Accepted
 * after the window closes. The text comes from an embedded resource first, then a LICENSE.txt
 * beside the executable, then a fixed message, with each failure silently falling through to the
 * next source.
 */
using System.IO;
using System.Reflection;
using System.Windows;

namespace PdfBatchEditor.Views;

public partial class EulaWindow : Window
{
    /// <summary>True if the user clicked "I Accept".</summary>
    public bool Accepted { get; private set; }

    public EulaWindow()
    {
        InitializeComponent();
        LoadEulaText();
    }

    private void LoadEulaText()
    {
        try
        {
            // Load embedded resource
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "PdfBatchEditor.installer.LICENSE.txt";

            // GetManifestResourceStream returns null when no resource has this name, so a missing
            // resource falls through to the disk lookup just as an exception would.
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                EulaText.Text = reader.ReadToEnd();
                return;
            }
        }
        catch { }

        // Fallback: try loading from file on disk
        try
        {
            // If no directory can be derived from the assembly location, the current working
            // directory is searched instead.
            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            var licensePath = Path.Combine(exeDir, "LICENSE.txt");
            if (File.Exists(licensePath))
            {
                EulaText.Text = File.ReadAllText(licensePath);
                return;
            }
        }
        catch { }

        EulaText.Text = "License agreement could not be loaded. Please visit https://vendor.example for details.";
    }

    private void AcceptCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so an indeterminate state counts as not accepted.
        AcceptButton.IsEnabled = AcceptCheckBox.IsChecked == true;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        Close();
    }

    /// <summary>
    /// Closing through the title bar also leaves Accepted false, so callers cannot tell a decline
    /// from a dismissal.
    /// </summary>
    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        Close();
    }
}
