/*
 * A modal dialog that collects PDF export settings. Export_Click copies the control values into a
 * new PdfOptions and closes with DialogResult true. Cancel_Click closes with false. The two pick
 * buttons open a Windows Forms color picker, start it from the color already typed, and write the
 * choice back as #RRGGBB. The caller reads WasAccepted and Options after ShowDialog returns.
 */
using static EvveVex.Services.PdfGenerator;
using System;
using System.Windows;
using System.Windows.Controls;

namespace EvveVex.Views
{
    public partial class PdfExportDialog : Window
    {
        public PdfOptions Options { get; private set; }
        public bool WasAccepted { get; private set; }

        public PdfExportDialog()
        {
            InitializeComponent();
            // Holds defaults until Export replaces it, so Options is non-null even after Cancel.
            Options = new PdfOptions();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Build options from UI
                Options = new PdfOptions
                {
                    OutgoingBubbleColor = OutgoingColorTextBox.Text.Trim(),
                    IncomingBubbleColor = IncomingColorTextBox.Text.Trim(),
                    ShowTimestamps = ShowTimestampsCheckBox.IsChecked ?? false,
                    UltraDenseMode = UltraDenseModeCheckBox.IsChecked ?? false,
                    AddBindingMargin = BindingMarginCheckBox.IsChecked ?? false,
                    FontSize = GetSelectedFontSize(),
                    PageSizeOption = GetSelectedPageSize()
                };

                WasAccepted = true;
                // Setting DialogResult closes the window and makes ShowDialog return true.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // For example, a non-numeric font size Tag makes int.Parse throw. The message is
                // shown here and the dialog stays open.
                MessageBox.Show($"Invalid settings:\n\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            WasAccepted = false;
            DialogResult = false;
        }

        private int GetSelectedFontSize()
        {
            // Uses the selected item's string Tag as the size. With no selection or a non-string
            // Tag, it falls back to 11.
            if (FontSizeComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tag)
                return int.Parse(tag);
            return 11;
        }

        private string GetSelectedPageSize()
        {
            if (PageSizeComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tag)
                return tag;
            // With no selection or a non-string Tag, the size falls back to "Letter".
            return "Letter";
        }

        private void PickOutgoingColor_Click(object sender, RoutedEventArgs e)
        {
            var colorDialog = new System.Windows.Forms.ColorDialog();

            try
            {
                // Color text that cannot be parsed, such as an empty box, is ignored, and the
                // picker opens at its default color.
                var currentColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(OutgoingColorTextBox.Text);
                colorDialog.Color = System.Drawing.Color.FromArgb(
                    currentColor.A, currentColor.R, currentColor.G, currentColor.B);
            }
            catch { }

            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var c = colorDialog.Color;
                // Alpha is dropped and only RGB is written: R=255, G=128, B=0 becomes "#FF8000".
                OutgoingColorTextBox.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            }
        }

        /// <summary>
        /// Same flow as the outgoing picker, but for IncomingColorTextBox.
        /// </summary>
        private void PickIncomingColor_Click(object sender, RoutedEventArgs e)
        {
            var colorDialog = new System.Windows.Forms.ColorDialog();

            try
            {
                var currentColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(IncomingColorTextBox.Text);
                colorDialog.Color = System.Drawing.Color.FromArgb(
                    currentColor.A, currentColor.R, currentColor.G, currentColor.B);
            }
            catch { }

            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var c = colorDialog.Color;
                IncomingColorTextBox.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            }
        }
    }
}
