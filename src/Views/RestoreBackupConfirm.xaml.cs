/*
 * Shows a summary of one line's chosen backup before moving on: the file name, a date taken from
 * the name when it follows the timestamped pattern, and an icon for cloud or local origin. Each
 * label is built in code, sized and truncated by DefaultLabelInfo, and then added to
 * stackPanelInfoBackup. The buttons only step the ViewModel back or forward.
 */
using Installer.Model;
using Installer.ViewModels;
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Installer.Views
{
    /// <summary>
    /// Lógica interna para RestoreBackupConfirm.xaml
    /// </summary>
    public partial class RestoreBackupConfirm : UserControl
    {
        public RestoreInfo Info { get; private set; }

        public string NomeLinha => Info.LinhaSistema;
        public BitmapImage ImageRestoreType { get; set; }

        public RestoreBackupConfirm(RestoreInfo info)
        {
            InitializeComponent();

            this.Info = info;

            ShowInfoBackupFile();

            ImageRestoreType = new BitmapImage();
            ImageRestoreType.BeginInit();

            // Any type other than CLOUD shows the local icon.
            if (this.Info.Type == RestoreType.CLOUD)
                ImageRestoreType.UriSource = new Uri("/Installer;component/Assets/img/cloud_backup.png", UriKind.Relative);
            else
                ImageRestoreType.UriSource = new Uri("/Installer;component/Assets/img/local_backup.png", UriKind.Relative);

            ImageRestoreType.EndInit();
        }

        private void ShowInfoBackupFile()
        {
            try
            {
                // Accepts names like name[yyyy.MM.dd.HH.mm.ss].postgres.bcir; the unescaped dots
                // match any character, so separators other than dots can pass here.
                Regex rx = new Regex(@"^(\w|\.|_|-)+\[\d{4}(.\d{2}){5}\].(postgres).bcir$");
                if (Info.Backup.FileName.EndsWith("bcir") && rx.IsMatch(Info.Backup.FileName))
                {
                    // Nome
                    string[] nameSplited = Regex.Split(Info.Backup.FileName, "[\\[\\]]");
                    // Splitting on both brackets leaves the part before the timestamp in the first
                    // element, so base[...].postgres.bcir gives base.
                    Label label = DefaultLabelInfo("lblBackupName", nameSplited[0]);

                    // Data
                    var myRegex = new Regex("[0-9]{4}([- /.])[0-9]{2}[- /.][0-9]{2}([- /.])[0-9]{2}([- /.])[0-9]{2}([- /.])[0-9]{2}");
                    MatchCollection match = myRegex.Matches(Info.Backup.FileName);
                    // ParseExact needs dots between the parts. Any other separator that the regex
                    // let through throws, and the catch then shows the raw file name.
                    var date = DateTime.ParseExact(match[0].Value, "yyyy.MM.dd.HH.mm.ss", new CultureInfo("pt-BR", true));
                    Label label2 = DefaultLabelInfo("lblBackupDate", date.ToString("dd/MM/yyyy HH:mm:ss"));

                    // Renderiza
                    var stackPanelCol = new StackPanel() { Orientation = Orientation.Vertical };
                    stackPanelCol.Children.Add(label);
                    stackPanelCol.Children.Add(label2);
                    this.stackPanelInfoBackup.Children.Add(stackPanelCol);

                }
                else 
                {
                    var label = DefaultLabelInfo("lblBackupName", this.Info.Backup.FileName);
                    this.stackPanelInfoBackup.Children.Add(label);
                }
            }
            catch
            {
                // Any exception in the parsing path falls back to a single label with the plain
                // file name.
                var label = DefaultLabelInfo("lblBackupName", this.Info.Backup.FileName);
                this.stackPanelInfoBackup.Children.Add(label);
            }
        }

        private Label DefaultLabelInfo(string name, string content)
        {
            BrushConverter bc = new BrushConverter();
            Label label = new Label { Name = name, VerticalAlignment = VerticalAlignment.Center };
            label.FontSize = 20.0;
            label.Foreground = (Brush)bc.ConvertFrom("#3D3D3D");
            label.FontFamily = new FontFamily("/Installer;component/Assets/Fonts/#Roboto Medium");
            // Names over 32 characters are cut to the first 32 plus an ellipsis, so a 40-character
            // name shows as 35 characters.
            label.Content = content.Length <= 32 ? content : content.Substring(0, 32) + "...";
            return label;
        }
        
        private void btnVoltar_Click(object sender, RoutedEventArgs e)
        {
            var vm = (ViewModel)this.DataContext;
            vm.BackView();
        }

        private void btnAvancar_Click(object sender, RoutedEventArgs e)
        {
            var vm = (ViewModel)this.DataContext;
            vm.NextView();
        }
    }
}
