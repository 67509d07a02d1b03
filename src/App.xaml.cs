/*
 * Starts the installer either with its main window or as a console-driven silent run, depending on
 * the command-line arguments. In silent mode, a SilentModeService built from the startup arguments
 * checks the input with VerifyCrm first. A non-empty message is logged and the install routine is
 * skipped; otherwise the routine runs. Whatever the outcome, including an exception, the process
 * waits for ENTER and then shuts down with exit code 0.
 */
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Windows;
using Installer.Services;

namespace Installer
{
    /// <summary>
    /// Lógica interna para App.xaml
    /// </summary>
    public partial class App : Application
    {
        private bool _isSilentMode = false;

        public App()
        {
           
        }

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // Matching is exact apart from letter case, so "/SILENT" or "-S" selects silent mode,
            // but "--silent" or "/s" does not.
            _isSilentMode = e.Args.Any(arg => arg.Equals("/silent", StringComparison.OrdinalIgnoreCase) || arg.Equals("-s", StringComparison.OrdinalIgnoreCase));

            if (_isSilentMode)
            {
                // Exceptions from building the service, validating and installing are caught
                // inside RunSilentMode, so they do not escape this async void handler.
                await RunSilentMode(e);
            }
            else
            {
                var mainWindow = new MainWindow();
                mainWindow.Show();
            }
        }

        private async Task RunSilentMode(StartupEventArgs e)
        {
            try
            {
                var service = new SilentModeService(e);
                string validationError = service.VerifyCrm();
                if (!string.IsNullOrEmpty(validationError))
                {
                    var logger = LoggerService.GetLogger<App>(this);
                    logger.Error(validationError);
                }
                else
                {
                    await service.ExecutarRotinaDeInstalacaoAsync();
                }
            }
            catch (Exception ex)
            {
                var logger = LoggerService.GetLogger<App>(this);
                logger.Error($"Erro fatal no modo silencioso: {ex.Message}");
            }
            finally
            {
                // Shutdown sits in finally because no window is ever opened in this mode, so no
                // window closing would end the process.
                ShutdownConsole();
            }
        }

        private void ShutdownConsole()
        {
            Console.WriteLine();
            Console.WriteLine("Pressione ENTER para encerrar...");
            Console.ReadLine();
            Shutdown(0);
        }
    }

}
