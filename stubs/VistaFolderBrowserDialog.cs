// Stand-in for Ookii.Dialogs.Wpf.VistaFolderBrowserDialog (the Ookii.Dialogs.Wpf package is not
// served here): only the members the installer calls, handing on to the framework's
// System.Windows.Forms.FolderBrowserDialog.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = SelectedPath })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
