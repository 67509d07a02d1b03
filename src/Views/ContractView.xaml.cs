using Installer.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Installer.Views
{
    /// <summary>
    /// Contract step, shown before the install type for the lines that present a contract.
    /// </summary>
    public partial class ContractView : UserControl
    {
        public ContractView()
        {
            InitializeComponent();
        }

        private void btnVoltar_Click(object sender, RoutedEventArgs e)
        {
            ((ViewModel)DataContext).BackView();
        }

        private void btnAvancar_Click(object sender, RoutedEventArgs e)
        {
            ((ViewModel)DataContext).NextView();
        }
    }
}
