using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using Installer.Model;

namespace Installer.Views
{
    /// <summary>
    /// Lógica interna para ModalPassaporte.xaml
    /// </summary>
    public partial class ModalPassaporte : Window
    {
        public delegate void GetPassaporteTokenHandler(string token);
        public delegate void SelectedAssianteHandler(Assinante assinante);
        public event GetPassaporteTokenHandler OnGetToken;
        public event SelectedAssianteHandler OnSelectAssinante;
        public string Token { get; private set; }

        public Assinante SelectedAssinante { get; set; }
        public Exception AnyException { get; set; }

        public ModalPassaporte()
        {
            InitializeComponent();

            // The logout page is opened before the login page, with a two-second pause between
            // them that leaves the UI thread free, so the logout completes.
            this.browserPassaporte.Navigate("https://passport.example/passaporte-rest-api/logout.html");
            Task.Delay(2000).ContinueWith((t) => this.browserPassaporte.Navigate("https://passport.example/?idProduto=PRODUCT_ID_PLACEHOLDER&continue=https://www.vendor.example/"), TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Adds one radio button per subscriber. Avançar stays disabled until one is checked, so an
        /// empty list offers no way forward.
        /// </summary>
        public void SelectAssinante(List<Assinante> assinantes)
        {
            foreach (Assinante assinante in assinantes)
            {
                RadioButton btn = new RadioButton();
                btn.Content = string.Format("{0} - {1}", assinante.idExterno, assinante.nome);
                // The foreach variable is fresh on each iteration, so each button selects its own
                // subscriber.
                btn.Checked += (object sender, RoutedEventArgs e) =>
                {
                    this.SelectedAssinante = assinante;
                    this.btnAvancar.IsEnabled = true;
                };

                this.btnsAssinantes.Children.Add(btn);
            }

            // Reports whichever subscriber was checked last.
            this.btnAvancar.Click += (object sender, RoutedEventArgs e) => this.OnSelectAssinante(this.SelectedAssinante);


            this.lblLoading.Visibility = Visibility.Hidden;
            this.lstAssinantes.Visibility = Visibility.Visible;
        }

        private void browserPassaporte_Navigated(object sender, NavigationEventArgs e)
        {
            Uri uri = this.browserPassaporte.Source;
            if (uri == null || uri.AbsoluteUri == "about:blank")
                return;

            string location = uri.ToString();

            // For "...?info=ABC&idProduto=7", the token is "ABC". It is the text after "info="
            // (hence +5) up to "&idProduto". A match at index 0 is ignored, just like no match,
            // and so is an address without "&idProduto" after it.
            int i = location.IndexOf("info");

            if (i > 0)
            {
                i += 5;
                int i2 = location.IndexOf("&idProduto");
                if (i2 >= i)
                    this.Token = location.Substring(i, i2 - i);
            }

            // Token is never cleared, so once it is set, every later navigation that is not blank
            // raises OnGetToken again.
            if (!string.IsNullOrEmpty(this.Token))
            {
                this.lblLoading.Visibility = Visibility.Visible;
                this.browserPassaporte.Visibility = Visibility.Hidden;
                this.OnGetToken(this.Token);
                // Navigating to about:blank re-enters this handler, which returns at the blank
                // check.
                this.browserPassaporte.Source = new Uri("about:blank");
            }
        }
    }
}
