/*
 * Shows a structural dump of one PDF from the inspector service, or a detailed exception report if
 * the dump fails, and lets the user copy or save whichever text resulted. The constructor fills in
 * the title and path label and defers the work to the Loaded event, so the async dump starts only
 * once the window is shown. Both outcomes store their text in _diagnosticText, which the copy and
 * save handlers read. ShowResult swaps the loading panel for the output box and enables those
 * buttons only after that text is set.
 */
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.Views;

public partial class DiagnosticWindow : Window
{
    private readonly PdfInspectorService _inspectorService;
    private readonly string _pdfPath;
    /// <summary>
    /// Empty until the Loaded handler finishes; copy and save are enabled only in ShowResult, after
    /// this holds the dump or the error report.
    /// </summary>
    private string _diagnosticText = string.Empty;

    public DiagnosticWindow(PdfInspectorService inspectorService, string pdfPath)
    {
        InitializeComponent();
        _inspectorService = inspectorService;
        _pdfPath = pdfPath;

        var fileName = Path.GetFileName(pdfPath);
        Title = $"PDF Diagnostic — {fileName}";
        FilePathLabel.Text = pdfPath;

        Loaded += DiagnosticWindow_Loaded;
    }

    /// <summary>
    /// An async void event handler, so every exception from the dump is caught here and turned into
    /// report text rather than escaping the handler.
    /// </summary>
    private async void DiagnosticWindow_Loaded(object sender, RoutedEventArgs e)
    {
        StatusLabel.Text = "Running...";

        try
        {
            _diagnosticText = await _inspectorService.DumpStructureAsync(_pdfPath);
            ShowResult(_diagnosticText, success: true);
        }
        catch (Exception ex)
        {
            var error = new StringBuilder();
            error.AppendLine($"Diagnostic FAILED for: {_pdfPath}");
            error.AppendLine();
            error.AppendLine($"Exception: {ex.GetType().FullName}");
            error.AppendLine($"Message:   {ex.Message}");
            error.AppendLine();

            // Walks the inner-exception chain numbering from 1; a wrapper around an IO error that
            // itself wraps another error yields sections Inner #1 and Inner #2.
            var inner = ex.InnerException;
            var depth = 1;
            while (inner != null)
            {
                error.AppendLine($"--- Inner #{depth} ---");
                error.AppendLine($"Type:    {inner.GetType().FullName}");
                error.AppendLine($"Message: {inner.Message}");
                error.AppendLine();
                inner = inner.InnerException;
                depth++;
            }

            error.AppendLine("--- Stack Trace ---");
            // ex.ToString() repeats the type and message but also carries the full stack trace,
            // including those of inner exceptions.
            error.AppendLine(ex.ToString());

            _diagnosticText = error.ToString();
            ShowResult(_diagnosticText, success: false);
        }
    }

    private void ShowResult(string text, bool success)
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        OutputTextBox.Visibility = Visibility.Visible;
        OutputTextBox.Text = text;
        CopyButton.IsEnabled = true;
        SaveButton.IsEnabled = true;

        // The line count is the number of '\n' characters plus one, so "a\nb\n" reports 3 lines
        // because the trailing newline adds an empty segment.
        StatusLabel.Text = success
            ? $"{text.Length:N0} chars, {text.Split('\n').Length:N0} lines"
            : "ERROR — see details below";
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(_diagnosticText);
            StatusLabel.Text = "Copied to clipboard";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not copy to clipboard:\n\n{ex.Message}", "Copy Failed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var pdfName = Path.GetFileNameWithoutExtension(_pdfPath);
        var dialog = new SaveFileDialog
        {
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            Title = "Save PDF Diagnostic",
            FileName = $"{pdfName}-diagnostic.txt"
        };

        var lastDir = DialogMemory.GetDirectory("DiagnoseSaveReport");
        if (lastDir != null) dialog.InitialDirectory = lastDir;

        if (dialog.ShowDialog() != true)
            return;

        // The directory is remembered before the write is attempted, so a save that then fails
        // still updates it.
        DialogMemory.SetDirectory("DiagnoseSaveReport", dialog.FileName);

        try
        {
            // Writes whatever _diagnosticText holds, so a failed run saves the error report
            // instead of a dump.
            File.WriteAllText(dialog.FileName, _diagnosticText);
            StatusLabel.Text = $"Saved: {Path.GetFileName(dialog.FileName)}";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not save file:\n\n{ex.Message}", "Save Failed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
