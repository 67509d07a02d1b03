/*
 * Drives the installer wizard. An outer page (ActiveUserControl) moves from StartView to MainView,
 * and an inner page (ActiveMainUserControl) steps through product selection, contract, install
 * type, backup restore, confirmation and progress. NextView and BackView pick the next page from
 * the current inner page's type name, create a fresh view, raise PropertyChanged and then
 * OnNextPage or OnBackPage with a Controls value. The pages share state through Info: the chosen
 * products, machine type, restore flag and the RestoresInfo list, whose entries count as answered
 * once Restore is non-null. GoToMain must run first, since the later steps read Cliente.
 */
using Installer.Classes;
using Installer.Dto;
using Installer.Exceptions;
using Installer.Model;
using Installer.Services;
using Installer.Views;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Utils = Installer.Services.Utils;

namespace Installer.ViewModels
{
    /// <summary>
    /// PropertyChanged and the page events are invoked without null checks, so each one needs a
    /// subscriber before any method that raises it is called.
    /// </summary>
    class ViewModel : INotifyPropertyChanged
    {

        private static readonly ILogger logger = LoggerService.GetLogger<ViewModel>();

        public Cliente Cliente { get; private set; }

        public List<LinhaProduto> ProdutosCliente { get; private set; }

        /// <summary>
        /// Holds the latest failure of either the client product lookup or the download lookup.
        /// Neither method rethrows, so the failure is visible only here and in the log.
        /// </summary>
        public Exception ProdutosClienteGetError { get; private set; }

        public InstallInfo Info { get; private set; }

        public UserControl ActiveUserControl { get; private set; }

