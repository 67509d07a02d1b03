/*
 * Lets the user pick between a server and a workstation install, storing the choice in the view
 * model's Info.Type and enabling the advance button once either radio button is checked. Both
 * option labels are built in code as inline content: icon-and-text rows from CreateIconTextItem,
 * plain runs, or XAML fragments parsed by ParseInlines. On a 32-bit system the server option is
 * disabled and its label replaced by a warning, and the workstation handler then leaves that
 * warning in place. The back and advance buttons hand navigation to the view model, and the
 * advance button logs the chosen mode first.
 */
using Installer.Model;
using Installer.Services;
using Installer.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace Installer.Views
{
    /// <summary>
    /// Interaction logic for InstallTypeChoiseView.xaml
    /// </summary>
    public partial class InstallTypeChoiseView : UserControl
    {
        private static readonly NLog.ILogger logger = LoggerService.GetLogger<InstallTypeChoiseView>();

        /// <summary>
        /// Inicializa a classe de Escolha de tipo de instalação
        /// </summary>
        public InstallTypeChoiseView()
        {
            // Read before InitializeComponent and captured by both Checked handlers, so the
            // bitness check runs once per view instance.
            bool is64SystemMachine = Utils.Is64BitsSystem();
            InitializeComponent();
            DefaultLabelServidor();
            DefaultLabelEstacao();

            // Runs after the default server label is built, so the 32-bit warning replaces that
            // content instead of being overwritten by it.
            if (is64SystemMachine == false)
            {
                LabelServidor32Bits();
            }

            // Checking server sets isChecked to true, which swaps the server feature list for the
            // licensing notice.
            rdbtnServer.Checked += (a, b) =>
            {
                ((ViewModel)DataContext).Info.Type = MachineType.Server;
                btnAvancar.IsEnabled = true;
                DefaultLabelServidor(true);
            };

            rdbtnWorkstation.Checked += (a, b) =>
            {
                ((ViewModel)DataContext).Info.Type = MachineType.Workstation;
                btnAvancar.IsEnabled = true;

                // Restores the server feature list that was replaced when server was checked. On
                // 32-bit the warning stays, because the server option is disabled and never showed
                // the notice.
                if (is64SystemMachine)
                {
                    DefaultLabelServidor();
                }
            };
        }

        /// <summary>
        /// Wraps the text in a TextBlock element of the WPF presentation namespace so that inline
        /// tags such as Bold and LineBreak parse, and malformed markup makes XamlReader.Parse
        /// throw. ToList returns a separate list instead of the parsed TextBlock's own collection.
        /// </summary>
        private IEnumerable<Inline> ParseInlines(string text)
        {
            var dummy = (TextBlock)XamlReader.Parse(
                "<TextBlock xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" + text + "</TextBlock>");

            return dummy.Inlines.ToList();
        }

        /// <summary>
        /// Builds one bulleted row with the icon in an auto-width column and the text in a star
        /// column, hosted in an InlineUIContainer so the grid can sit inside a TextBlock's inline
        /// flow.
        /// </summary>
        private Inline CreateIconTextItem(string iconKey, string text)
        {
            // The resource must be an Image, and a missing key yields null and fails on
            // icon.Source. Only its Source and size are copied into a new Image, because the
            // resource element itself can have just one visual parent and is reused for every row.
            var icon = (System.Windows.Controls.Image)Application.Current.Resources[iconKey];
            var image = new System.Windows.Controls.Image
            {
                Source = icon.Source,
                Width = icon.Width,
                Height = icon.Height,
                Margin = new Thickness(0, 0, 5, 0)
            };

            var textBlock = new TextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            };

            var panel = new Grid();
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetColumn(image, 0);
            panel.Children.Add(image);

            Grid.SetColumn(textBlock, 1);
            panel.Children.Add(textBlock);

            panel.VerticalAlignment = VerticalAlignment.Center;

            var container = new InlineUIContainer(panel);
            var span = new Span();
            span.Inlines.Add(container);

            return span;
        }

        /// <summary>
        /// Clears first so that repeated calls from the radio handlers replace the content instead
        /// of appending to it. With isChecked false it shows the server feature list: three check
        /// rows and one cross row, whose text continues on a plain run after a line break.
        /// </summary>
        private void DefaultLabelServidor(bool isChecked = false)
        {
            lblServidor.Inlines.Clear();

            if (isChecked == true)
            {
                lblServidor.Inlines.Add(new Run("A aquisição das licenças de uso dos softwares, não inclui também a aquisição do banco de dados. "));
                lblServidor.Inlines.Add(new LineBreak());
                lblServidor.Inlines.Add(new Run("Por este motivo, o cliente/contratante assume a responsabilidade pela aquisição, atualização, instalação e manutenção do banco de dados."));
                lblServidor.Inlines.Add(new LineBreak());
                lblServidor.Inlines.Add(new Run("Nesta opção instalamos o banco de dados PostgreSQL, disponibilizado gratuitamente pela empresa desenvolvedora, "));
                lblServidor.Inlines.Add(new LineBreak());
                lblServidor.Inlines.Add(new Run("o que permite que a instalação ocorra de forma automática por meio dessa ferramenta."));
            }
            else
            {
                lblServidor.Inlines.Add(CreateIconTextItem("CheckGreenIcon", "Instalação de sistemas"));
                lblServidor.Inlines.Add(new LineBreak());
                lblServidor.Inlines.Add(CreateIconTextItem("CheckGreenIcon", "Instalação de banco de dados PostgreSQL"));
                lblServidor.Inlines.Add(new LineBreak());
                lblServidor.Inlines.Add(CreateIconTextItem("CheckGreenIcon", "Ideal para servidores ou clientes com apenas 1 máquina"));
                lblServidor.Inlines.Add(new LineBreak());
                lblServidor.Inlines.Add(CreateIconTextItem("RedXIcon", "Ideal para instalação quando o sistema já funciona em"));
                lblServidor.Inlines.Add(new LineBreak());
                lblServidor.Inlines.Add(new Run(" outras máquinas"));
            }
        }

        /// <summary>
        /// Shows the same four rows as the server list with the last three marks inverted. For
        /// example, the database row gets a cross here and a check in the server list.
        /// </summary>
        private void DefaultLabelEstacao()
        {
            lblEstacao.Inlines.Clear();
            lblEstacao.Inlines.Add(CreateIconTextItem("CheckGreenIcon", "Instalação de sistemas"));
            lblEstacao.Inlines.Add(new LineBreak());
            lblEstacao.Inlines.Add(CreateIconTextItem("RedXIcon", "Instalação de banco de dados PostgreSQL"));
            lblEstacao.Inlines.Add(new LineBreak());
            lblEstacao.Inlines.Add(CreateIconTextItem("RedXIcon", "Ideal para servidores ou clientes com apenas 1 máquina"));
            lblEstacao.Inlines.Add(new LineBreak());
            lblEstacao.Inlines.Add(CreateIconTextItem("CheckGreenIcon", "Ideal para instalação quando o sistema já funciona em"));
            lblEstacao.Inlines.Add(new LineBreak());
            lblEstacao.Inlines.Add(new Run(" outras máquinas"));
        }

        /// <summary>
        /// Disables the server radio so its Checked handler cannot run, greys the button text and
        /// image, and tints the label before filling it with the warning markup.
        /// </summary>
        private void LabelServidor32Bits()
        {
            rdbtnServer.IsEnabled = false;
            lblServidor.Foreground = new SolidColorBrush(Color.FromRgb(255, 102, 39));
            lblServidorButton.Foreground = new SolidColorBrush(Color.FromRgb(196, 196, 196));
            imgServidorButton.Source = Utils.Source("/Installer;component/Assets/img/mellevia-e-pg-cinza.png");
            lblServidor.Inlines.Clear();
            lblServidor.Inlines.AddRange(ParseInlines(@"<Bold>Atenção! Seu sistema operacional é 32bits.</Bold> <LineBreak/> <LineBreak/>Não será possível fazer a instalação no modo servidor neste computador. <LineBreak/>Compatível apenas em sistema operacional 64bits."));
        }

        private void btnVoltar_Click(object sender, RoutedEventArgs e)
        {
            ((ViewModel)DataContext).BackView();
        }

        private void btnAvancar_Click(object sender, RoutedEventArgs e)
        {
            // Any type other than Server is logged as a workstation install.
            var type = ((ViewModel)DataContext).Info.Type == MachineType.Server ? "Servidor" : "Estação";
            logger.Info("O cliente selecionou a instalação no modo: " + type);
            ((ViewModel)DataContext).NextView();
        }
    }
}
