using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace PdfBatchEditor.Views
{
    public partial class SupportWindow : Window
    {
        private readonly Services.ILicenseClientService? _licenseService;

        public SupportWindow(System.IServiceProvider serviceProvider)
        {
            InitializeComponent();
            // GetService rather than GetRequiredService, so the form still opens without a license
            // service and reports the gap on send.
            _licenseService = serviceProvider.GetService<Services.ILicenseClientService>();
            Loaded += SupportWindow_Loaded;
        }

        private async void SupportWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Pre-fill email from license if available
            if (_licenseService != null)
            {
                var email = await _licenseService.GetLicenseEmailAsync();
                if (!string.IsNullOrEmpty(email))
                {
                    // A stored license email replaces the field text; when there is none the field
                    // is left as it was.
                    EmailTextBox.Text = email;
                }
            }
        }

        private async void OnSendClicked(object sender, RoutedEventArgs e)
        {
            var email = EmailTextBox.Text.Trim();
            var subject = SubjectTextBox.Text.Trim();
            var message = MessageTextBox.Text.Trim();

            if (string.IsNullOrEmpty(email))
            {
                ShowStatus("Please enter your email address.", true);
                return;
            }

            if (string.IsNullOrEmpty(subject))
            {
                ShowStatus("Please enter a subject.", true);
                return;
            }

            if (string.IsNullOrEmpty(message))
            {
                ShowStatus("Please enter a message.", true);
                return;
            }

            if (_licenseService == null)
            {
                ShowStatus("Support service is not available.", true);
                return;
            }

            // Sending is disabled while the request runs so a double click cannot send the message
            // twice.
            SendButton.IsEnabled = false;
            SendingLabel.Visibility = Visibility.Visible;
            StatusLabel.Visibility = Visibility.Collapsed;

            var success = await _licenseService.SendSupportTicketAsync(email, subject, message);

            SendingLabel.Visibility = Visibility.Collapsed;

            if (success)
            {
                ShowStatus("Message sent successfully! We'll get back to you soon.", false);
                // Clear the form
                SubjectTextBox.Text = string.Empty;
                MessageTextBox.Text = string.Empty;
            }
            else
            {
                ShowStatus("Failed to send message. Please try again or email us directly.", true);
                // Only a failed send re-enables the button, letting the user retry with the text
                // still in place.
                SendButton.IsEnabled = true;
            }
        }

        private void ShowStatus(string text, bool isError)
        {
            StatusLabel.Text = text;
            StatusLabel.Foreground = isError
                ? (System.Windows.Media.Brush)FindResource("AccentBrush")
                : (System.Windows.Media.Brush)FindResource("GreenBrush");
            StatusLabel.Visibility = Visibility.Visible;
        }

        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
