/*
 * Lets the user choose how one system line's database is restored: from a cloud backup, from a
 * local backup file, or not at all. The choice is stored in that line's RestoreInfo in the shared
 * ViewModel, and then the next view is shown. The constructor picks the line's logo and wires the
 * radio buttons and the no-restore checkbox, so the advance button is enabled only once a choice
 * exists. Confirm does the work both for the advance button and for the automatic path on load.
 * The cloud path first checks the Passaporte login, and both file paths reject a backup whose file
 * name another line already claimed.
 */
using Installer.Exceptions;
using Installer.Model;
using Installer.Services;
using Installer.ViewModels;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Installer.Views
{
    /// <summary>
    /// Interaction logic for RestoreBackup.xaml
    /// </summary>
    public partial class RestoreBackup : UserControl
    {
        private static readonly ILogger logger = LoggerService.GetLogger<RestoreBackup>();

        /// <summary>
        /// Casts DataContext on every read; it is used only from event handlers and Confirm, not
        /// from the constructor.
        /// </summary>
        private ViewModel VM => (ViewModel)DataContext;

        public BitmapImage ImagemLinha { get; set; }

        /// <summary>
        /// Key that ties this view to its entry in RestoresInfo; it also selects the logo below.
        /// </summary>
        public string LinhaSistema { get; private set; }

        public RestoreBackup(string linha)
        {
            Loaded += RestoreBackup_Loaded;

            InitializeComponent();

            LinhaSistema = linha;
            ImagemLinha = new BitmapImage();
            ImagemLinha.BeginInit();

            // Only these five line keys set an image source before EndInit.
            switch (linha)
            {
                case "PACK":
                    ImagemLinha.UriSource = new Uri("/Installer;component/Assets/img/pack.png", UriKind.Relative);
                    break;
                case "SHOP":
                    ImagemLinha.UriSource = new Uri("/Installer;component/Assets/img/shop.png", UriKind.Relative);
                    break;
                case "ERP":
                    ImagemLinha.UriSource = new Uri("/Installer;component/Assets/img/bimer.png", UriKind.Relative);
                    break;
                case "IMMOBILE":
                    ImagemLinha.UriSource = new Uri("/Installer;component/Assets/img/immobile.png", UriKind.Relative);
                    break;
                case "SPICE":
                    ImagemLinha.UriSource = new Uri("/Installer;component/Assets/img/spice.png", UriKind.Relative);
                    break;
            }

            ImagemLinha.EndInit();

            rdbtnCloud.Checked += (a, b) => btnAvancar.IsEnabled = true;
            rdbtnLocal.Checked += (a, b) => btnAvancar.IsEnabled = true;
            // Choosing no restore clears and locks both radio buttons, so Confirm falls through to
            // its else branch and records no restore.
            chkNoRestore.Checked += (a, b) =>
            {
                rdbtnCloud.IsChecked = false;
                rdbtnCloud.IsEnabled = false;

                rdbtnLocal.IsChecked = false;
                rdbtnLocal.IsEnabled = false;

                btnAvancar.IsEnabled = true;
            };

            // Unchecking re-enables the radios but disables the advance button, because the
            // Checked handler already cleared both radios and no choice remains.
            chkNoRestore.Unchecked += (a, b) =>
            {
                rdbtnCloud.IsEnabled = true;
                rdbtnLocal.IsEnabled = true;

                btnAvancar.IsEnabled = false;
            };
        }

        private void RestoreBackup_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a backup plan the cloud option is removed, once. If this is the only system
            // line, local is preselected and the file dialog opens at once.
            if (!VM.Cliente.HasBackupPlan)
            {
                stackPanelRestoreOpts.Children.Remove(rdbtnCloud);
                if (VM.Info.RestoresInfo.Count == 1)
                {
                    rdbtnLocal.IsChecked = true;
                    Confirm();
                }
            }
        }

        private void btnVoltar_Click(object sender, RoutedEventArgs e)
        {
            var vm = (ViewModel)this.DataContext;

            // First throws if RestoresInfo has no entry for this line; the entry is cleared before
            // returning to the previous view.
            var linhaRestoreInfo = vm.Info.RestoresInfo.First(i => i.LinhaSistema == this.LinhaSistema);
            linhaRestoreInfo.Clear();

            vm.BackView();
        }

        /// <summary>
        /// Compares the bare file name, not the full path, so two different folders holding the
        /// same name count as a duplicate. Entries with no Backup, and this line's own earlier
        /// choice, are skipped.
        /// </summary>
        private bool BackupFileAlreadySelected(string filename, List<RestoreInfo> listRestore)
        {
            bool alreadySelected = false;
            string linha = "";

            foreach (var restore in listRestore)
            {
                if (restore.Backup is null || restore.LinhaSistema == this.LinhaSistema) continue;
                
                // Overwritten on each pass, but the loop breaks on the first match, so a true
                // result is kept. Example: if ERP already holds base.bkp and this line picks
                // base.bkp from another folder, the method returns true and the message names ERP.
                alreadySelected = restore.Backup.FileName == filename;
                if (alreadySelected)
                {
                    linha = restore.LinhaSistema;
                    break;
                }
            }

            if (alreadySelected)
                MessageBox.Show("Esse arquivo já foi escolhido para ser restaurado na linha " + linha + ".\n\nEscolha outro arquivo de backup, por favor.", "Atenção");

            return alreadySelected;
        }

        private void btnAvancar_Click(object sender, RoutedEventArgs e)
        {
            Confirm();
        }

        private bool LoginPassaport()
        {
            // An existing Passaporte session is accepted without a new login.
            if (VM.Cliente.IsLoggedPassaporte())
                return true;

            var message = "Esse login não corresponde aos dados do cliente que foi autenticado no inicio da instalação.\n\n" +
                          "Por favor, tente novamente ou reinicie instalação utilizando a opção \"Entrar com Passaporte\".";

            try
            {
                var authService = new AutenticacaoService();

                Cliente loggedCliente = authService.LoginWithEmail(this.VM.Cliente.CodigoCRM);

                if (loggedCliente is null)
                {
                    MessageBox.Show("Falha na autenticação com o Passaporte.\n\nPor favor, tente novamente ou reinicie instalação utilizando a opção \"Entrar com Passaporte\".", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // Leading zeros are ignored on both sides, so a CRM code 000123 matches 123. Both
                // the CRM code and the CNPJ must match before the token is taken.
                var crmIsOk = loggedCliente.CodigoCRM.TrimStart('0') == VM.Cliente.CodigoCRM.TrimStart('0');
                var cnpjIsOk = loggedCliente.Cnpj.TrimStart('0') == VM.Cliente.Cnpj.TrimStart('0');

                if (crmIsOk & cnpjIsOk)
                {
                    // The new token is kept only for a login that matches the client chosen at the
                    // start of the installation.
                    VM.Cliente.UpdatePassaportToken(loggedCliente.PassaporteToken);
                    return true;
                }

                MessageBox.Show(message, "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            catch (SubscribersNotFoundException ex)
            {
                // A missing subscriber is reported with the same mismatch message, while any other
                // exception below gets the generic failure message.
                logger.Error(ex, "Erro na autenticação com o passaporte");
                MessageBox.Show(message, "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Erro na autenticação com o passaporte");
                MessageBox.Show("Falha na autenticação com o Passaporte.\n\nPor favor, tente novamente ou reinicie instalação utilizando a opção \"Entrar com Passaporte\".", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Each branch returns without navigating when the user cancels a dialog, fails a check or
        /// fails login, which leaves the view open for another try. Only a completed choice writes
        /// RestoreInfo and calls NextView.
        /// </summary>
        private void Confirm()
        {
            var linhaRestoreInfo = VM.Info.RestoresInfo.First(i => i.LinhaSistema == this.LinhaSistema);

            if (rdbtnCloud.IsChecked ?? false)
            {
                if (!LoginPassaport())
                    return;

                ModalCloudBackupSelect win = new ModalCloudBackupSelect(this.VM.Cliente.CodigoCRM);
                // Cancelling the cloud selection leaves RestoreInfo untouched.
                if (win.ShowDialog() == true)
                {

                    // Verifica se o arquivo escolhido já foi selecionado para outra linha
                    if (BackupFileAlreadySelected(win.Selected.FileName, this.VM.Info.RestoresInfo))
                        return;

                    linhaRestoreInfo.Restore = true;
                    linhaRestoreInfo.Type = RestoreType.CLOUD;
                    linhaRestoreInfo.Backup = win.Selected;

                    VM.NextView();
                }
            }
            else if (rdbtnLocal.IsChecked ?? false)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Mellevia Backup files (*.bcir)|*.bcir|Backup files (*.bkp;*.backup_postgresql;*.backup)|*.bkp;*.backup_postgresql;*.backup;";
                if ((bool)openFileDialog.ShowDialog())
                {
                    // The dialog filter offers any .bcir file, but this check accepts only names
                    // ending in .postgres.bcir. EndsWith is case-sensitive here, so an upper-case
                    // extension is also rejected.
                    var extensions = new List<string> { ".postgres.bcir", ".bkp", ".backup_postgresql", ".backup" };

                    if (!extensions.Any(ex => openFileDialog.FileName.EndsWith(ex)))
                    {
                        MessageBox.Show("Somente são aceitas as extensões " + string.Join(", ", extensions) + ".", "Atenção");
                        return;
                    }

                    // Verifica se o arquivo escolhido já foi selecionado para outra linha
                    if (BackupFileAlreadySelected(openFileDialog.SafeFileName, this.VM.Info.RestoresInfo))
                        return;

                    linhaRestoreInfo.Restore = true;
                    linhaRestoreInfo.Type = RestoreType.LOCAL;
                    // FullPath keeps the chosen path for the restore, while FileName holds only
                    // the bare name that BackupFileAlreadySelected compares.
                    linhaRestoreInfo.Backup = new Backup { FullPath = openFileDialog.FileName, FileName = openFileDialog.SafeFileName };

                    VM.NextView();
                }
            }
            else
            {
                // Reached with neither radio button checked, which is the state the no-restore
                // checkbox leaves behind.
                linhaRestoreInfo.Restore = false;
                VM.NextView();
            }
        }
    }
}
