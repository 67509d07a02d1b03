/*
 * Runs the installer's progress page. On load it creates the database, download and install
 * services, fills the grid with the selected products, and, on a server, configures PostgreSQL
 * before it starts the product downloads and a watcher thread. The services report status through
 * the same handlers the view's own events use. Those handlers update counters, flags and the UI
 * through the Dispatcher, and they queue each downloaded product for installation. When every
 * counted product reaches a final status, the chosen backups are restored and the window's Close
 * item is re-enabled. The watcher polls until products, database setup and restore are all done,
 * then offers a retry of the failed products or finishes the page.
 */
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Installer.Classes;
using Installer.Exceptions;
using Installer.Events;
using Installer.Model;
using Installer.Services;
using Installer.ViewModels;

namespace Installer.Views
{
    /// <summary>
    /// Interação lógica para ProgressInstallationView.xam
    /// </summary>
    public partial class ProgressInstallationView
    {
        /// <summary>
        /// Watcher thread started by WatchInstallProcess to run DoCheckToFinish; the close button
        /// aborts it.
        /// </summary>
        private Thread ThreadCheckToFinish;
        /// <summary>
        /// Created anew by each WatchInstallProcess call; DoCheckToFinish uses it only as a timed
        /// wait between passes.
        /// </summary>
        private static AutoResetEvent _AREvt;
        /// <summary>
        /// Customer CRM code read from the view model on load and passed to every database Restore
        /// call.
        /// </summary>
        private string crm;
        /// <summary>
        /// Backups chosen on earlier pages. StartRestore restores the entries flagged Restore, and
        /// RestoreDefaultDatabase skips any line that has such an entry.
        /// </summary>
        private List<RestoreInfo> restoreInfo;
        private DatabaseService databaseService;
        private DownloadService downloadService;
        private InstallService installService;
        private Window _window;


        /// <summary>
        /// Sum of member counts over the lines being installed, set by StartProductsInstall. For
        /// example, lines with 3 and 2 members give 5.
        /// </summary>
        private int TotalProdutos = 0;
        /// <summary>
        /// Incremented for each SUCESSO or FALHA status, so with a total of 5 the fifth final
        /// status makes the counts match.
        /// </summary>
        private int TotalProdutosInstalados = 0;
        /// <summary>
        /// Ends the watcher loop once CheckFinish sets it; VM_OnRetryInstall clears it again.
        /// </summary>
        private bool InstalacaoFinalizada = false;
        private bool AllProductsInstalled = false;
        /// <summary>
        /// True once the PostgreSQL stage reports SUCESSO or FALHA, or when DatabaseConfiguration
        /// skips the stage, so a failure still counts as done for CheckFinish.
        /// </summary>
        private bool ConfigDbOK = false;
        /// <summary>
        /// Same rule as ConfigDbOK, for the backup restore stage; it is also set when no restore
        /// was requested.
        /// </summary>
        private bool RestoreDbOK = false;
        
        /// <summary>
        /// Set when a default database restore starts; it makes Finish show the credential
        /// confirmation modal first.
        /// </summary>
        bool IsNecessaryConfirmCredentials = false;
        /// <summary>
        /// Guards the credential modal so it is shown at most once; later Finish calls return early
        /// from ConfirmCredentials.
        /// </summary>
        bool AwaitConfirCredentials = false;
        /// <summary>
        /// Holds whether the credential modal was confirmed; Finish completes only when it is true
        /// or no confirmation was needed.
        /// </summary>
        bool ConfirCredentialsIsDone = false;

        /// <summary>
        /// Products reported as FALHA in this run; handed to the retry modal and cleared when a
        /// retry starts.
        /// </summary>
        private List<Produto> productsWithFail = new List<Produto>();


        #region Private Properties
        /// <summary>
        /// Set by any product failure or LogError; Finish uses it to show the open-logs button.
        /// </summary>
        private bool HasErrors { get; set; } = false;

        /// <summary>
        /// The data context cast to the view model; every reader of Info, Cliente and the
        /// navigation calls goes through this property.
        /// </summary>
        private ViewModel VM
        {
            get
            {
                // Read on the UI thread: StartRestore's fallback reads it from the thread pool.
                return (ViewModel)this.Dispatcher.Invoke(() => this.DataContext);
            }
        }


