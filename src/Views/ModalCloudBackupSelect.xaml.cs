/*
 * Shows a modal dialog listing cloud backups for the given crm, at most one per database, and
 * exposes the one the user picks through Selected. Init loads and filters the backups before the
 * window shows. Choosing a list item sets Selected and enables OK, which closes the dialog with
 * DialogResult true.
 */
using Installer.Model;
using Installer.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Installer.Views
{
    /// <summary>
    /// Interaction logic for ModalCloudBackupSelect.xaml
    /// </summary>
    public partial class ModalCloudBackupSelect : Window
    {
        public Backup Selected { get; set; } = null;

        public ModalCloudBackupSelect(string crm)
        {
            InitializeComponent();
            Init(crm);
        }

        private void Init(string crm)
        {
            var service = new BackupService();
            var backups = service.GetCloudBackupFiles(crm);

            // With no backups the dialog closes itself once shown, so the caller's ShowDialog
            // returns false.
            if (backups.Count == 0)
            {
                MessageBox.Show("Não foram encontrados backups armazenados na nuvem do Mellevia Backup.", "Atenção");
                Loaded += (sender, e) => DialogResult = false;
            }
            else
            {
                // Sorts newest first so that GroupBy, which keeps first-seen order within each
                // group, picks the latest backup of each database. For example, backups of one
                // database from days 1 and 3 reduce to the one from day 3.
                backups.Sort((a, b) => DateTime.Compare(b.Date, a.Date));
                backups = backups.GroupBy(b => b.Database).Select(a => a.First()).ToList();
                FillListBox(backups);
            }
        }

        private void FillListBox(List<Backup> backups)
        {
            backups.ForEach(backup => {
                var item = new ListBoxItem {
                    Content = $"{backup.Date} - {backup.Database}"
                };

                // Each handler captures its own backup, so Selected always matches the last item
                // selected.
                item.Selected += (a, b) => {
                    Selected = backup;
                    btnOK.IsEnabled = true;
                };

                listBoxBackups.Items.Add(item);
            });
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
