/*
 * A modal window that lists the names of the products given to it for a retried installation. The
 * user can either hand the whole list back through the RetryInstallationHandler passed in, or
 * close with DialogResult false. There is no per-item choice: every listed product is passed on.
 */
using Installer.Model;
using Installer.Events;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Installer.Views
{
    /// <summary>
    /// Lógica interna para ModalRetryInstallation.xaml
    /// </summary>
    public partial class ModalRetryInstallation : Window
    {

        private readonly List<Produto> produtos;

        private readonly RetryInstallationHandler OnRetryInstall;

        public ModalRetryInstallation(List<Produto> productsToRetry, RetryInstallationHandler OnRetry)
        {
            InitializeComponent();
            this.produtos = productsToRetry;
            this.OnRetryInstall = OnRetry;

            foreach (Produto produto in productsToRetry)
            {
                this.listProducts.Items.Add(new ListViewItem { Content = produto.Name });
            }
        }
        private void btnReinstall_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.OnRetryInstall(this.produtos);
            Close();
        }

        private void btnFechar_click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        private void listProducts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
			// Any selection is cleared as soon as it is made, so the list only displays names and
			// clicks choose nothing.
			this.listProducts.SelectedIndex = -1;
        }
    }
}
