/*
 * A modal window that makes the user type the exact word CONFIRMO before going on. The confirm
 * button starts disabled, and the text-change handler enables it only while the box holds that
 * word. Clipboard commands are blocked in the box. Window_Closing cancels every close until one of
 * the buttons sets canClose, so the dialog returns true on confirm or false on cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Installer.Events;

namespace Installer.Views
{
    /// <summary>
    /// Lógica interna para ModalConfirmDefaultDatabase.xaml
    /// </summary>
    public partial class ModalConfirmDefaultDatabase : Window
    {
        private bool canClose = false;
        
        public ModalConfirmDefaultDatabase()
        {
            InitializeComponent();
            btnConfirmDefaultDB.IsEnabled = false;
        }

        private void btnConfirmDefaultDB_Click(object sender, RoutedEventArgs e)
        {
            // The word is checked again here, even though the button is enabled only on a match.
            if (txtConfirmDefaultDB.Text == "CONFIRMO")
            {
                this.canClose = true;
                DialogResult = true;
                Close();
            }
        }

        private void txtConfirmDefaultDB_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Copy, cut and paste are blocked so the word has to be typed
            if (e.Command == ApplicationCommands.Copy ||
                e.Command == ApplicationCommands.Cut ||
                e.Command == ApplicationCommands.Paste)
            {
                e.Handled = true;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!this.canClose)
                e.Cancel = true;
        }

        private void btnCancelDefaultDB_Click(object sender, RoutedEventArgs e)
        {
            // Set before DialogResult, or Window_Closing cancels the close.
            this.canClose = true;
            this.DialogResult = false;
            Close();
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, so "confirmo" or "CONFIRMO " with a trailing
        /// space keeps the button disabled.
        /// </summary>
        private void ValidationContentTextBox(object sender, TextChangedEventArgs e)
        {
            if (txtConfirmDefaultDB.Text == "CONFIRMO")
                btnConfirmDefaultDB.IsEnabled = true;
            else
                btnConfirmDefaultDB.IsEnabled = false;
        }
    }
}
