/*
 * Screen where the customer picks which licensed products to install. On load it waits for the
 * view model to fetch the customer's product lines. It shows an error when the fetch failed or no
 * default line exists. Otherwise it shows one toggle button per known line, keeps the default
 * lines in Families and links each product to its line through the Parent attached property. Tick
 * changes flow through ItemHelper, whose static event enables the advance button once anything is
 * ticked. Advancing turns the tick states into the list of lines to install, adds support lines,
 * logs the choice and moves to the next view.
 */
using Installer.ViewModels;
using Installer.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Installer.Model;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using NLog;

namespace Installer.Views
{
    public partial class ProductSelectView : UserControl
    {
        private static readonly ILogger logger = LoggerService.GetLogger<ProductSelectView>();

        /// <summary>
        /// Cast on every access, so each handler using it assumes the DataContext is a ViewModel.
        /// </summary>
        private ViewModel VM => (ViewModel)DataContext;

        public ObservableCollection<LinhaProduto> Families { get; set; }
        public string SearchText { get; set; }

        public ProductSelectView()
        {
            this.Families = new ObservableCollection<Model.LinhaProduto>();

            this.Loaded += ProductSelectView_Loaded;
            this.InitializeComponent();

            ItemHelper.OnProductsSelectChanged += OnProductsSelectChanged;
            // Each button passes a fixed line name, which Tglbtn_Click looks up in Families.
            tglbtnBimer.Click += new RoutedEventHandler((object s, RoutedEventArgs e) => Tglbtn_Click("ERP", tglbtnBimer, e));
            tglbtnPack.Click += new RoutedEventHandler((object s, RoutedEventArgs e) => Tglbtn_Click("PACK", tglbtnPack, e));
            tglbtnImmobile.Click += new RoutedEventHandler((object s, RoutedEventArgs e) => Tglbtn_Click("IMMOBILE", tglbtnImmobile, e));
            tglbtnShop.Click += new RoutedEventHandler((object s, RoutedEventArgs e) => Tglbtn_Click("SHOP", tglbtnShop, e));
            tglbtnSpice.Click += new RoutedEventHandler((object s, RoutedEventArgs e) => Tglbtn_Click("SPICE", tglbtnSpice, e));

            // All five buttons start hidden; Loaded shows only those whose line the customer has.
            tglbtnBimer.Visibility = Visibility.Collapsed;
            tglbtnPack.Visibility = Visibility.Collapsed;
            tglbtnImmobile.Visibility = Visibility.Collapsed;
            tglbtnShop.Visibility = Visibility.Collapsed;
            tglbtnSpice.Visibility = Visibility.Collapsed;
        }

        private async void ProductSelectView_Loaded(object sender, RoutedEventArgs e)
        {
            // Waiting happens only when the lines are not loaded yet; otherwise it goes straight
            // to wiring buttons.
            if (VM.ProdutosCliente == null)
            {
                this.StackProducts.Visibility = Visibility.Collapsed;
                this.loading.Visibility = Visibility.Visible;

                string errorFound = null;
                // Polls once a second, and the loop ends only when either the product list or an
                // error has been set.
                while (VM.ProdutosCliente == null && VM.ProdutosClienteGetError == null)
                    await Task.Delay(1000);

                if (VM.ProdutosClienteGetError != null)
                    errorFound = "Ops, não consegui consultar os seus produtos licenciados.";
                // A fetched list with no default line is treated like a failed fetch: the error
                // panel replaces the loading indicator and nothing gets wired.
                if (errorFound == null && !VM.ProdutosCliente.Exists(v => v.IsDefaultLine())) 
                    errorFound = "Ops, não consegui encontrar nenhum produto em sua licença.";

                if(!string.IsNullOrWhiteSpace(errorFound))
                {
                    this.loading.Visibility = Visibility.Collapsed;
                    this.lblMessage.Content = errorFound;
                    this.gridProdutosGetError.Visibility = Visibility.Visible;
                    return;
                }

                this.StackProducts.Visibility = Visibility.Visible;
                this.loading.Visibility = Visibility.Collapsed;
            }

            // Each line whose name the switch knows gets its button shown and stored on the line,
            // so ItemHelper can mirror its tick state there. Only lines for which IsDefaultLine
            // holds are added to Families and so become selectable. The rest stay in
            // ProdutosCliente, where DNT and LIB are looked up later.
            foreach (var linha in VM.ProdutosCliente)
            {
                switch (linha.Name)
                {
                    case "IMMOBILE":
                        tglbtnImmobile.Visibility = Visibility.Visible;
                        linha.Button = tglbtnImmobile;
                        break;
                    case "SHOP":
                        tglbtnShop.Visibility = Visibility.Visible;
                        linha.Button = tglbtnShop;
                        break;
                    case "ERP":
                        tglbtnBimer.Visibility = Visibility.Visible;
                        linha.Button = tglbtnBimer;
                        break;
                    case "PACK":
                        tglbtnPack.Visibility = Visibility.Visible;
                        linha.Button = tglbtnPack;
                        // Trims the duplicate PHD entry before the line is listed, so only one PHD
                        // choice is offered.
                        RemoveAtPHD(linha);
                        break;
                    case "SPICE":
                        tglbtnSpice.Visibility = Visibility.Visible;
                        linha.Button = tglbtnSpice;
                        break;
                }

                if (linha.IsDefaultLine())
                    Families.Add(linha);
            }

            // Must run before any product is ticked, since ItemHelper reads Parent in its product
            // callback.
            foreach (var linha in Families)
                foreach (var prod in linha.Members)
                    prod.SetValue(ItemHelper.ParentProperty, linha);

            // Called directly once so the advance button matches the tick state right after
            // loading.
            OnProductsSelectChanged();
        }

