/*
 * Shows the summary page before installation: the installation type, the backup choice for
 * non-workstation installs, every selected product with its version, and the download folder. All
 * data comes from the ViewModel in DataContext. It is read in the Loaded handler, when the
 * inherited DataContext is available. Back and Next only delegate navigation to the ViewModel. A
 * newly chosen folder is saved through ConfiguracaoService.
 */
using System.Windows;
using System.Windows.Controls;
using Installer.Model;
using Installer.Services;
using Installer.ViewModels;
using Ookii.Dialogs.Wpf;

namespace Installer.Views
{
    /// <summary>
    /// Interaction logic for ConfirmInstallationView.xaml
    /// </summary>
    public partial class ConfirmInstallationView : UserControl
    {
        /// <summary>
        /// Casts on every access. A DataContext of another type throws InvalidCastException, and a
        /// null one fails at the first member access.
        /// </summary>
        private ViewModel VM => (ViewModel)DataContext;
        public ConfirmInstallationView()
        {
            InitializeComponent();
            // Loaded can fire again each time the control re-enters the visual tree, so the
            // handler rebuilds its contents rather than appending to them.
            Loaded += ConfirmInstallationView_Load;
        }
        private void ConfirmInstallationView_Load(object sender, RoutedEventArgs e)
        {
            LoadTypeInstallation();
            LoadProducts();
            lblDiretorioDownload.Content = ConfiguracaoService.GetDiretorioDownloads();
        }
        private void LoadProducts()
        {
            // Clearing first prevents duplicate rows when Loaded runs more than once.
            dataGridStatusInstallation.Items.Clear();
            foreach (LinhaProduto item in VM.Info.Produtos)
            {
                foreach (Produto subItem in item.Members)
                {
                    // The rows are anonymous objects, so any column binding must use the property
                    // names Produto and Versao exactly.
                    dataGridStatusInstallation.Items.Add(new
                    {
                        Produto = subItem.Name,
                        Versao = subItem.Versao,
                    });
                }
            }
        }
        private void LoadTypeInstallation()
        {
            // Every type other than Workstation is treated as one that includes the database and
            // shows the restore choice.
            if (VM.Info.Type == MachineType.Workstation)
            {
                lblTipoInstalacao.Content = "Sistemas";
                // Hidden, unlike Collapsed, keeps the panel's layout space.
                stackPanelRestauracao.Visibility = Visibility.Hidden;
            }
            else
            {
                lblTipoInstalacao.Content = $"Sistemas e Banco de Dados";
                stackPanelRestauracao.Visibility = Visibility.Visible;
                lblRestauracao.Content = VM.Info.RestoreBackup ? "Backup pessoal" : "Backup Padrão";
            }
        }

        private void btnVoltar_Click(object sender, RoutedEventArgs e)
        {
            VM.BackView();
        }

        private void btnAvancar_Click(object sender, RoutedEventArgs e)
        {
            VM.NextView();
        }

        private void btnEditarDiretorio_Click(object sender, RoutedEventArgs e)
        {
            string currentPath = lblDiretorioDownload.Content.ToString();
            VistaFolderBrowserDialog dialog = new()
            {
                SelectedPath = currentPath
            };

            // Verifica se o diálogo foi confirmado (DialogResult é nullable)
            bool? result = dialog.ShowDialog();
            // Cancelling gives false and leaves the label unchanged. On confirm, the label shows
            // the value returned by SaveDiretorioDownloads, not newPath itself.
            if (result == true)
            {
                string newPath = dialog.SelectedPath;
                // The comparison is ordinal, so a path that differs only in letter case is still
                // saved.
                if (currentPath == newPath) return;

                // Atualiza o Label com o novo caminho
                lblDiretorioDownload.Content = ConfiguracaoService.SaveDiretorioDownloads(newPath);
            }
        }
    }
}