        #endregion
        #region Events
        /// <summary>
        /// The view raises these itself and subscribes its own handlers in the constructor; the
        /// services call the same handlers directly through their own events.
        /// </summary>
        public event ProdutoStatusHandler OnChangeStatusProduto;
        public event DatabaseStatusHandler OnChangeStatusPostgreSQL;
        public event DatabaseStatusHandler OnChangeStatusRestore;
        public event AllProductsInstalledHandler OnAllProductsInstalled;
        public event RetryInstallationHandler OnRetryInstall;


        #endregion
        #region Initialize and Load

        private static readonly NLog.ILogger logger = LoggerService.GetLogger<ProgressInstallationView>();

        public ProgressInstallationView()
        {
            InitializeComponent();
            // Subscribing here, before Load, ensures the direct raises such as
            // this.OnChangeStatusProduto(...) always have a handler rather than a null event.
            this.OnChangeStatusProduto += VM_OnChangeStatusProduto;
            this.OnChangeStatusPostgreSQL += VM_OnChangeStatusPostgreSQL;
            this.OnChangeStatusRestore += VM_OnChangeStatusRestore;
            this.Loaded += ProgressInstallationView_Load;
            this.OnAllProductsInstalled += ProgressInstallationView_OnAllProductsInstalled;
            this.OnRetryInstall += VM_OnRetryInstall;
        }

        /// <summary>
        /// Restarts installation for the failed products only. It resets them to AGUARDANDO, which
        /// does not add to the installed counter, then keeps the lines that still have waiting
        /// members. Those line objects are shared with VM.Info.Produtos, so narrowing their Members
        /// changes the view model. For example, 2 failures out of 5 give a new total of 2.
        /// </summary>
        private void VM_OnRetryInstall(List<Produto> productsFailed)
        {
            productsFailed.ForEach(product => {
                this.OnChangeStatusProduto(product, STATUS.AGUARDANDO, null);
            });
            var produtosAInstalar = this.VM.Info.Produtos.FindAll(line => line.Members.Exists(prods => prods.Status == STATUS.AGUARDANDO));
            produtosAInstalar.ForEach(o => o.Members = o.Members.FindAll(prods => prods.Status == STATUS.AGUARDANDO));
            // Clearing the flag keeps DoCheckToFinish looping the next time it tests the
            // condition, and CheckFinish must recompute it as true.
            this.InstalacaoFinalizada = false;
            this.TotalProdutosInstalados = 0;
            this.productsWithFail.Clear();
            this.RemoveAllTempFiles();
            this.StartProductsInstall(produtosAInstalar);
        }

        /// <summary>
        /// Can run more than once, because each time the counts match the event fires. Once the
        /// restore stage is done or skipped, it only re-enables Close. Otherwise it awaits
        /// StartRestore first.
        /// </summary>
        private async void ProgressInstallationView_OnAllProductsInstalled()
        {
            if (this.RestoreDbOK)
            {
                this.DisableOrEnableClose(MF_ENABLED);
                return;
            }
            await StartRestore();
            this.DisableOrEnableClose(MF_ENABLED);
        }

        /// <summary>
        /// The order matters. Close is grayed first, and the install service must exist before the
        /// download callback queues into it. crm and restoreInfo are read before database setup.
        /// DatabaseConfiguration is awaited, so PostgreSQL setup and any default database restore
        /// happen before product downloads start. The watcher starts only after the downloads have
        /// begun on the thread pool.
        /// </summary>
        private async void ProgressInstallationView_Load(object sender, RoutedEventArgs e)
        {
            this._window = Window.GetWindow(this);

            this.DisableOrEnableClose(MF_GRAYED);

            this.databaseService = new DatabaseService();

            this.databaseService.OnPostgresStatus += VM_OnChangeStatusPostgreSQL;
            this.downloadService = new DownloadService();
            // Every download status goes to the product handler, and INSTALANDO also queues the
            // downloaded executable with its line for installation.
            this.downloadService.OnProductsDownload += (status, descricao, produto, linha, exePath) =>
            {
                this.OnChangeStatusProduto(produto, status, descricao);
                if (status == STATUS.INSTALANDO) this.installService.Queue(produto, linha, exePath, false);
            };

            // The flag passed is whether this machine was set up as a server.
            this.installService = new InstallService(VM.Info.Type == MachineType.Server);
            this.installService.OnProdutoStatus += VM_OnChangeStatusProduto;

            this.crm = VM.Cliente.CodigoCRM;
            this.restoreInfo = VM.Info.RestoresInfo;

            // Grid rows are added before any status arrives, because the product handler only
            // updates existing rows.
            LoadProducts();

            await this.DatabaseConfiguration();
            this.StartProductsInstall();
            this.WatchInstallProcess();

            this.RemoveAllTempFiles();
        }