        void Tglbtn_Click(string linha, ToggleButton tglbtn, RoutedEventArgs e)
        {
            var linhaClicked = Families.First(f => f.Name == linha);
            // ItemHelper then pushes this state down to the line's members. Marking the event
            // handled stops the click from routing further.
            ItemHelper.SetIsChecked(linhaClicked, tglbtn.IsChecked);
            e.Handled = true;
        }

        private void btnVoltar_Click(object sender, RoutedEventArgs e)
        {
            var vm = (ViewModel)DataContext;
            vm.BackView();
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            var vm = (ViewModel)DataContext;
            vm.Close();
        }

        private void btnAjuda_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://support.example/chat");
        }

        private void btnLog_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer.exe", LoggerService.LOG_FILE_PATH);
        }

        private async void btnAvancar_Click(object sender, RoutedEventArgs e)
        {
            this.stackLoading.Visibility = Visibility.Visible;
            this.StackProducts.Visibility = Visibility.Collapsed;

            // Rebuilt from scratch on each advance, so going back and advancing again does not
            // duplicate lines.
            VM.Info.Produtos.Clear();

            foreach (var linha in this.Families)
            {
                // A fully ticked line goes in as the same object with all its members, and a mixed
                // line goes in as a new line holding only its ticked products. Unticked lines are
                // left out.
                if (ItemHelper.GetIsChecked(linha) == true)
                {
                    VM.Info.Produtos.Add(linha);
                    continue;
                }

                if (ItemHelper.GetIsChecked(linha) == null)
                {
                    var selected = new List<Model.Produto>();

                    foreach (var prod in linha.Members)
                    {
                        if (ItemHelper.GetIsChecked(prod) == true)
                            selected.Add(prod);
                    }

                    var selectedLine = new Model.LinhaProduto(linha.Name, selected);
                    VM.Info.Produtos.Add(selectedLine);
                }
            }

            // Both inserts go to the front: LIB first, then DNT ahead of it, so the final order is
            // DNT, LIB, then the chosen lines.
            if (PackProductSelected())
                AddLibPack();

            // Must come after the chosen lines are collected, because ProductsDNT reads them
            // through OnlyConcentradorOrPdv.
            var dntProducts = await ProductsDNT();
            if (dntProducts != null)
                VM.Info.Produtos.Insert(0, dntProducts);

            //Loga os produtos que o cliente decidiu instalar.
            string productsSelected = "";
            // Logs one member name per line of text, across every line, the added support lines
            // included.
            VM.Info.Produtos.ForEach(p => p.Members.ForEach(m =>
            {
                productsSelected += $"{m.Name}\n";
            }));
            logger.Info($"O cliente selecionou os seguintes produtos para instalação:\n\n{productsSelected}");

            VM.NextView();
        }

        /// <summary>
        /// Products holding null do not count as ticked. The scan stops at the first line that has
        /// a ticked product.
        /// </summary>
        private void OnProductsSelectChanged()
        {
            bool anySelected = false;
            foreach (var line in Families)
            {
                anySelected = line.Members.Where(x => ItemHelper.GetIsChecked(x) == true).Count() > 0;
                if (anySelected)
                    break;
            }

            // Dispatcher.Invoke runs the update on the UI thread, and runs it directly when
            // already there.
            this.Dispatcher.Invoke(() =>
            {
                btnAvancar.IsEnabled = anySelected;
            });
        }

        /// <summary>
        /// Match is a case-insensitive substring, and an empty or null SearchText shows everything.
        /// A line stays visible while any member matches; for example, "ack" matches a member named
        /// "Pack". Tick states are not touched.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            foreach (var line in Families)
            {
                bool findInLinha = false;
                line.Members.ForEach(p =>
                {
                    if (String.IsNullOrEmpty(SearchText) || p.Name.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        p.SetValue(ItemHelper.VisibleProperty, true);
                        findInLinha = true;
                    }
                    else
                        p.SetValue(ItemHelper.VisibleProperty, false);
                });

                line.SetValue(ItemHelper.VisibleProperty, findInLinha);
            }
        }

        private void RemoveAtPHD(Model.LinhaProduto linha)
        {
            // Example: one plain PHD entry plus one pack PHD entry gives two, so the first entry
            // named exactly PHD is removed and the pack one stays. A lone entry of either kind is
            // kept.
            var productsPHD = linha.Members.FindAll(x => x.Name == "PHD" || x.Name == "Mellevia Pack (phd)");
            if (productsPHD.Count > 1)
            {
                int idx = linha.Members.FindIndex(x => x.Name == "PHD");
                if (idx > -1)
                    linha.Members.RemoveAt(idx);
            }
        }

        /// <summary>
        /// Verificar se todos os produtos selecionados trata-se apenas de Concentrador ou PDV Mellevia
        /// </summary>
        private bool OnlyConcentradorOrPdv()
        {
            // Starts true and flips at the first line that breaks the rule, so an empty selection
            // also yields true.
            bool resul = true;
            foreach(var linha in VM.Info.Produtos)
            {
                /*
                 * Por hora não vai ter DNT na verificação para ficar mais simples o processo
                 * de filtrar se o backup deve ou não entrar na instalação, pois hoje 03/05/2024,
                 * em DNT não tem nenhum produto relacionado a PDV ou Concentrador, entao só fica
                 * melhor pro cliente confirmar SHOP
                 */
                if (linha.Name == "DNT")
                    continue;

                // Any chosen line other than DNT and SHOP rules the result out, including LIB when
                // it has been added.
                if(linha.Name != "SHOP")
                {
                    resul = false;
                    break;
                } 

                //Na linha do SHOP pode até ser SHOP, mas oque quero ver é se a linha do SHOP não tem produtos de Concentrador 
                //ou PDV Mellevia selecionado, pois são esses produtos que só podem ter Backup, tirando estes, eu aceito o backup
                if (linha.Members.Exists(p => p.Name != "PDV Mellevia" && p.Name != "Concentrador - Rede de Lojas"))
                {
                    resul = false;
                    break;
                }
            }

            return resul;
        }

        private async Task<Model.LinhaProduto> ProductsDNT()
        {
            // Works on a copy, so a second advance starts again from the customer's whole DNT
            // line, Updater and Backup included.
            Model.LinhaProduto dntProducts = VM.ProdutosCliente.FirstOrDefault(l => l.Name == "DNT");
            // Without a DNT line the customer owns, nothing is added ahead of the chosen lines.
            if (dntProducts == null)
                return null;
            dntProducts = new Model.LinhaProduto(dntProducts.Name, new List<Model.Produto>(dntProducts.Members));

            UpdaterService updater = new UpdaterService();
            bool installUpdaer = await updater.NeedInstall();
            // Drops the first Updater entry when UpdaterService reports it is not needed.
            if (!installUpdaer)
            {
                logger.Info("O Updater já se encontra instalado na máquina.");

                int idxUpdater = dntProducts.Members.FindIndex(m => m.Name == "Updater_Full");
                if (idxUpdater > -1)
                    dntProducts.Members.RemoveAt(idxUpdater);
            }
            else
                logger.Info("Será necessário incluir o Updater na lista de instalação dos produtos.");

            // When only the point-of-sale products are chosen, a backup entry is dropped without
            // asking BackupService. Otherwise BackupService decides from the customer's CRM code.
            if (this.OnlyConcentradorOrPdv())
            {
                logger.Info("O Mellevia Backup não será instalado, pois apenas os produtos PDV Mellevia e/ou Concentrador - Rede de Lojas foram selecionados.");

                int idxBackup = dntProducts.Members.FindIndex(m => m.Name == "Mellevia Backup" || m.Name == "Mellevia Backup Fulll");
                if (idxBackup > -1)
                    dntProducts.Members.RemoveAt(idxBackup);
            }
            else
            {
                BackupService backup = new BackupService();
                bool installBackup = backup.NeedInstall(VM.Cliente.CodigoCRM);
                if (!installBackup)
                {
                    logger.Info("O Mellevia Backup já se encontra instalado na máquina.");

                    int idxBackup = dntProducts.Members.FindIndex(m => m.Name == "Mellevia Backup" || m.Name == "Mellevia Backup Fulll");
                    if (idxBackup > -1)
                        dntProducts.Members.RemoveAt(idxBackup);
                }
                else
                    logger.Info("Será necessário incluir o Mellevia Backup na lista de instalação dos produtos.");
            }

            // A DNT copy emptied by these removals yields null, so btnAvancar inserts nothing.
            return dntProducts.Members.Count > 0 ? dntProducts : null;
        }

        private bool PackProductSelected()
        {
            // A mixed PACK line counts too, since it is added as a new line under the same name.
            return VM.Info.Produtos.Any(p => p.Name == "PACK");
        }

        private void AddLibPack()
        {
            // LIB is taken whole from ProdutosCliente rather than from the selectable lines, and
            // nothing happens when the customer has none.
            var libPack = VM.ProdutosCliente.FirstOrDefault(l => l.Name == "LIB");
            if (libPack != null)
                VM.Info.Produtos.Insert(0, libPack);
        }
    }
}
