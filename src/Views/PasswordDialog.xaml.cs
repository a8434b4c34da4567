using System.Windows;

namespace EvveVex.Views
{
    /// <summary>
    /// Asks for an encrypted backup's password. OK closes with true and Password holds what was
    /// typed; Cancel closes with false.
    /// </summary>
    public partial class PasswordDialog : Window
    {
        public string Password { get; private set; } = string.Empty;

        public PasswordDialog()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Password = PasswordInput.Password;
            DialogResult = true;
        }
    }
}
