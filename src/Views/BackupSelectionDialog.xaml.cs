using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using EvveVex.Services;

namespace EvveVex.Views
{
    /// <summary>
    /// Lists the backups found on this computer. Load (or a double-click) returns the chosen one in
    /// SelectedBackup; "Load other database file..." returns LoadOtherDatabaseRequested instead.
    /// </summary>
    public partial class BackupSelectionDialog : Window
    {
        public BackupInfo? SelectedBackup { get; private set; }
        public bool LoadOtherDatabaseRequested { get; private set; }

        public BackupSelectionDialog(List<BackupInfo> backups)
        {
            InitializeComponent();
            BackupsList.ItemsSource = backups;

            if (backups.Count == 0)
            {
                BackupsList.Visibility = Visibility.Collapsed;
                NoBackupsText.Visibility = Visibility.Visible;
                LoadButton.IsEnabled = false;
            }
            else
            {
                BackupsList.SelectedIndex = 0;
            }
        }

        private void Load_Click(object sender, RoutedEventArgs e)
        {
            if (BackupsList.SelectedItem is BackupInfo backup)
            {
                SelectedBackup = backup;
                DialogResult = true;
            }
        }

        private void BackupsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Load_Click(sender, e);
        }

        private void LoadOtherDatabase_Click(object sender, RoutedEventArgs e)
        {
            LoadOtherDatabaseRequested = true;
            DialogResult = true;
        }
    }
}
