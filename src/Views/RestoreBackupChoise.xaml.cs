/*
 * Asks whether to restore a backup at all. Selecting either radio button moves on at once, with no
 * separate advance button. Choosing not to restore first needs confirmation in a modal, while
 * choosing to restore sets Info.RestoreBackup and goes straight to the next view.
 */
using Installer.Services;
using Installer.ViewModels;
using NLog;
using System.Windows;
using System.Windows.Controls;

namespace Installer.Views
{
    public partial class RestoreBackupChoise : UserControl
    {
        private static readonly ILogger logger = LoggerService.GetLogger<InstallTypeChoiseView>();

        public RestoreBackupChoise()
        {
            InitializeComponent();

            rdbtnRestoreNo.Checked += (a, b) => DoNextWithDefaultDB();
            rdbtnRestoreYes.Checked += (a, b) => DoNextWithRestoreDB();
        }

        private void btnVoltar_Click(object sender, RoutedEventArgs e)
        {
            // Logs the RestoreBackup flag as it stands at the moment of going back.
            string opt = ((ViewModel)DataContext).Info.RestoreBackup ? "restaurar" : "não restaurar";
            logger.Info("O cliente optou por " + opt + " um backup agora.");
            ((ViewModel)DataContext).BackView();
        }

        private void DoNextWithDefaultDB()
        {
            ModalConfirmDefaultDatabase win = new ModalConfirmDefaultDatabase();
            win.ShowDialog();
            // A dialog closed without a result counts as a refusal.
            bool dialogResult = win.DialogResult.HasValue && win.DialogResult.Value;
            if (dialogResult)
            {
                var user = Utils.GetLoggedUser();
                logger.Info("O usuário " + user + " optou por seguir com a restauração da base padrão da Mellevia.");
                ((ViewModel)DataContext).Info.RestoreBackup = false;
                ((ViewModel)DataContext).NextView();
            } else
            { 
                // Unchecking on refusal lets the same radio button be chosen again, since Checked
                // fires only on a change to checked.
                rdbtnRestoreNo.IsChecked = false;
            }
        }

        private void DoNextWithRestoreDB()
        {
            ((ViewModel)DataContext).Info.RestoreBackup = true;
            ((ViewModel)DataContext).NextView();
        }
    }
}