        public UserControl ActiveMainUserControl { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public event ChangePageHandler OnNextPage;

        public event ChangePageHandler OnBackPage;

        public event ChangePageTitleHandler OnPageTitle;

        public event CloseInstallerHandler OnClose;

        public event CloseApplicationHandler OnCloseApplication;

        public ViewModel()
        {
            // The inner page already starts at ProductSelectView, so the first NextView after
            // GoToMain runs the product selection branch.
            ActiveUserControl = new StartView();
            ActiveMainUserControl = new ProductSelectView();
            Info = new InstallInfo();
        }

        public void CloseApplication()
        {
            OnCloseApplication();
        }
        public void GoToMain(Cliente cliente)
        {
            Cliente = cliente;
            // CommunityMode is set here for each client. Later it picks the default database table
            // and skips the install type and restore pages.
            Info.CommunityMode = cliente.IsCommunity();
            ActiveUserControl = new MainView();
            PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveUserControl)));
            OnPageTitle(Cliente);
            // The lookup is started without awaiting, so GoToMain returns while ProdutosCliente is
            // still null.
            GetClientProducts();
        }

        private async void GetClientProducts()
        {
            ProdutoService produtoService = new ProdutoService();
            // Back to the start screen drops Cliente while the lookup runs; its result then
            // belongs to no client and is left.
            Cliente cliente = Cliente;

            try
            {
                var produtos = await produtoService.GetByCliente(cliente.CodigoCRM, cliente.IsCommunity());
                if (Cliente != cliente) return;
                ProdutosCliente = produtos;

                // This runs only after the product list was accepted for this client. A plan
                // counts only when it exists and its size is above zero; size 0 leaves
                // HasBackupPlan false.
                BackupStatusPlanDto backupPlan = BackupService.GetPlanFromAPI(cliente.CodigoCRM);
                cliente.HasBackupPlan = backupPlan != null && backupPlan.size > 0;
            }
            catch (Exception ex)
            {
                // The error is kept only if the same client is still selected, but it is logged
                // either way.
                if (Cliente == cliente) ProdutosClienteGetError = ex;
                logger.Error(ex, $"Falha ao consultar os produtos do cliente {cliente.CodigoCRM}");
            }
        }

        /// <summary>
        /// Lines are queried one after another. A failure stops the loop, leaving earlier lines
        /// filled and later ones not. The failure is stored rather than thrown, so NextView moves
        /// on to the next page regardless.
        /// </summary>
        private async Task GetProductsForDownload()
        {
            ProdutoService produtoService = new ProdutoService();

            try
            {
                // Pega a versão e o endereço para download de cada aplicativo
                foreach (LinhaProduto linha in Info.Produtos)
                {
                    List<ProdutoDownloadDto> downloadInfo = await produtoService.GetForDownload(Cliente.CodigoCRM, linha);

                    downloadInfo.ForEach((info) =>
                    {
                        // An app id that matches none of the line's members is skipped.
                        Produto produtoLinha = linha.Members.FirstOrDefault((m) => m.IdAplicativoUPDC == info.aplicativo.id);
                        if (produtoLinha == null) return;

                        // A matched member's version, url, checksum and version id are taken from
                        // one response entry. A later entry with the same app id overwrites them.
                        produtoLinha.Versao = info.versao.numero;
                        produtoLinha.UrlDownload = info.versao.urlDownload;
                        produtoLinha.Checksum = info.versao.checksum;
                        produtoLinha.IdVersao = info.versao.id;
                    });
                }
            }
            catch (Exception ex)
            {
                ProdutosClienteGetError = ex;
                logger.Error(ex, $"Falha na execução do download dos produtos");
            }
        }

        /// <summary>
        /// True sends NextView to the install type choice, or in community mode straight to
        /// confirmation as Server. False means a Workstation install, and every caught failure also
        /// returns false.
        /// </summary>
        private async Task<bool> OfferTypeOfInstall()
        {
            // Se for ambiente Cloud, segue o fluxo de hoje
            // Se não tiver nenhum sistema de eng da comp, segue o fluxo manual
            if (Utils.IsEnvMelleviaCloud() || !Info.Produtos.Any((p) => LINHAS.AVAILABLE_FOR_POSTGRES.Contains(p.Name))) return false;
            try
            {
                // Se não foi encontrado o serviço do PostgreSQL na máquina, segue o fluxo manual
                DatabaseService dbService = new DatabaseService();
                // When no active PostgreSQL service is found, the method returns true, the same
                // answer as a missing database.
                bool postgresqlFound = dbService.TryFoundActivePostgresService();
                if (!postgresqlFound) return true;

                // Se foram encontrados os serviços de algum sistema da eng da comp e os bancos desses sistemas não são default, oferece a opção
                bool offer = false;
                foreach (LinhaProduto lineOfProducts in Info.Produtos)
                {
                    if (!LINHAS.AVAILABLE_FOR_POSTGRES.Contains(lineOfProducts.Name)) continue;

                    // TryGetValue sets defaultDatabase to null when the line has no entry in the
                    // chosen table, and DatabaseExists then receives that null.
                    string defaultDatabase = "";
                    if (Info.CommunityMode)
                        LINHAS.DEFAULT_DATABASES_COMMUNITY.TryGetValue(lineOfProducts.Name, out defaultDatabase);
                    else
                        LINHAS.DEFAULT_DATABASES.TryGetValue(lineOfProducts.Name, out defaultDatabase);

                    // The first eligible line whose default database is absent decides the answer.
                    // For example, with two eligible lines where only the second database is
                    // missing, the first check passes and the second returns true.
                    bool dbExists = await dbService.DatabaseExists(defaultDatabase);
                    if (!dbExists)
                    {
                        offer = true;
                        break;
                    }
                }
                return offer;
            }
            catch (PostgreSQLServiceException postgresqlEx)
            {
                // Se não foi instalado ou não estiver rodando, segue o fluxo manual
                logger.Error(postgresqlEx, postgresqlEx.Message);
                return false;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Falha ao verificar serviço do PostgreSQL nessa máquina");
                return false;
            }
        }

        /// <summary>
        /// The case strings must match the view class names exactly. An unmatched name, such as a
        /// renamed view, falls through and nothing changes.
        /// </summary>
        public void BackView()
        {
            string type = ActiveMainUserControl.GetType().Name;
            switch (type)
            {
                case "ProductSelectView":
                    // Leaving product selection returns to the start screen and announces only
                    // ActiveUserControl. A fresh ProductSelectView is prepared for the next
                    // client, and Clear drops Cliente so that a lookup still running discards its
                    // result.
                    ActiveUserControl = new StartView();
                    ActiveMainUserControl = new ProductSelectView();
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveUserControl)));
                    Clear();
                    break;
                case "ContractView":
                    ActiveMainUserControl = new ProductSelectView();
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                    OnBackPage(Controls.ProductSelect);
                    break;
                case "InstallTypeChoiseView":
                    ActiveMainUserControl = new ProductSelectView();
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                    OnBackPage(Controls.ProductSelect);
                    break;
                case "RestoreBackupChoise":
                    ActiveMainUserControl = new InstallTypeChoiseView();
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                    // NextView adds entries to RestoresInfo each time the restore choice is
                    // confirmed, so the list is emptied here to keep lines from being added twice.
                    Info.RestoresInfo.Clear();
                    OnBackPage(Controls.InstallType);
                    break;
                case "ConfirmInstallationView":
                    ActiveMainUserControl = new ProductSelectView();
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                    // Going back from confirmation returns straight to product selection, so the
                    // restore answers are dropped as well.
                    Info.RestoresInfo.Clear();
                    OnBackPage(Controls.ConfirmInstall);
                    break;
                case "ProgressInstallationView":
                    ActiveMainUserControl = new ConfirmInstallationView();
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                    OnBackPage(Controls.ProgressInstall);
                    break;
                case "RestoreBackup":
                    // The last answered entry is reopened. If none is answered yet, the list is
                    // emptied and the restore choice comes back. The reopened page is announced
                    // through OnNextPage, not OnBackPage.
                    RestoreInfo restoreAnteriorComBackup = Info.RestoresInfo.LastOrDefault((i) => i.Restore != null);
                    if (restoreAnteriorComBackup == null)
                    {
                        Info.RestoresInfo.Clear();
                        ActiveMainUserControl = new RestoreBackupChoise();
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                        OnBackPage(Controls.Restore);
                    }
                    else
                    {
                        ActiveMainUserControl = new RestoreBackup(restoreAnteriorComBackup.LinhaSistema);
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                        OnNextPage(Controls.Restore);
                    }
                    break;
                // Last throws if no entry has an answer. Only the confirmed line is answered
                // again; the other lines keep their answers.
                case "RestoreBackupConfirm":
                    RestoreInfo restoreConfirmado = Info.RestoresInfo.Last((i) => i.Restore != null);
                    ActiveMainUserControl = new RestoreBackup(restoreConfirmado.LinhaSistema);
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                    restoreConfirmado.Clear();
                    OnNextPage(Controls.Restore);
                    break;
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it. In the product branches the page stays
        /// unchanged until the download and PostgreSQL checks finish.
        /// </summary>
        public async void NextView()
        {
            string type = ActiveMainUserControl.GetType().Name;
            switch (type)
            {
                case "ProductSelectView":
                    // Fills the download fields of the selected products before any later page
                    // opens. Failures are only recorded, so the flow continues.
                    await GetProductsForDownload();

                    // The contract page appears when any selected line is in the contract list.
                    // The install type decision then waits for Next on ContractView.
                    bool apresentarContrato = Info.Produtos.Any((p) => Constants.LINHAS_COM_APRESENTACAO_CONTRATO.Contains(p.Name));
                    if (apresentarContrato)
                    {
                        ActiveMainUserControl = new ContractView();
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                        OnNextPage(Controls.Contract);
                        break;
                    }

                    bool offer = await OfferTypeOfInstall();
                    if (offer)
                    {
                        // Community mode fixes a Server install without restore and goes straight
                        // to confirmation.
                        if (Info.CommunityMode)
                        {
                            Info.Type = MachineType.Server;
                            Info.RestoreBackup = false;
                            ActiveMainUserControl = new ConfirmInstallationView();
                            PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                            OnNextPage(Controls.ConfirmInstall);
                        }
                        else
                        {
                            ActiveMainUserControl = new InstallTypeChoiseView();
                            PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                            OnNextPage(Controls.InstallType);
                        }
                        break;
                    }

                    // When nothing is offered, the install is a Workstation with no restore step.
                    Info.Type = MachineType.Workstation;
                    ActiveMainUserControl = new ConfirmInstallationView();
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                    OnNextPage(Controls.ConfirmInstall);
                    break;
                case "ContractView":
                    // The download lookup runs again, refreshing the version fields before the
                    // same branching as product selection.
                    await GetProductsForDownload();

                    bool offer2 = await OfferTypeOfInstall();
                    if (offer2)
                    {

                        if (Info.CommunityMode)
                        {
                            Info.Type = MachineType.Server;
                            Info.RestoreBackup = false;
                            ActiveMainUserControl = new ConfirmInstallationView();
                            PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                            OnNextPage(Controls.ConfirmInstall);
                        }
                        else
                        {
                            ActiveMainUserControl = new InstallTypeChoiseView();
                            PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                            OnNextPage(Controls.InstallType);
                        }
                        break;
                    }

                    Info.Type = MachineType.Workstation;
                    ActiveMainUserControl = new ConfirmInstallationView();
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                    OnNextPage(Controls.ConfirmInstall);
                    break;
                case "InstallTypeChoiseView":
                    // Only a Server install goes through the restore pages; any other type goes
                    // straight to confirmation.
                    if (Info.Type == MachineType.Server)
                    {
                        ActiveMainUserControl = new RestoreBackupChoise();
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                        OnNextPage(Controls.Restore);
                        break;
                    }

                    ActiveMainUserControl = new ConfirmInstallationView();
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                    OnNextPage(Controls.ConfirmInstall);
                    break;
                case "RestoreBackupChoise":
                    if (Info.RestoreBackup)
                    {
                        // Adds one unanswered RestoreInfo for each selected line that
                        // LINHAS.IsDefault accepts, in product order. First throws when no line
                        // qualifies.
                        foreach (LinhaProduto linha in Info.Produtos)
                        {
                            if (LINHAS.IsDefault(linha.Name))
                                Info.RestoresInfo.Add(new RestoreInfo(linha.Name));
                        }
                        ActiveMainUserControl = new RestoreBackup(Info.RestoresInfo.First().LinhaSistema);
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                        OnNextPage(Controls.Restore);
                        break;
                    }

                    ActiveMainUserControl = new ConfirmInstallationView();
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                    OnNextPage(Controls.ConfirmInstall);
                    break;
                case "RestoreBackup":
                    // The page being left belongs to the last answered entry. An answer of true
                    // opens that entry's confirmation page, and any other answer moves on. For
                    // lines A and B: A answered false goes to B, B answered true goes to B's
                    // confirmation, and after that NextRestoreView finds no entry left.
                    RestoreInfo atual = Info.RestoresInfo.Last((i) => i.Restore != null);
                    if (atual.Restore == true)
                    {
                        ActiveMainUserControl = new RestoreBackupConfirm(atual);
                        PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                        OnNextPage(Controls.Restore);
                        break;
                    }
                    NextRestoreView();
                    break;
                case "RestoreBackupConfirm":
                    NextRestoreView();
                    break;
                case "ConfirmInstallationView":
                    ActiveMainUserControl = new ProgressInstallationView();
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                    OnNextPage(Controls.ProgressInstall);
                    break;
                case "ProgressInstallationView":
                    // The last step only raises Finished; the inner page is not replaced.
                    OnNextPage(Controls.Finished);
                    break;
            }
        }

        /// <summary>
        /// Picks the first unanswered entry in list order. When every entry has an answer, the
        /// wizard moves to confirmation.
        /// </summary>
        private void NextRestoreView()
        {
            RestoreInfo proximo = Info.RestoresInfo.FirstOrDefault((i) => i.Restore == null);
            if (proximo == null)
            {
                ActiveMainUserControl = new ConfirmInstallationView();
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                OnNextPage(Controls.ConfirmInstall);
            }
            else
            {
                ActiveMainUserControl = new RestoreBackup(proximo.LinhaSistema);
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(ActiveMainUserControl)));
                OnNextPage(Controls.Restore);
            }
        }

        /// <summary>
        /// Only the client and its products are dropped; Info and ProdutosClienteGetError keep
        /// their values.
        /// </summary>
        private void Clear()
        {
            Cliente = null;
            ProdutosCliente = null;
        }

        public void Close()
        {
            OnClose();
        }

        public delegate void ChangePageHandler(Controls active);

        public delegate void ChangePageTitleHandler(Cliente cliente);

        public delegate void CloseApplicationHandler();

        public delegate void CloseInstallerHandler();
    }
}