        /// <summary>
        /// Deletes every *.tmp file directly inside the download folder; subfolders are not
        /// searched by this GetFiles overload.
        /// </summary>
        private void RemoveAllTempFiles()
        {
            string[] filePath = Directory.GetFiles(this.downloadService.DownloadPath, "*.tmp");
            foreach (string file in filePath)
            {
                File.Delete(file);
            }
            
        }

        /// <summary>
        /// Called from service threads and the UI thread. The counter, the failure list and the
        /// flags change on the calling thread, and only the grid update is marshalled through the
        /// Dispatcher. A null description falls back to the default text for the status.
        /// </summary>
        private void VM_OnChangeStatusProduto(Produto produto, STATUS status, string descricao = null)
        {
            produto.Status = status;

            if (status == STATUS.SUCESSO || status == STATUS.FALHA)
                this.TotalProdutosInstalados++;
            if (status == STATUS.FALHA)
            {
                this.productsWithFail.Add(produto);
                this.HasErrors = true;
            }
            // The status table is keyed by the enum's name, for example "SUCESSO".
            var produtoStatus = Status.Produto[produto.Status.ToString()];

            for (int i = 0; i < this.grdProgressInstallation.Items.Count; i++)
            {
                // Rows are anonymous objects, so the name is read through dynamic; every row whose
                // name matches is updated.
                string name = ((dynamic)this.grdProgressInstallation.Items[i]).nome;
                if (name == produto.Name)
                {
                    this.Dispatcher.Invoke(delegate
                    {
                        // Anonymous type properties are read-only, so the whole row is replaced
                        // and the grid refreshed to show it.
                        this.grdProgressInstallation.Items[i] = new { nome = produto.Name, versao = produto.Versao, icon = produtoStatus.icon, descricao = descricao ?? produtoStatus.descricao};
                        this.grdProgressInstallation.Items.Refresh();
                    });
                }
            }

            // OnAllProductsInstalled fires each time the counts match, once products are counted:
            // Mellevia Backup installed for a default database comes before the count. A product
            // already skipped as up to date counts toward this too.
            AllProductsInstalled = this.TotalProdutos > 0 && this.TotalProdutosInstalados == this.TotalProdutos;
            if (AllProductsInstalled) this.OnAllProductsInstalled();
        }

        /// <summary>
        /// Runs on the UI thread. BAIXANDO swaps the status icon for a 0–100 progress bar, which is
        /// created once and then updated; for example, 40 sets the bar to 40. Any other status
        /// removes the bar and shows that status's icon.
        /// </summary>
        private void ChangeStatusRestore(STATUS_DB status, int percentProgress, string description)
        {
            // Any status other than SUCESSO or FALHA sets the flag back to false, so a restore in
            // progress holds the watcher.
            this.RestoreDbOK = (status == STATUS_DB.SUCESSO || status == STATUS_DB.FALHA);

            var statusInstalacao = Status.Restauracao[status.ToString()];
            this.lblStatusRestoreDb.Content = string.IsNullOrEmpty(description) ? statusInstalacao.descricao : description;

            if (status == STATUS_DB.BAIXANDO)
            {
                var img = this.stackPanelRestoreDetalhes.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                if (img != null)
                    this.stackPanelRestoreDetalhes.Children.Remove(img);

                var progress = this.stackPanelRestore.Children.OfType<ProgressBar>().FirstOrDefault();
                if (progress == null)
                {
                    progress = new ProgressBar()
                    {
                        Name = "progressRestoreDb",
                        Minimum = 0,
                        Maximum = 100,
                        Value = percentProgress,
                        Margin = new Thickness(5),
                        Width = 200
                    };
                    this.stackPanelRestore.Children.Add(progress);
                }
                else
                    progress.Value = percentProgress;
            }
            else
            {
                var progress = this.stackPanelRestore.Children.OfType<ProgressBar>().FirstOrDefault();
                if (progress != null)
                    this.stackPanelRestore.Children.Remove(progress);

                this.imgStatusRestoreDb.Source = Utils.Source(statusInstalacao.icon);
                this.imgStatusRestoreDb.Margin = new Thickness(0, 0, 10, 0);

                // When the details panel holds a single child, the status image is put back at
                // index 0, ahead of that child.
                if (this.stackPanelRestoreDetalhes.Children.Count == 1)
                    this.stackPanelRestoreDetalhes.Children.Insert(0, this.imgStatusRestoreDb);
            }

        }

