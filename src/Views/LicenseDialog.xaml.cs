/*
 * A dialog window that shows whether a license is active and lets the user activate it with a key
 * or deactivate it, with each action going through LicenseManager. When the window loads, the
 * status refresh reads the license state and switches the labels and controls between an activated
 * view and a free view. During each asynchronous call the relevant buttons are disabled, and they
 * are restored on failure or exception. A successful activation closes the window with a true
 * dialog result, while a successful deactivation re-runs the status refresh and keeps the window
 * open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using EvveVex.Services;

namespace EvveVex.Views;

public partial class LicenseDialog : Window
{
    public LicenseDialog()
    {
        InitializeComponent();
        Loaded += LicenseDialog_Loaded;
        LicenseKeyTextBox.TextChanged += LicenseKeyTextBox_TextChanged;
    }

    private void LicenseDialog_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // Both branches rewrite the same labels and control states, so this can be re-run after a
        // deactivation to flip the view back to free mode.
        var licenseInfo = LicenseManager.GetLicenseInfo();
        
        if (licenseInfo.IsValid)
        {
            StatusText.Text = "EvveVex Pro (Active)";
            StatusDetailsText.Text = 
                $"• Licensed to: {licenseInfo.Email}\n" +
                $"• Activated: {licenseInfo.ActivatedDate:yyyy-MM-dd}\n" +
                $"• This device is activated\n" +
                $"• License allows up to {licenseInfo.MaxDevices} devices";
            
            // Show deactivate button
            DeactivateButton.Visibility = Visibility.Visible;
            
            // Disable activation if already activated
            LicenseKeyTextBox.IsEnabled = false;
            // The key box is disabled, so typing cannot fire TextChanged and re-enable this
            // button.
            ActivateButton.Content = "Activated";
            ActivateButton.IsEnabled = false;
        }
        else
        {
            StatusText.Text = "Free Version";
            StatusDetailsText.Text = 
                "• Limited to 250 messages per conversation\n" +
                "• CSV export only\n" +
                "• No iPhone backup features";
            
            // Hide deactivate button
            DeactivateButton.Visibility = Visibility.Collapsed;
            
            // Enable activation
            LicenseKeyTextBox.IsEnabled = true;
            // This branch leaves ActivateButton.IsEnabled as it was, and the TextChanged handler
            // enables it once the box holds non-whitespace text. After a deactivation it therefore
            // stays disabled until the key text changes.
            ActivateButton.Content = "Activate";
        }
    }

    private void LicenseKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Whitespace-only input such as "   " gives false here, so Activate stays disabled.
        ActivateButton.IsEnabled = !string.IsNullOrWhiteSpace(LicenseKeyTextBox.Text);
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // If Text is null, ?. yields null, and the next check rejects that along with empty or
        // whitespace keys. Trimming means "  ABC " is sent as "ABC".
        var licenseKey = LicenseKeyTextBox.Text?.Trim();
        
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            MessageBox.Show(
                "Please enter a license key.",
                "Invalid License Key",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Disable UI during activation
        ActivateButton.IsEnabled = false;
        LicenseKeyTextBox.IsEnabled = false;
        // Cancel is locked too, so the window cannot be dismissed through it while the await is
        // pending.
        CancelButton.IsEnabled = false;
        ActivateButton.Content = "Activating...";

        try
        {
            // The await resumes on the UI thread's context, so the control updates below run
            // there. Any exception it throws lands in the catch rather than escaping the async
            // void handler.
            var (success, message) = await LicenseManager.ActivateLicenseAsync(licenseKey);

            if (success)
            {
                MessageBox.Show(message, 
                    "Activation Successful", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
                
                // Only this path reports true to whoever opened the window as a dialog.
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show(message, 
                    "Activation Failed", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
                
                // Re-enable UI
                ActivateButton.IsEnabled = true;
                LicenseKeyTextBox.IsEnabled = true;
                CancelButton.IsEnabled = true;
                ActivateButton.Content = "Activate";
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is shown. Each restore block must re-enable exactly the
            // controls that were disabled before the await.
            MessageBox.Show(
                $"An error occurred during activation:\n\n{ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            
            // Re-enable UI
            ActivateButton.IsEnabled = true;
            LicenseKeyTextBox.IsEnabled = true;
            CancelButton.IsEnabled = true;
            ActivateButton.Content = "Activate";
        }
    }

    private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Are you sure you want to deactivate this license?\n\n" +
            "This will free up one device slot so you can activate on another device.\n\n" +
            "You can reactivate on this device later using the same license key.",
            "Deactivate License",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Any answer other than Yes leaves the license and controls untouched.
        if (result != MessageBoxResult.Yes)
            return;

        // Disable UI during deactivation
        DeactivateButton.IsEnabled = false;
        CancelButton.IsEnabled = false;

        try
        {
            var (success, message) = await LicenseManager.DeactivateLicenseAsync();

            if (success)
            {
                MessageBox.Show(message, 
                    "Deactivation Successful", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
                
                // UpdateStatus collapses the Deactivate button but does not reset its IsEnabled,
                // which stays false. It also leaves Cancel alone, hence the next line.
                UpdateStatus();
                CancelButton.IsEnabled = true;
            }
            else
            {
                MessageBox.Show(message, 
                    "Deactivation Failed", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
                
                // Re-enable UI
                DeactivateButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"An error occurred during deactivation:\n\n{ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            
            // Re-enable UI
            DeactivateButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Cancel always reports false to the caller.
        DialogResult = false;
        Close();
    }

    private void PurchaseLink_Click(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // With UseShellExecute set to true, the shell opens the link's absolute URI with its
            // default handler. Without it, Process.Start would try to run the URI as an
            // executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            // The event is marked handled only after a successful launch.
            e.Handled = true;
        }
        catch
        {
            // If launching throws, the address is shown instead so the user can open it by hand.
            MessageBox.Show(
                $"Please visit: {e.Uri.AbsoluteUri}",
                "Open Browser",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
