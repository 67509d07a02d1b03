/*
 * A modal window that shows a fixed user name and password in two labels and stays open until the
 * user types both back exactly. A matching pair returns DialogResult true and closes the window,
 * while a mismatch shows an error label and leaves it open.
 */
using System.Windows;
using System.Windows.Controls;
using Installer.Services;

namespace Installer.Views
{
    /// <summary>
    /// Lógica interna para ModalConfirmCredentialsDefaultDatabase.xaml
    /// </summary>
    public partial class ModalConfirmCredentialsDefaultDatabase : Window
    {
        private readonly string defaultUser = "SUPERVISOR";
        private readonly string defaultPassword = "123456";
        private bool confirmed = false;
        
        public ModalConfirmCredentialsDefaultDatabase()
        {
            InitializeComponent();
            lblDefaultUser.Content = this.defaultUser;
            lblDefaultPassword.Content = this.defaultPassword;
        }

        private void btnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            if(this.defaultUser == txtDefaultUser.Text && this.defaultPassword == txtDefaultPassword.Password)
            {
                // This is set before DialogResult, because assigning DialogResult starts the
                // close, and Window_Closing would cancel that close otherwise.
                this.confirmed = true;
                DialogResult = true;
                Close();
            }
            else
            {
                lblIncorrectCredentials.Visibility = Visibility.Visible;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Every close before a correct match is cancelled, including the title-bar button, so
            // the only way out is DialogResult true.
            if (!this.confirmed)
                e.Cancel = true;
        }
    }
}