        /// <summary>
        /// Marshals to the UI thread; note that the argument order differs from ChangeStatusRestore
        /// (progress before description).
        /// </summary>
        private void VM_OnChangeStatusRestore(STATUS_DB status, string description = null, int progress = 0)
        {
            this.Dispatcher.Invoke(() => ChangeStatusRestore(status, progress, description));
        }

        /// <summary>
        /// Mirrors ChangeStatusRestore for the PostgreSQL panel, but also logs each status and sets
        /// ConfigDbOK instead of RestoreDbOK.
        /// </summary>
        private void ChangeStatusPostgreSQL(STATUS_DB status, string descricao, int percentProgress)
        {
            this.ConfigDbOK = (status == STATUS_DB.SUCESSO || status == STATUS_DB.FALHA);

            var statusInstalacao = Status.InstalacaoPostgresql[status.ToString()];

            descricao = descricao ?? statusInstalacao.descricao;
            this.lblStatusDb.Content = descricao;

            logger.Info($"PostgreSQL -> {status} - {descricao}");

            if (status == STATUS_DB.BAIXANDO)
            {
                var img = this.stackPanelDBDetalhes.Children.OfType<System.Windows.Controls.Image>().FirstOrDefault();
                if (img != null)
                    this.stackPanelDBDetalhes.Children.Remove(img);

                var progress = this.stackPanelDB.Children.OfType<ProgressBar>().FirstOrDefault();
                if (progress == null)
                {
                    progress = new ProgressBar()
                    {
                        Name = "progressDownloadDb",
                        Minimum = 0,
                        Maximum = 100,
                        Value = percentProgress,
                        Margin = new Thickness(5),
                        Width = 200
                    };
                    this.stackPanelDB.Children.Add(progress);
                }
                else
                    progress.Value = percentProgress;
            }
            else
            {
                var progress = this.stackPanelDB.Children.OfType<ProgressBar>().FirstOrDefault();
                if (progress != null)
                    this.stackPanelDB.Children.Remove(progress);

                this.imgStatusDb.Source = Utils.Source(statusInstalacao.icon);
                this.imgStatusDb.Margin = new Thickness(0, 0, 10, 0);

                if (this.stackPanelDBDetalhes.Children.Count == 1)
                    this.stackPanelDBDetalhes.Children.Insert(0, this.imgStatusDb);
            }
        }

