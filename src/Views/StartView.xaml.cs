/*
 * Runs the installer's start screen. On load it checks that settings can be fetched and whether a
 * newer version is published. It then lets the user identify as a client in one of three ways:
 * typed code and document, email login, or a fixed community client. Each of these ends in
 * ClientValidationComplete, which hands the client to the view model. The InternetIsOn flag, set
 * on load, makes the button repeat the connection check only while the flag is still false. The
 * input and paste handlers keep the code box to digits and the document box to at most fourteen
 * digits.
 */
using Installer.Classes;
using Installer.Dto;
using Installer.Exceptions;
using Installer.Model;
using Installer.Services;
using Installer.ViewModels;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Installer.Views
{
    public partial class StartView : UserControl
    {
        private static readonly ILogger logger = LoggerService.GetLogger<StartView>();

        /// <summary>
        /// Created once in the constructor and shared by all three sign-in paths.
        /// </summary>
        private AutenticacaoService autenticacao;
        /// <summary>
        /// Starts false and is set by the Loaded handler. Button_Click reruns the check only while
        /// it is false, so one success is never repeated.
        /// </summary>
        private bool InternetIsOn = false;

        public StartView()
        {
            InitializeComponent();
            // The checks wait for Loaded because they may close the installer through DataContext
            // cast to ViewModel.
            Loaded += StartView_Loaded;
            autenticacao = new AutenticacaoService();
        }

        private void StartView_Loaded(object sender, RoutedEventArgs e)
        {
            InternetIsOn = CheckInternetConnection();
            // Runs even when the connection check failed; its own catch logs that failure, so load
            // never throws from here.
            NewVersionAvailable();
        }

        /// <summary>
        /// A successful GetSettings call is taken as proof of connectivity; the settings it returns
        /// are discarded here.
        /// </summary>
        private bool CheckInternetConnection()
        {
            try
            {
                SettingsService.GetSettings();
                return true;
            }
            catch (APIProxyRequiredException ex)
            {
                logger.Error(ex, ex.Message);

                var msg = "Identificamos um bloqueio que impede prosseguir com a instalação." +
                          $"\n\nEssa situação pode ocorrer pelos seguintes motivos:" +
                          $"\n\n- Bloqueios gerados por Firewall, Proxy, Antívirus, Warsaw e ou Malwares." +
                          $"\n\nDeseja obter ajuda?";

                var result = MessageBox.Show(msg, "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // No closes the installer through the view model. Yes opens the help page and
                // leaves the screen open. False is returned either way.
                if (result == MessageBoxResult.No)
                {
                    var viewModel = (ViewModel)DataContext;
                    viewModel.Close();
                }
                else
                {
                    var helpUrl = "https://help.installer.example/ai/bloqueio-por-firewall-proxy-antivirus";
                    Process.Start(helpUrl);
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, with no message to the user, and a later
                // button click tries again.
                logger.Error(ex, "Erro ao capturar as configurações gerais");
                return false;
            }
        }

        /// <summary>
        /// Compares the running assembly version with settings.version through
        /// Utils.VersionIsGreater. When the published one is greater, the user is told, the
        /// download page is opened and the installer is closed, so the old version cannot go on.
        /// </summary>
        private void NewVersionAvailable()
        {
            try
            {
                string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                var settings = SettingsService.GetSettings();

                if (Utils.VersionIsGreater(settings.version, appVersion))
                {
                    var msg = $"Uma nova versão ({settings.version}) do Installer está disponível para download." +
                              $"\n\nClique em OK para baixar.";
                    MessageBox.Show(msg, "Atenção", MessageBoxButton.OK, MessageBoxImage.Information);

                    string url = "https://www.installer.example/installer";
                    Process.Start(url);

                    var viewModel = (ViewModel)DataContext;
                    viewModel.Close();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only, and the start screen stays usable.
                logger.Error(ex, "Erro ao consultar atualização disponível");
            }
        }

        /// <summary>
        /// Typed-credentials path. It checks running processes, rechecks the connection, checks
        /// formats, blocks one code and one document, then validates on the server through
        /// AutenticacaoService.Validate. Any failed step returns and leaves the form for another
        /// try.
        /// </summary>
        private void Button_Click(Object sender, RoutedEventArgs e)
        {
            //Verificar se existe sistema aberto da Mellevia e fecha ele caso o cliente permita;
            if (MelleviaProcessRunning()) return;

            if (InternetIsOn == false)
            {
                // A second failure shows the block dialog again when the proxy exception is
                // raised.
                InternetIsOn = CheckInternetConnection();
                if (InternetIsOn == false)
                    return;
            }
            // When true, the document field is not format-checked, so only the code must be valid.
            var isMelleviaCloud = Utils.IsEnvMelleviaCloud();

            //Caso o cliente esteja na nuvem da Mellevia o cnpj não será necessário
            if (!IsValidCRM(inputCRM.Text) || (!isMelleviaCloud && !IsValidCPFCNPJ(inputCPFCNPJ.Text)))
            {
                MessageBox.Show("CRM ou CNPJ inválido", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                return;
            }

            // Either value alone is enough to stop the request.
            if (inputCRM.Text == "900000" || inputCPFCNPJ.Text == "36462778000160")
            {
                MessageBox.Show("O uso do código 900000 não é permitido", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                return;
            }

            try
            {
                logger.Info($"Validando cliente CRM {inputCRM.Text} - documento {inputCPFCNPJ.Text}");

                // The last argument is false on this path; the community path passes the result of
                // IsCommunity instead.
                Cliente cliente = autenticacao.Validate(inputCRM.Text, inputCPFCNPJ.Text, isMelleviaCloud, false);

                if (cliente.Inadimplente)
                {
                    MessageBox.Show("Verificamos que há uma pendência administrativa em sua licença. Por favor entre em contato com a nossa Administração", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                    return;
                }

                // A client returned with a blank code stops here with no message.
                if (!string.IsNullOrWhiteSpace(cliente.CodigoCRM))
                    ClientValidationComplete(cliente);
            }
            catch (ClientNotFoundException ex)
            {
                logger.Error(ex, ex.Message);
                // The message shows the code carried by the exception, not the box text.
                var messageBoxText = $"Poxa, não encontrei o código {ex.codigoCRM} aqui no cadastro.\n\nMas você pode conferir e tentar novamente ou entrar usando passaporte e senha.";
                MessageBox.Show(messageBoxText, "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            }
            catch (ClientInvalidException ex)
            {
                logger.Error(ex, ex.Message);
                var messageBoxText = $"Poxa! {ex.Message}\n\nMas você pode conferir e tentar novamente ou entrar usando passaporte e senha.";
                MessageBox.Show(messageBoxText, "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Falha validação cliente");
                MessageBox.Show("Ops, não consegui acessar a minha nuvem e consultar seu cadastro, acredito que vou precisar de ajuda!", "Atenção", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.Cancel);
            }
        }

        /// <summary>
        /// Finds running processes whose names match an entry of the constant systems list and
        /// offers to kill them. It returns true when the caller must stop: the user said No or a
        /// kill failed. It returns false when none are running or all were killed.
        /// </summary>
        private bool MelleviaProcessRunning()
        {
            var processes = Process.GetProcesses();
            var processRunning = new List<Process>();
            var processNames = "";

            foreach (var p in processes)
            {
                // Case-insensitive: a list entry ABC matches a process named abc.
                if (Constants.SISTEMAS_MELLEVIA.Exists(s => s.ToUpperInvariant() == p.ProcessName.ToUpperInvariant()))
                {
                    processRunning.Add(p);
                    processNames += p.ProcessName + "\n";
                }
            }

            // No match means no dialog and nothing to stop.
            if (processRunning.Count == 0) return false;

            var result = MessageBox.Show("Para fazer a instalação é necessário que os seguintes sistemas sejam fechados:" +
                "\n\n" + processNames + "\nDeseja que o instalador feche os sistemas acima?", "Atenção", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            //Cliente deseja continuar sem fechar os processos.
            if (result == MessageBoxResult.No) return true;

            bool errorClose = false;

            foreach (var procces in processRunning)
            {
                try
                {
                    procces.Kill();
                }
                catch (Exception ex)
                {
                    errorClose = true;
                    logger.Error(ex, $"Falha ao fechar o sistema {procces.ProcessName}");
                    MessageBox.Show($"Ops, não consegui fechar o sistema {procces.ProcessName}. Será necessário fechá-lo manualmente!", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                    // The first failure ends the loop, so later processes stay running and true
                    // goes back to the caller.
                    break;
                }
            }

            return errorClose;
        }

        #region Number Textbox
        /// <summary>
        /// The candidate is the current text plus the typed characters; setting Handled drops the
        /// keystroke.
        /// </summary>
        private void ValidationCRMTextBox(Object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsValidCRM(inputCRM.Text + e.Text);
        }

        /// <summary>
        /// Rejects empty text, any non-digit and more than six characters. The length limit is
        /// skipped while text is selected in the code box, since typing replaces the selection.
        /// E.g. 123456 plus a typed 7 with nothing selected gives seven characters and is refused.
        /// </summary>
        private bool IsValidCRM(string crm)
        {
            if (string.IsNullOrEmpty(crm)) return false;

            Regex regex = new Regex("[^0-9]+");

            //Verifica se tem apenas numeros
            if (regex.IsMatch(crm)) return false;

            //Verifica se o texto não ultrapassa os 6 caracteres
            if (inputCRM.SelectionLength == 0 && crm.Length > 6) return false;

            return true;
        }

        /// <summary>
        /// Data that is not a string cancels the paste outright.
        /// </summary>
        private void TextBoxCRMPasting(Object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                // The box's current text is checked with the pasted text, as for typed text.
                if (!IsValidCRM(inputCRM.Text + text)) e.CancelCommand();
            }
            else e.CancelCommand();
        }
        #endregion

        #region CPFCNPJ textbox
        private void ValidationCPFCNPJTextBox(Object sender, TextCompositionEventArgs e)
        {
            // Only the typed characters are passed; IsValidCPFCNPJ reads the box's current length
            // and selection itself.
            e.Handled = !IsValidCPFCNPJ(e.Text);
        }

        /// <summary>
        /// Strips non-digits and refuses when none are left, then estimates the box length after
        /// the insert. E.g. the box holds 14 digits, nothing is selected and 5 is typed: 14 - 0 + 1
        /// = 15, which is over 14 and refused. When the stripped input equals the box text, the
        /// current length is used as is.
        /// </summary>
        private bool IsValidCPFCNPJ(string text)
        {
            Regex regex = new Regex("[^0-9]+");

            //Caso seja valido a quantidade de numeros que será adicionado no textbox será informado abaixo;
            var qtdNumersValid = 0;

            //Remove todos os letras caso o cliente tenha colado algo.
            var sanitizedText = regex.Replace(text, "");

            //Verifica se após a limpeza restou algum número.
            if (string.IsNullOrEmpty(sanitizedText)) return false;

            //Caso o texto não seja totalmente numerico, a seleção será ajustada para saber a quantidade de caracteres que irá ser inserida na TextBox
            qtdNumersValid = inputCPFCNPJ.Text.Length;
            if (inputCPFCNPJ.Text != sanitizedText)
                qtdNumersValid = inputCPFCNPJ.Text.Length - inputCPFCNPJ.SelectionLength + sanitizedText.Length;

            //Impede que a quantidade de caracteres exceda 14 caracteres;
            if (qtdNumersValid > 14) return false;

            return true;
        }


        private void TextBoxCPFCNPJPasting(Object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(String)))
            {
                String text = (String)e.DataObject.GetData(typeof(String));
                // Only the pasted digits count toward the limit, so a formatted number with dots
                // or dashes passes. Those characters reach the box and are stripped by
                // inputCPFCNPJ_TextChanged.
                if (!IsValidCPFCNPJ(text)) e.CancelCommand();
            }
            else e.CancelCommand();
        }

        /// <summary>
        /// Removes any non-digit that reached the box, such as from a formatted paste, and moves
        /// the caret to the end.
        /// </summary>
        private void inputCPFCNPJ_TextChanged(object sender, TextChangedEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");

            var text = inputCPFCNPJ.Text;
            var sanitizedText = regex.Replace(text, "");
            // Only digits: the text and the caret stay as they are.
            if (text == sanitizedText) return;
            // Assigning Text raises this handler again, which then returns at the equality check.
            inputCPFCNPJ.Text = sanitizedText;
            inputCPFCNPJ.SelectionStart = inputCPFCNPJ.Text.Length;
        }
        #endregion

        #region Linkhelper

        /// <summary>
        /// Email login path. LoginWithEmail returns a client or null, and null ends here quietly. A
        /// client with a pending license issue is stopped. Others are validated again by code and
        /// Cnpj, with both flags false, before moving on.
        /// </summary>
        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                logger.Info("Iniciada autenticação de cliente por passaporte");
                Cliente cliente = autenticacao.LoginWithEmail(null);

                if (cliente != null)
                {
                    if (cliente.Inadimplente)
                    {
                        MessageBox.Show("Verificamos que há uma pendência administrativa em sua licença. Por favor entre em contato com a nossa Administração", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                        return;
                    }

                    // The returned client is not used; this call acts through the exceptions it
                    // raises, which the handlers below turn into messages.
                    autenticacao.Validate(cliente.CodigoCRM, cliente.Cnpj, false, false);
                    ClientValidationComplete(cliente);
                }
            }
            catch (SubscribersNotFoundException ex)
            {
                logger.Error(ex, ex.Message);
                var messageBoxText = $"Poxa, não encontrei nenhum o código de cliente vinculado ao seu email." +
                                     $"\n\nMas você pode conferir e tentar novamente ou entrar usando seu código de cliente e seu documento (CPF/CNPJ/CEI).";
                MessageBox.Show(messageBoxText, "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            }
            catch (ClientNotFoundException ex)
            {
                logger.Error(ex, ex.Message);
                var messageBoxText = $"Poxa, não encontrei o código {ex.codigoCRM} aqui no cadastro.\n\nMas você pode conferir e tentar novamente ou entrar usando seu código de cliente e seu documento (CPF/CNPJ/CEI).";
                MessageBox.Show(messageBoxText, "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            }
            catch (ClientInvalidException ex)
            {
                logger.Error(ex, ex.Message);
                var messageBoxText = $"Poxa! {ex.Message}\n\nMas você pode conferir e tentar novamente ou entrar usando seu código de cliente e seu documento (CPF/CNPJ/CEI).";
                MessageBox.Show(messageBoxText, "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Falha na autenticação do cliente via passaporte");
                MessageBox.Show("Ops, não consegui acessar a minha nuvem e consultar seu cadastro, acredito que vou precisar de ajuda!", "Atenção", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.Cancel);
            }
        }
        #endregion
        #region Community

        /// <summary>
        /// Builds a fixed client with no Cnpj and Inadimplente false, so no pending-license check
        /// applies. Validate still runs, with IsCommunity's result as its last argument, and any
        /// error gets one generic message.
        /// </summary>
        private void CommunityOption_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                logger.Info("Cliente selecionou a versão Community");
                var comunityClient = new Cliente
                {
                    Nome = "Mellevia Community",
                    CodigoCRM = "107059",
                    Inadimplente = false
                };

                autenticacao.Validate(comunityClient.CodigoCRM, comunityClient.Cnpj, false, comunityClient.IsCommunity());
                ClientValidationComplete(comunityClient);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Erro ao selecionar a opção Community");
                MessageBox.Show("Houve um erro ao processar sua solicitação. Por favor, tente novamente.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion


        #region Common
        /// <summary>
        /// Shared end of all three paths: logs the client and passes it to the view model's
        /// GoToMain.
        /// </summary>
        private void ClientValidationComplete(Cliente cliente)
        {
            logger.Info($"Cliente '{cliente.CodigoCRM} - {cliente.Nome}' autenticado com sucesso");
            var viewModel = (ViewModel)DataContext;
            viewModel.GoToMain(cliente);
        }
        #endregion
    }
}
