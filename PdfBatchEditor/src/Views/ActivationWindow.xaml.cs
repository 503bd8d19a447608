/*
 * Drives a license window with three panels: loading, activation form and license info. On load it
 * asks the license service whether the license is valid and switches to either the info panel or
 * the form. Activation validates the inputs and then calls the service. Deactivation asks for
 * confirmation and then returns to a cleared form. Errors appear in StatusLabel. The service is
 * optional: without it the form still shows, but activation reports an error.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.Views;

public partial class ActivationWindow : Window
{
    private static readonly Regex EmailRegex = new(
        @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
        RegexOptions.Compiled);

    /// <summary>
    /// This is null when the provider has no ILicenseClientService registration, so every handler
    /// checks it before use.
    /// </summary>
    private readonly ILicenseClientService? _licenseService;

    public ActivationWindow(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _licenseService = serviceProvider.GetService<ILicenseClientService>();

        Loaded += ActivationWindow_Loaded;
    }

    private async void ActivationWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await CheckLicenseStatusAsync();
    }

    /// <summary>
    /// Exceptions from the validity check and from loading details both land in the catch. In the
    /// second case the info panel has already been shown and is swapped back to the form.
    /// </summary>
    private async Task CheckLicenseStatusAsync()
    {
        if (_licenseService == null)
        {
            // No license service available, show activation form
            ShowActivationForm();
            return;
        }

        try
        {
            if (await _licenseService.IsLicenseValidAsync())
            {
                await ShowLicenseInfoAsync();
            }
            else
            {
                ShowActivationForm();
            }
        }
        catch
        {
            // On error, show activation form
            ShowActivationForm();
        }
    }

    /// <summary>
    /// The hardware ID is filled in each time the form is shown, so the copy button always has a
    /// value when a service exists.
    /// </summary>
    private void ShowActivationForm()
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        ActivationFormPanel.Visibility = Visibility.Visible;
        LicenseInfoPanel.Visibility = Visibility.Collapsed;

        // Prefill hardware ID
        if (_licenseService != null)
        {
            HardwareIdTextBox.Text = _licenseService.GetHardwareId();
        }
    }

    /// <summary>
    /// The panels switch before the details are awaited, so the info labels stay blank until
    /// details arrive. Null details leave them blank.
    /// </summary>
    private async Task ShowLicenseInfoAsync()
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        ActivationFormPanel.Visibility = Visibility.Collapsed;
        LicenseInfoPanel.Visibility = Visibility.Visible;

        if (_licenseService != null)
        {
            var details = await _licenseService.GetLicenseDetailsAsync();
            if (details != null)
            {
                LicenseEmailLabel.Text = details.Email;
                // Formats as the full month name, a two-digit day and a four-digit year.
                LicenseExpirationLabel.Text = details.ExpirationDate.ToString("MMMM dd, yyyy");
                LicenseHardwareIdLabel.Text = details.TruncatedHardwareId;
            }
        }
    }

    /// <summary>
    /// The button stays disabled during the 1.5 second swap. Otherwise a second click would save
    /// "Copied!" as the original content and restore it later.
    /// </summary>
    private async void OnCopyHardwareId(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(HardwareIdTextBox.Text))
        {
            Clipboard.SetText(HardwareIdTextBox.Text);
            if (sender is Button button)
            {
                var original = button.Content;
                button.Content = "Copied!";
                button.IsEnabled = false;
                await Task.Delay(1500);
                button.Content = original;
                button.IsEnabled = true;
            }
        }
    }

    private async void OnActivateClicked(object sender, RoutedEventArgs e)
    {
        if (_licenseService == null)
        {
            ShowError("License service not available.");
            return;
        }

        // Trimming happens before validation, so stray spaces never cause a mismatch.
        var activationKey = ActivationKeyTextBox.Text.Trim();
        var email = EmailTextBox.Text.Trim();
        var confirmEmail = ConfirmEmailTextBox.Text.Trim();

        // Validate
        if (string.IsNullOrEmpty(activationKey))
        {
            ShowError("Please enter an activation key.");
            return;
        }
        if (string.IsNullOrEmpty(email))
        {
            ShowError("Please enter an email address.");
            return;
        }
        if (!EmailRegex.IsMatch(email))
        {
            ShowError("Please enter a valid email address.");
            return;
        }
        if (email != confirmEmail)
        {
            ShowError("Email addresses do not match.");
            return;
        }

        try
        {
            // The button is disabled and any old error hidden while the call runs. The finally
            // block re-enables the button whether the call succeeds, fails or throws.
            ActivateButton.IsEnabled = false;
            ActivatingLabel.Visibility = Visibility.Visible;
            StatusLabel.Visibility = Visibility.Collapsed;

            var result = await _licenseService.ActivateLicenseAsync(activationKey, email);

            if (result.IsSuccess)
            {
                await ShowLicenseInfoAsync();
            }
            else
            {
                // The service's own message is preferred, and the generic text is used only when
                // it gives none.
                ShowError(result.ErrorMessage ?? "Activation failed. Please try again.");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Activation error: {ex.Message}");
        }
        finally
        {
            ActivateButton.IsEnabled = true;
            ActivatingLabel.Visibility = Visibility.Collapsed;
        }
    }

    private async void OnDeactivateClicked(object sender, RoutedEventArgs e)
    {
        // Nothing happens when the service is missing or the user answers No.
        if (_licenseService == null) return;

        var result = MessageBox.Show(
            "Are you sure you want to deactivate this license? You will need to reactivate to continue using PDF Batch Editor.",
            "Confirm Deactivation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            try
            {
                if (await _licenseService.DeactivateLicenseAsync())
                {
                    ShowActivationForm();
                    // Clears the key and email fields and hides any earlier error. The prefilled
                    // hardware ID is kept.
                    ClearForm();
                }
                else
                {
                    MessageBox.Show("Failed to deactivate license.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Deactivation error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The message stays visible until the next activation attempt or ClearForm hides it.
    /// </summary>
    private void ShowError(string message)
    {
        StatusLabel.Text = message;
        StatusLabel.Visibility = Visibility.Visible;
    }

    private void ClearForm()
    {
        ActivationKeyTextBox.Clear();
        EmailTextBox.Clear();
        ConfirmEmailTextBox.Clear();
        StatusLabel.Visibility = Visibility.Collapsed;
    }
}
