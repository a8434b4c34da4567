using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvveVex.Services;

namespace EvveVex.Views
{
    /// <summary>
    /// Backs up a connected iPhone through iPhoneBackupService: choose the device, settle its
    /// backup encryption, then run the backup. On success SelectedBackupPath is the backup folder
    /// and the wizard closes with true.
    /// </summary>
    public partial class NewBackupWizard : Window
    {
        private iPhoneDevice? _device;
        private bool _encryptionEnabled;
        /// <summary>
        /// Set only while a backup runs; closing the wizard (Cancel included) cancels it.
        /// </summary>
        private CancellationTokenSource? _cancellation;

        public string? SelectedBackupPath { get; private set; }

        public NewBackupWizard()
        {
            InitializeComponent();
            Loaded += (s, e) => RefreshDevices();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshDevices();
        }

        private async void RefreshDevices()
        {
            RefreshButton.IsEnabled = false;
            NextButton.IsEnabled = false;
            ShowError(null);
            DevicesList.ItemsSource = null;
            DeviceMessageText.Text = "Looking for connected devices...";

            try
            {
                // The driver check may start a Windows service, so both steps run off the UI thread.
                var (driverInstalled, devices) = await Task.Run(() =>
                    iPhoneBackupService.IsDriverInstalled()
                        ? (true, iPhoneBackupService.DetectDevices())
                        : (false, new List<iPhoneDevice>()));

                DevicesList.ItemsSource = devices;
                if (!driverInstalled)
                {
                    DeviceMessageText.Text = "Apple Mobile Device Support is not installed. Install the Apple Devices app or iTunes, then click Refresh.";
                }
                else if (devices.Count == 0)
                {
                    DeviceMessageText.Text = "No iPhone found. Connect your iPhone with a USB cable, unlock it and tap 'Trust This Computer', then click Refresh.";
                }
                else
                {
                    DeviceMessageText.Text = string.Empty;
                    DevicesList.SelectedIndex = 0;
                    NextButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                DeviceMessageText.Text = string.Empty;
                ShowError(ex.Message);
            }
            finally
            {
                RefreshButton.IsEnabled = true;
            }
        }

        private async void Next_Click(object sender, RoutedEventArgs e)
        {
            ShowError(null);
            if (DevicePage.Visibility == Visibility.Visible)
            {
                await ShowEncryptionPage();
            }
            else if (EncryptionPage.Visibility == Visibility.Visible)
            {
                await StartBackup();
            }
        }

        private async Task ShowEncryptionPage()
        {
            if (DevicesList.SelectedItem is not iPhoneDevice device)
            {
                return;
            }

            _device = device;
            NextButton.IsEnabled = false;
            _encryptionEnabled = await Task.Run(() => iPhoneBackupService.IsBackupEncryptionEnabled(device.UDID));
            NextButton.IsEnabled = true;

            EncryptedPanel.Visibility = _encryptionEnabled ? Visibility.Visible : Visibility.Collapsed;
            NotEncryptedPanel.Visibility = _encryptionEnabled ? Visibility.Collapsed : Visibility.Visible;
            DevicePage.Visibility = Visibility.Collapsed;
            EncryptionPage.Visibility = Visibility.Visible;
            NextButton.Content = "Back Up";
        }

        private async Task StartBackup()
        {
            var udid = _device!.UDID;
            bool encrypted;
            string password;

            if (_encryptionEnabled)
            {
                // The device encrypts with its existing password, so that one must be right.
                encrypted = true;
                password = ExistingPasswordBox.Password;
                NextButton.IsEnabled = false;
                var valid = await Task.Run(() => iPhoneBackupService.ValidateBackupPassword(udid, password));
                NextButton.IsEnabled = true;
                if (!valid)
                {
                    ShowError("That backup password is not correct.");
                    return;
                }
            }
            else
            {
                encrypted = EncryptCheckBox.IsChecked == true;
                password = encrypted ? NewPasswordBox.Password : string.Empty;
                if (encrypted && (password.Length == 0 || password != ConfirmPasswordBox.Password))
                {
                    ShowError("Enter the same new password in both boxes.");
                    return;
                }
            }

            EncryptionPage.Visibility = Visibility.Collapsed;
            ProgressPage.Visibility = Visibility.Visible;
            NextButton.IsEnabled = false;
            BackupProgressBar.Value = 0;
            var cancellation = _cancellation = new CancellationTokenSource();

            // Progress created here reports on the UI thread. File reports carry no percentage, so
            // they only change the status line.
            var progress = new Progress<BackupProgress>(p =>
            {
                BackupStatusText.Text = p.StatusMessage;
                if (p.PercentComplete > 0)
                {
                    BackupProgressBar.Value = p.PercentComplete;
                }
            });

            string? backupPath = null;
            Exception? failure = null;
            try
            {
                backupPath = await iPhoneBackupService.CreateBackupAsync(udid, encrypted, password, progress, cancellation.Token);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            _cancellation = null;

            if (backupPath != null)
            {
                SelectedBackupPath = backupPath;
                DialogResult = true;
            }
            else if (failure is OperationCanceledException)
            {
                DialogResult = false;
            }
            else
            {
                // The wizard stays open with the failure shown, so the backup can be tried again.
                ShowError(failure?.Message);
                ProgressPage.Visibility = Visibility.Collapsed;
                EncryptionPage.Visibility = Visibility.Visible;
                NextButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing the window while a backup runs cancels the backup; the wizard closes once it
        /// has stopped.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (_cancellation != null)
            {
                _cancellation.Cancel();
                e.Cancel = true;
            }
            base.OnClosing(e);
        }

        private void ShowError(string? message)
        {
            ErrorText.Text = message ?? string.Empty;
            ErrorText.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
