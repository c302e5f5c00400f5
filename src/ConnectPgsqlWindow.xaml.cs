using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// Interaction logic for ConnectPgsqlWindow.xaml
	/// </summary>
	[ComVisible(false)]
	public partial class ConnectPgsqlWindow : GISquirrelWindow
	{
		public ConnectPgsqlWindow()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Asks the view model to fill the database list from the server just before it opens.
		/// </summary>
		private void ComboBoxDatabase_DropDownOpened(object sender, EventArgs e)
		{
			((ConnectPgsqlViewModel)DataContext).ViewEvents(this, _windowHandle, "Database", null);
		}

		/// <summary>
		/// A PasswordBox cannot be bound, so each change is handed to the view model here.
		/// </summary>
		private void PasswordBoxPassword_PasswordChanged(object sender, RoutedEventArgs e)
		{
			((ConnectPgsqlViewModel)DataContext).Password = PasswordBoxPassword.Password;
		}
	}
}
