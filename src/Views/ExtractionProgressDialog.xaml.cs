using System.Windows;

namespace EvveVex.Views
{
    /// <summary>
    /// Modeless progress window for a backup extraction. Both methods may be called from the
    /// extraction's worker thread, so they hand their work to this window's dispatcher.
    /// </summary>
    public partial class ExtractionProgressDialog : Window
    {
        public ExtractionProgressDialog()
        {
            InitializeComponent();
        }

        public void UpdateStatus(string status, string detail)
        {
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = status;
                DetailText.Text = detail;
            });
        }

        /// <summary>
        /// Value from 0 to 100.
        /// </summary>
        public void SetProgress(double value)
        {
            Dispatcher.Invoke(() => ExtractionProgress.Value = value);
        }
    }
}
