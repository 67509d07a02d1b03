/*
 * A modal window that collects a user, password and port, writes them onto the DatabaseService
 * passed in and awaits its TryConnect. On success it closes with DialogResult true. On failure it
 * shows an error and calls Reset on the service. An empty user, an empty port or an unusable port
 * returns silently, with no message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Installer.Services;

namespace Installer.Views
{
	/// <summary>
	/// Lógica interna para ModalDatabaseConnection.xaml
	/// </summary>
	public partial class ModalDatabaseConnection : Window
	{
		private DatabaseService databaseService;
		
		public ModalDatabaseConnection(DatabaseService databaseService)
		{
			this.databaseService = databaseService;
			InitializeComponent();

			this.txtUser.Text = this.databaseService.User;
		}

		private async void btnConnect_Click(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(this.txtUser.Text) || string.IsNullOrEmpty(this.txtPort.Text)) return;

			// A port that is no number, or zero, is refused; for example, "000" parses to 0.
			if (!int.TryParse(this.txtPort.Text, out int port) || port == 0) return;

			this.lblStatus.Content = "Conectando";

			this.databaseService.User = this.txtUser.Text;
			this.databaseService.Password = this.txtPassword.Password;
			this.databaseService.Port = port;

			bool success = await this.databaseService.TryConnect();

			if (success)
			{
				this.DialogResult = true;
				Close();
			}
			else
			{
				this.lblStatus.Content = "Usuário ou senha inválidos";
				this.databaseService.Reset();
			}
		}

		/// <summary>
		/// Handling the event blocks the typed text when any non-digit appears in it, so "5" passes
		/// while "a" is rejected.
		/// </summary>
		private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
		{
			var regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
			e.Handled = regex.IsMatch(e.Text);
		}
	}
}