        /// <summary>
        /// Also records the status on VM.Info.DatabaseInfo on the UI thread. It is the callback the
        /// database service, the PostgreSQL download and the default database restores use to
        /// report to the database panel.
        /// </summary>
        private void VM_OnChangeStatusPostgreSQL(STATUS_DB status, string descricao, int progress = 0)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.VM.Info.DatabaseInfo.Status = status;
                this.ChangeStatusPostgreSQL(status, descricao, progress);
            });
        }

        /// <summary>
        /// Clears the grid and adds one row per member of each line, in view-model order, showing
        /// each product's current status; it also writes the selection summary to the log.
        /// </summary>
        private void LoadProducts()
        {
            grdProgressInstallation.Items.Clear();

            var log = new StringBuilder();
            log.AppendLine("Iniciando processo de instalação");
            log.AppendLine($" - Modo de instalação: {VM.Info.Type}");
            log.AppendLine($" - Realizar restauração de base: {VM.Info.RestoreBackup}");
            log.AppendLine(" - Produtos selecionados para instalação:");

            foreach (LinhaProduto linha in VM.Info.Produtos) foreach (Produto produto in linha.Members)
            {
                var produtoStatus = Status.Produto[produto.Status.ToString()];
                log.AppendLine("          " + produto.Name + " - " + produto.Versao);
                grdProgressInstallation.Items.Add(new { nome = produto.Name, versao = produto.Versao, icon = produtoStatus.icon, descricao = produtoStatus.descricao });
            }
            logger.Info(log.ToString());

        }

        /// <summary>
        /// Defaults to every line in the view model. The total is taken before the LIB line is
        /// filtered, so a library skipped as up to date stays in the total. The SUCESSO raised for
        /// it inside the filter then adds it to the installed counter.
        /// </summary>
        private void StartProductsInstall(List<LinhaProduto> products = null)
        {
            // Only BIBLIOTECA_612 and BIBLIOTECA_710 are checked. A library needs installing when
            // the registry holds no version or Utils.VersionIsGreater reports the offered version
            // as greater. Any other product always passes.
            bool FilterOutdatedProducts(Produto p)
            {
                if (p.Name == "BIBLIOTECA_612" || p.Name == "BIBLIOTECA_710")
                {
                    var libName = p.Name == "BIBLIOTECA_612" ? "Biblioteca" : "Bibliotecas 710";
                    // On a 64-bit OS the key is read under WOW6432Node, the 32-bit registry view.
                    var regPath = $"SOFTWARE{(Environment.Is64BitOperatingSystem ? "\\WOW6432Node" : "")}";
                    regPath += "\\MELLEVIA\\Versoes\\Diamond";
                    var installedLibVersion = Utils.GetRegeditValue(regPath, libName) as string;
                    var needsInstall = string.IsNullOrEmpty(installedLibVersion) || Utils.VersionIsGreater(p.Versao, installedLibVersion);
                    if (!needsInstall)
                    {
                        logger.Info($"O aplicativo {p.Name} já se encontra instalado na versão ${p.Versao}.");
                        this.OnChangeStatusProduto(p, STATUS.SUCESSO, null);
                    }
                    return needsInstall;
                }
                else return true;
            }

            var produtosAInstalar = products ?? VM.Info.Produtos;
            TotalProdutos = produtosAInstalar.Aggregate(0, (i, a) => i = i + a.Members.Count);
            var data_dictionary_line = produtosAInstalar.FirstOrDefault(p => p.Name == "LIB");
            if (data_dictionary_line != null)
            {
                // Replaces the LIB line's members with the filtered list, changing that line
                // object in place.
                data_dictionary_line.Members = data_dictionary_line.Members.FindAll(FilterOutdatedProducts);
            }
            // Not awaited: downloads run on the thread pool, and progress comes back only through
            // the OnProductsDownload callback.
            Task.Run(() => this.downloadService.Download(produtosAInstalar, null, false));
        }

        /// <summary>
        /// Returns true when there is no DNT line or no backup member in it. Otherwise it is true
        /// only once that member has reached SUCESSO or FALHA, so a failed install also counts.
        /// </summary>
        private bool IsMelleviaBackupInstalled()
        {
            var dnt_line = this.VM.Info.Produtos.Find(p => p.Name == "DNT");
            if (dnt_line == null) return true;
            var backup = dnt_line.Members.Find(x => x.Name == "Mellevia Backup Fulll");
            if (backup == null) return true;
            return backup.Status == STATUS.SUCESSO || backup.Status == STATUS.FALHA;
        }

        /// <summary>
        /// Restores one line's default database and returns the Restore result. If the DNT backup
        /// member is not finished, it downloads only that member and polls every 3 seconds, with no
        /// time limit, until it is. The onStatus callback chooses which panel shows the progress.
        /// </summary>
        private async Task<bool> RestoreDefaultDatabaseByLine(String lineSystem, DatabaseStatusHandler onStatus)
        {
            logger.Info("Configurando a base padrão para a linha " + lineSystem);
            if (!this.IsMelleviaBackupInstalled())
            {
                onStatus(STATUS_DB.AGUARDANDO, "Instalando componentes", 0);
                var linhaDNT = this.VM.Info.Produtos.FindAll(p => p.Name == "DNT");
                await Task.Run(() => this.downloadService.Download(linhaDNT, "Mellevia Backup Fulll", false));
                while (!this.IsMelleviaBackupInstalled()) await Task.Delay(3000);
            }
            // Set before the restore runs, so Finish asks for the credentials even if this restore
            // fails.
            IsNecessaryConfirmCredentials = true;

            onStatus(STATUS_DB.BAIXANDO, $"Instalando Base {lineSystem}", 0);

            var restore = new RestoreInfo(lineSystem)
            {
                Restore = true,
                Type = RestoreType.LOCAL
            };

            restore.Backup = await this.downloadService.DownloadDefaultDatabase(restore.LinhaSistema, VM.Info.CommunityMode, onStatus);
            var restoreSucess = await this.databaseService.Restore(crm, restore, onStatus);
            // SHOP and SPICE also get a client configuration pointing at localhost; a failure
            // there is logged and does not change the returned result.
            if (restore.LinhaSistema == "SHOP" || restore.LinhaSistema == "SPICE")
            {
                try
                {
                    logger.Info($"Criando a chave \"TurboPower\\FlashFiler\\Client Configuration\" para o {restore.LinhaSistema}");
                    Utils.CreateClientConfig(restore.Backup.Database, "PostgreSQL", "localhost", "N", "N");
                }
                catch (Exception e) {
                    LogError("Erro ao criar a chave \"TurboPower\\FlashFiler\\Client Configuration\"", e);
                }
            }
            return restoreSucess;
        }


        /// <summary>
        /// Builds the lines that get a default database: PostgreSQL-capable lines that have no
        /// restore entry flagged Restore. SHOP is split by its Spice_Light member. Only Spice_Light
        /// gives ["SPICE"], Spice_Light plus another member gives ["SHOP", "SPICE"], and no
        /// Spice_Light gives ["SHOP"].
        /// </summary>
        private async Task RestoreDefaultDatabase()
        {

            var linesSystem = new List<String>();
            VM.Info.Produtos.ForEach(line =>
            {
                if (LINHAS.AVAILABLE_FOR_POSTGRES.Contains(line.Name) && !this.restoreInfo.Exists(r => r.LinhaSistema == line.Name && r.Restore == true))
                {
                    if (line.Name == "SHOP")
                    {
                        var spice = line.Members.Find(m => m.Name == "Spice_Light");
                        if (line.Members.Count > 1 || spice == null) linesSystem.Add(line.Name);
                        if (spice != null) linesSystem.Add("SPICE");
                    }
                    else linesSystem.Add(line.Name);
                }
            });

            foreach (string lineSystem in linesSystem)
            {
                var defaultDatabase = "";
                // The default database name comes from the community map when community mode is
                // on, otherwise from the standard map.
                if (VM.Info.CommunityMode) LINHAS.DEFAULT_DATABASES_COMMUNITY.TryGetValue(lineSystem, out defaultDatabase);
                else LINHAS.DEFAULT_DATABASES.TryGetValue(lineSystem, out defaultDatabase);
                // An existing database with the default name is left untouched, and that line is
                // only logged.
                var dbExists = await databaseService.DatabaseExists(defaultDatabase);
                if (dbExists)
                    logger.Info($"Identificamos que já existe no banco de dados uma base com o nome {defaultDatabase}. Desta forma a instalação da base padrão da linha {lineSystem} será descontinuada.");
                else await this.RestoreDefaultDatabaseByLine(lineSystem, this.OnChangeStatusPostgreSQL);
            }
        }

        /// <summary>
        /// First tries to connect. If that fails, it looks for an active PostgreSQL service and
        /// retries. If a service is found but the connection still fails, the user confirms the
        /// connection in a modal. PostgreSQL is downloaded only when no connection results, and
        /// installed only if a path comes back. Any exception reports FALHA, which still marks this
        /// stage done.
        /// </summary>
        private async Task StartPostgreSQLConfiguration()
        {
            try
            {
                string postgresExe = string.Empty;

                var connected = await this.databaseService.TryConnect();

                if (!connected)
                {
                    var serviceFound = this.databaseService.TryFoundActivePostgresService();
                    if (serviceFound) connected = await this.databaseService.TryConnect();
                    if (serviceFound && !connected)
                    {
                        MessageBox.Show("Precisamos confirmar sua conexão com o banco de dados", "Atenção");
                        var modal = new ModalDatabaseConnection(this.databaseService);
                        modal.ShowDialog();
                        connected = modal.DialogResult.HasValue && modal.DialogResult.Value;
                    }
                }

                if (!connected) postgresExe = await this.downloadService.DownloadPostgres(this.OnChangeStatusPostgreSQL);

                if (!string.IsNullOrEmpty(postgresExe))
                {
                    this.OnChangeStatusPostgreSQL(STATUS_DB.INSTALANDO, "Instalando Postgres", 0);
                    this.installService.Install(postgresExe, "/SILENT /NORESTART", true);
                }

                // Default databases are restored after PostgreSQL is available, and before SUCESSO
                // marks the stage done.
                await this.RestoreDefaultDatabase();

                this.OnChangeStatusPostgreSQL(STATUS_DB.SUCESSO, null, 0);
            }
            catch (Exception error)
            {
                LogError("Falha ao realizar a instalação/configuração do postgres", error);
                OnChangeStatusPostgreSQL(STATUS_DB.FALHA, null, 0);
            }

        }

        /// <summary>
        /// Restores each entry flagged Restore on the thread pool. A false result or an exception
        /// falls back to the line's default database. A BackupRestoreException shows its own
        /// message and skips the generic warning. The final status reflects the value of restored
        /// after the last entry; for example, if the first of two fails and the second succeeds,
        /// SUCESSO is reported.
        /// </summary>
        private async Task StartRestore()
        {
            OnChangeStatusRestore(STATUS_DB.INSTALANDO, null, 0);
            var restored = false;
            var toRestore = restoreInfo.FindAll(ri => ri.Restore.HasValue && ri.Restore.Value);
            await Task.Run(async () =>
            {
                foreach (RestoreInfo restore in toRestore)
                {
                    try
                    {
                        // An empty database name gets a default built from the upper-cased line
                        // name, e.g. line "shop" becomes MELLEVIA_SHOP.
                        if (string.IsNullOrEmpty(restore.Backup.Database))
                            restore.Backup.Database = $"MELLEVIA_{restore.LinhaSistema.ToUpper()}";

                        restored = await this.databaseService.Restore(crm, restore, OnChangeStatusRestore);
                        if (!restored) restored = await RestoreDefaultDatabaseByLine(restore.LinhaSistema, OnChangeStatusRestore);
                    }
                    catch (BackupRestoreException e)
                    {
                        LogError($"Falha ao restaurar o backup do {restore.LinhaSistema} - {restore.Backup}", e);
                        MessageBox.Show($"{e.Message}\n\nVamos restaurar a base padrão para que você consiga acessar o sistema.", "Erro na restauração do backup", MessageBoxButton.OK, MessageBoxImage.Error);
                        restored = await this.RestoreDefaultDatabaseByLine(restore.LinhaSistema, OnChangeStatusRestore);
                        continue;
                    }
                    catch (Exception e)
                    {
                        LogError($"Falha ao restaurar o backup do {restore.LinhaSistema} - {restore.Backup}", e);
                        restored = await this.RestoreDefaultDatabaseByLine(restore.LinhaSistema, OnChangeStatusRestore);
                    }
                    if (!restored)
                    {
                        MessageBox.Show("Não conseguimos restaurar sua base usando o arquivo de backup selecionado.\n\nSerá necessário realizar essa restauração pelo Mellevia Backup.\n\nAté lá, restauramos a base padrão para que você consiga acessar o sistema.", "Atenção - Base padrão restaurada", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            });
            OnChangeStatusRestore(restored ? STATUS_DB.SUCESSO : STATUS_DB.FALHA, null, 0);
        }

        /// <summary>
        /// A workstation drops the whole database section, enlarges the product card and marks both
        /// database stages done. A server without a backup choice drops only the restore panel
        /// before configuring PostgreSQL.
        /// </summary>
        private async Task DatabaseConfiguration()
        {
            if (VM.Info.Type == MachineType.Workstation)
            {
                this.pageAndamento.Children.Remove(this.gridBancoDados);
                this.CardProdutos.Height = 400;
                this.grdProgressInstallation.Height = 330;
                this.ConfigDbOK = true;
                this.RestoreDbOK = true;
                return;
            }

            if (!VM.Info.RestoreBackup)
            {
                this.gridBancoDados.Children.Remove(this.panelRetoreDatabases);
                this.RestoreDbOK = true;
            }
            await StartPostgreSQLConfiguration();
        }

        /// <summary>
        /// Shows the credential modal only when a default database was restored and the modal has
        /// not been shown yet; the result is kept in ConfirCredentialsIsDone.
        /// </summary>
        private void ConfirmCredentials()
        {
            if (!IsNecessaryConfirmCredentials || this.AwaitConfirCredentials) return;
            this.AwaitConfirCredentials = true;
            ModalConfirmCredentialsDefaultDatabase modal = new ModalConfirmCredentialsDefaultDatabase();
            modal.ShowDialog();
            this.ConfirCredentialsIsDone = modal.DialogResult.HasValue && modal.DialogResult.Value;
        }

        /// <summary>
        /// Runs on the UI thread from the watcher. When all three stages are done and products
        /// failed, the retry modal is shown. Finish runs here only if nothing failed or the modal
        /// closed with DialogResult false; true or null skips it.
        /// </summary>
        private void CheckFinish()
        {
            this.InstalacaoFinalizada = this.AllProductsInstalled && this.ConfigDbOK && this.RestoreDbOK;

            if (this.InstalacaoFinalizada)
            {
                var fail = productsWithFail.Count > 0;
                var answer = false;
                if (fail)
                {
                    ModalRetryInstallation modal = new ModalRetryInstallation(productsWithFail, this.OnRetryInstall);
                    modal.ShowDialog();
                    answer = modal.DialogResult.HasValue && !modal.DialogResult.Value;
                }
                if (!fail || answer) Finish();
            }
        }

        /// <summary>
        /// The condition reduces to "no confirmation needed, or it was confirmed". It enables
        /// Close, clears the tooltip on the button's parent, shows the completion text and check
        /// icon, shows the logs button only after errors, and moves the view model on.
        /// </summary>
        private void Finish()
        {
            ConfirmCredentials();
            if (!IsNecessaryConfirmCredentials || (IsNecessaryConfirmCredentials && ConfirCredentialsIsDone))
            {
                this.btnFechar.IsEnabled = this.InstalacaoFinalizada;
                this.btnFechar.Parent?.ClearValue(ToolTipService.ToolTipProperty);
                this.lblStatusInstalacao.Content = "Instalação concluída!";
                this.stackPanelTitle.Children.Add(new System.Windows.Controls.Image()
                {
                    Source = Utils.Source("/Installer;component/Assets/img/check35x35.png"),
                    Width = 35,
                    Height = 35
                });
                this.btnAbrirLogs.Visibility = HasErrors ? Visibility.Visible : Visibility.Collapsed;
                VM.NextView();
            }
        }

        /// <summary>
        /// Runs on the watcher thread. Each pass calls CheckFinish synchronously on the UI thread,
        /// so the loop waits while any modal is open. It then pauses up to 2.5 seconds before
        /// testing the flag again.
        /// </summary>
        private void DoCheckToFinish()
        {
            // Coloquei para aguardar antes de fazer a primeira checagem .: feito para situações que não são necessários ser aplicadas as configurações de inicio da instalação
            //   ou seja os únicos produtos que serão instalados são produtos que serão dependentes desses outros produtos
            Thread.Sleep(5000);
            while (!this.InstalacaoFinalizada)
            {
                this.Dispatcher.Invoke(() =>
                {
                    CheckFinish();
                });

                _AREvt.WaitOne(2500, true);
            }
        }

        /// <summary>
        /// The event is created before the thread starts, because DoCheckToFinish waits on it. A
        /// thread created this way is a foreground thread by default.
        /// </summary>
        private void WatchInstallProcess()
        {
            _AREvt = new AutoResetEvent(false);

            this.ThreadCheckToFinish = new Thread(DoCheckToFinish);
            this.ThreadCheckToFinish.Priority = ThreadPriority.Normal;
            this.ThreadCheckToFinish.Start();
        }

        #endregion

        // Disable close button
        const uint MF_GRAYED = 0x00000001;
        /// <summary>
        /// MF_ENABLED is zero, so passing it clears the grayed state set by MF_GRAYED.
        /// </summary>
        const uint MF_ENABLED = 0x00000000;

        /// <summary>
        /// With bRevert false, GetSystemMenu returns the window's own system menu handle for
        /// modification.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetSystemMenu")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "EnableMenuItem")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        /// <summary>
        /// System menu command identifier of the Close item; graying it also disables the title-bar
        /// close button.
        /// </summary>
        const uint SC_CLOSE = 0XF060;

        /// <summary>
        /// Stops the watcher thread before asking the view model to close the application.
        /// </summary>
        private void btnFechar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.ThreadCheckToFinish != null) this.ThreadCheckToFinish.Abort();
            this.VM.CloseApplication();
        }

        /// <summary>
        /// Opens Explorer on the log file path.
        /// </summary>
        private void btnAbrirLogs_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("explorer.exe", LoggerService.LOG_FILE_PATH);
        }

        /// <summary>
        /// Does nothing until Load has stored the window. The change runs on the window's
        /// dispatcher, because it needs the native handle of the hosting window.
        /// </summary>
        private void DisableOrEnableClose(uint uEnable)
        {
            if (this._window == null) return;
            this._window.Dispatcher.Invoke(new Action(() =>
            {
                var handle = new WindowInteropHelper(this._window).Handle;
                IntPtr hMenu = GetSystemMenu(handle, false);
                EnableMenuItem(hMenu, SC_CLOSE, uEnable);
            }));
            
        }

        /// <summary>
        /// Every logged error also sets HasErrors, so Finish shows the open-logs button.
        /// </summary>
        private void LogError(string message, Exception ex = null)
        {
            logger.Error(ex, $"[ERRO] {message}");
            this.HasErrors = true;
        }
    }
}
