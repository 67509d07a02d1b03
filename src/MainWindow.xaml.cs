using Installer.Services;
using Installer.ViewModels;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Installer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shown in the title; reflects the assembly version, not a file version.
        /// </summary>
        private string VERSION = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        private string ENVIRONMENT = "";
        public MainWindow()
        {
            InitializeComponent();

            // Must run before GetLogger so the session header and later logs are written.
            LoggerService.Init();

            var logger = LoggerService.GetLogger<MainWindow>(this);
            logger.Info("---------------------- Nova sessão do Mellevia Installer iniciada ----------------------");

            ViewModel viewModel = new ViewModel();
            viewModel.OnPageTitle += VM_OnPageTitle;
            viewModel.OnCloseApplication += VM_OnCloseApplication;
            // Both events close the window the same way.
            viewModel.OnClose += VM_OnCloseApplication;

            DataContext = viewModel;
            Title = $"Mellevia Installer - {VERSION}";

            // Identifica se está em ambiente de homologação ou desenvolvimento
            if(Utils.IsEnvStaging() || Utils.IsEnvQA())
            {
                // Staging takes priority when both checks are true; ENVIRONMENT stays empty in
                // other environments, leaving a trailing space in the title.
                ENVIRONMENT = Utils.IsEnvStaging() ? "HOMOLOGAÇÃO" : "DESENVOLVIMENTO";
            }

            // Recomputes the title set just above, now with the environment suffix.
            Title = $"Mellevia Installer - {VERSION} {ENVIRONMENT}";

            // Verifica se o usuário tem permissões de Administrador
            if (!IsAdministrator())
            {
                string messageBoxText = "Para executar este programa, você precisa estar logado como administrador.";
                string caption = "Mellevia Installer - Aviso";
                MessageBoxButton button = MessageBoxButton.OK;
                MessageBoxImage icon = MessageBoxImage.Warning;
                MessageBoxResult result;

                // Exibe a janela com o aviso
                result = MessageBox.Show(messageBoxText, caption, button, icon, MessageBoxResult.Yes);

                // Fecha a janela se o usuário não tiver 
                // permissões de Administrador
                // Closed once App has shown it: a window closed in its constructor can't be shown.
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }

        /// <summary>
        /// Community clients show only the name; others are prefixed with their CRM code, e.g.
        /// "(123 - Nome)".
        /// </summary>
        private void VM_OnPageTitle(Model.Cliente cliente)
        {

            string Title = $"Mellevia Installer - {VERSION} {ENVIRONMENT} - ";
            Title += cliente.IsCommunity() ? cliente.Nome : $"({cliente.CodigoCRM} - {cliente.Nome})";
            this.Title = Title;
        }

        private void VM_OnCloseApplication()
        {
            Close();
        }

        /// <summary>
        /// Returns false when running unelevated under UAC, even if the account belongs to
        /// Administrators.
        /// </summary>
        public static bool IsAdministrator()
        {
            // Obtém a identidade do usuário atual
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            // Cria um objeto para verificar se o usuário atual pertence ao grupo de Administradores
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            // Retorna true se o usuário for administrador
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
    }
}
