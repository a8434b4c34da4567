using System;
using System.Windows;
using System.Windows.Controls;
using EvveVex.Models;
using EvveVex.Services;
using EvveVex.ViewModels;
using Microsoft.Win32;

namespace EvveVex.Views
{
    /// <summary>
    /// Shows the ConversationViewModel that MainWindow sets as DataContext, with its edit mode and
    /// the edited copy of the database.
    /// </summary>
    public partial class ConversationView : UserControl
    {
        public ConversationView()
        {
            InitializeComponent();
        }

        private ConversationViewModel? ViewModel => DataContext as ConversationViewModel;

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.EnterEditMode();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.SaveEdits();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.CancelEdits();
        }

        private void DeleteMessage_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is Message message)
            {
                ViewModel?.DeleteMessage(message);
            }
        }

        /// <summary>
        /// Writes a copy of the loaded database without the hidden messages; the original file is
        /// left as it is.
        /// </summary>
        private void SaveEditedCopy_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = ViewModel;
            if (viewModel?.DatabasePath == null)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Save Edited Copy",
                FileName = "edited_messages.db",
                Filter = "Database Files (*.db)|*.db|All Files (*.*)|*.*",
                DefaultExt = ".db"
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                DatabaseManager.SaveEditedCopy(viewModel.DatabasePath, dialog.FileName, viewModel.GetAllDeletedMessageIDs());
                MessageBox.Show(
                    $"The edited copy was saved to:\n{dialog.FileName}\n\nLoad it with File > Load Database File... to view or export it.",
                    "Edited Copy Saved",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to save the edited copy:\n\n{ex.Message}",
                    "Save Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
