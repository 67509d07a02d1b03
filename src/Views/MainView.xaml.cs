/*
 * Drives the step indicator beside the wizard, where each step has an ellipse and a label, and the
 * view model's OnNextPage and OnBackPage events report which control becomes active. Moving
 * forward fills that step's ellipse and enlarges its label to 20 while setting earlier labels to
 * 15. Moving back repaints later steps grey and enlarges the target label. Handlers are attached
 * on Loaded, and the view model is read from DataContext at that point.
 */
using Installer.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Installer.Views
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Casts DataContext on every access, so a DataContext of any other type throws
        /// InvalidCastException.
        /// </summary>
        private ViewModel VM => (ViewModel)DataContext;

        public MainView()
        {
            InitializeComponent();
            Loaded += MainView_Loaded;
        }

        private void MainView_Loaded(object sender, RoutedEventArgs e)
        {
            VM.OnBackPage += VM_OnBackPage;
            VM.OnNextPage += VM_OnNextPage;
        }

        /// <summary>
        /// For example, advancing to InstallType fills ellBancoDados, drops lblContrato to 15 and
        /// raises lblBancoDados to 20. ProductSelect changes nothing.
        /// </summary>
        private void VM_OnNextPage(Controls active)
        {
            var activeColor = new SolidColorBrush(Color.FromRgb(27, 231, 35));

            switch (active)
            {
                case Controls.ProductSelect:
                    break;
                case Controls.Contract:
                    ellContrato.Fill = activeColor;
                    lblProdutos.FontSize = 15;
                    lblContrato.FontSize = 20;
                    break;
                case Controls.InstallType:
                    ellBancoDados.Fill = activeColor;
                    lblContrato.FontSize = 15;
                    lblBancoDados.FontSize = 20;
                    break;
                case Controls.Restore:
                    ellRestaurarBackup.Fill = activeColor;
                    lblBancoDados.FontSize = 15;
                    lblRestaurarBackup.FontSize = 20;
                    break;
                // These later cases set several earlier labels to 15 instead of only the previous
                // one.
                case Controls.ConfirmInstall:
                    lblProdutos.FontSize = 15;
                    lblBancoDados.FontSize = 15;
                    lblRestaurarBackup.FontSize = 15;
                    lblConfirmacao.FontSize = 20;
                    ellConfirmacao.Fill = activeColor;
                    break;
                case Controls.ProgressInstall:
                    lblProdutos.FontSize = 15;
                    lblBancoDados.FontSize = 15;
                    lblRestaurarBackup.FontSize = 15;
                    lblConfirmacao.FontSize = 15;
                    lblAndamento.FontSize = 20;
                    ellAndamento.Fill = activeColor;
                    break;
                case Controls.Finished:
                    lblProdutos.FontSize = 15;
                    lblBancoDados.FontSize = 15;
                    lblRestaurarBackup.FontSize = 15;
                    lblConfirmacao.FontSize = 15;
                    lblAndamento.FontSize = 15;
                    lblFinalizado.FontSize = 20;
                    ellFinalizado.Fill = activeColor;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Despite its name, activeColor here is the grey used for steps not yet reached. For
        /// ProductSelect, Contract and InstallType the handler greys the ellipses after the target
        /// step and enlarges the target's label.
        /// </summary>
        private void VM_OnBackPage(Controls active)
        {
            var activeColor = new SolidColorBrush(Color.FromRgb(196, 196, 196));

            switch (active)
            {
                case Controls.ProductSelect:
                    ellContrato.Fill = activeColor;
                    ellBancoDados.Fill = activeColor;
                    lblContrato.FontSize = 15;
                    lblBancoDados.FontSize = 15;
                    lblProdutos.FontSize = 20;
                    break;
                case Controls.Contract:
                    ellBancoDados.Fill = activeColor;
                    lblBancoDados.FontSize = 15;
                    lblContrato.FontSize = 20;
                    break;
                case Controls.InstallType:
                    ellRestaurarBackup.Fill = activeColor;
                    lblRestaurarBackup.FontSize = 15;
                    lblBancoDados.FontSize = 20;
                    break;
                // Restore, ProgressInstall and Finished leave the indicator unchanged.
                case Controls.Restore:
                    break;
                // Going back with ConfirmInstall greys every ellipse from contract to confirmation
                // and enlarges the products label, which leaves the indicator on the first step.
                case Controls.ConfirmInstall:
                    ellConfirmacao.Fill = activeColor;
                    ellRestaurarBackup.Fill = activeColor;
                    ellBancoDados.Fill = activeColor;
                    ellContrato.Fill = activeColor;
                    lblConfirmacao.FontSize = 15;
                    lblRestaurarBackup.FontSize = 15;
                    lblBancoDados.FontSize = 15;
                    lblProdutos.FontSize = 20;
                    break;
                case Controls.ProgressInstall:
                    break;
                case Controls.Finished:
                    break;
                default:
                    break;
            }
        }
    }
}
